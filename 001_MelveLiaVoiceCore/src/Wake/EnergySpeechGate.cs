namespace MelveLia.Voice.Core.Wake;

/// <summary>
/// Tells speech from silence by loudness: a chunk is speech when its RMS stands well above the
/// room's noise floor, which the gate learns from the quiet chunks it is fed.
/// </summary>
internal sealed class EnergySpeechGate : ISpeechGate
{
    // About -40 dBFS: quieter than this is never speech, however still the room.
    private const double MinRms = 0.01;
    private const double AboveFloor = 3.0;
    private const double FloorFollow = 0.05;

    private double _floor;

    public bool IsSpeech(float[] chunk)
    {
        if (chunk.Length == 0) return false;
        double sum = 0;
        foreach (var s in chunk) sum += s * s;
        var rms = Math.Sqrt(sum / chunk.Length);
        var speech = rms >= Math.Max(MinRms, _floor * AboveFloor);
        // The floor follows only quiet chunks, so a long sentence never raises it.
        if (!speech) _floor = _floor == 0 ? rms : _floor + (rms - _floor) * FloorFollow;
        return speech;
    }

    public void Reset() => _floor = 0;

    public void Dispose()
    {
    }
}
