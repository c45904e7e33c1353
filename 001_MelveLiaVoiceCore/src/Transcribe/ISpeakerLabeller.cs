namespace MelveLia.Voice.Core.Transcribe;

/// <summary>
/// Splits the speech of a recording into turns by speaker.
/// </summary>
public interface ISpeakerLabeller
{
    /// <summary>
    /// Progress is reported as two integers, and the turns are built only from the given speech
    /// spans.
    /// </summary>
    Task<IReadOnlyList<SpeakerTurn>> LabelAsync(
        float[] samples16k,
        IReadOnlyList<SpeechSpan> speech,
        Action<int, int> progress,
        CancellationToken ct);
}
