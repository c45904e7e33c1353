// Stands in for sherpa-onnx's voice-activity detector (VoiceActivityDetector, VadModelConfig, SpeechSegment).
// No Silero model runs here: each window of samples is speech when its loudness, read as a level from
// 0 at -60 dBFS to 1 at -20 dBFS, reaches the config's threshold. Segments close after the minimum
// silence or at the maximum length, and shorter than the minimum speech are dropped.
using System.Runtime.InteropServices;

namespace SherpaOnnx;

public struct SileroVadModelConfig
{
    public string Model;
    public float Threshold;
    public float MinSilenceDuration;
    public float MinSpeechDuration;
    public float MaxSpeechDuration;
    public int WindowSize;
}

public struct VadModelConfig
{
    public SileroVadModelConfig SileroVad;
    public int SampleRate;
    public int NumThreads;
    public string Provider;
    public int Debug;
}

public sealed class SpeechSegment
{
    /// <summary>First sample of the segment, counted from the first sample the detector was given.</summary>
    public int Start;
    public float[] Samples = [];
}

public sealed class VoiceActivityDetector : IDisposable
{
    private readonly float _threshold;
    private readonly int _window, _minSilence, _minSpeech, _maxSpeech;
    private readonly Queue<SpeechSegment> _done = new();
    private readonly List<float> _pending = [];  // samples short of a whole window
    private readonly List<float> _speech = [];   // the open segment, up to its last loud window
    private readonly List<float> _gap = [];      // quiet windows since then
    private int _offset;                          // samples consumed in whole windows
    private int _start = -1;                      // start of the open segment, -1 when none

    public VoiceActivityDetector(VadModelConfig config, float bufferSizeInSeconds)
    {
        var vad = config.SileroVad;
        _threshold = vad.Threshold;
        _window = Math.Max(1, vad.WindowSize);
        _minSilence = (int)(vad.MinSilenceDuration * config.SampleRate);
        _minSpeech = (int)(vad.MinSpeechDuration * config.SampleRate);
        _maxSpeech = vad.MaxSpeechDuration > 0 ? (int)(vad.MaxSpeechDuration * config.SampleRate) : int.MaxValue;
    }

    public void AcceptWaveform(float[] samples)
    {
        _pending.AddRange(samples);
        var at = 0;
        for (; at + _window <= _pending.Count; at += _window)
            Window(CollectionsMarshal.AsSpan(_pending).Slice(at, _window));
        _pending.RemoveRange(0, at);
    }

    public bool IsEmpty() => _done.Count == 0;

    public SpeechSegment Front() => _done.Peek();

    public void Pop() => _done.Dequeue();

    /// <summary>Closes speech still open at the end of the audio.</summary>
    public void Flush() => Close();

    public void Dispose() { }

    private void Window(ReadOnlySpan<float> w)
    {
        var loud = Level(w) >= _threshold;
        if (_start < 0)
        {
            if (!loud) { _offset += w.Length; return; }
            _start = _offset;
        }
        _offset += w.Length;
        if (!loud)
        {
            _gap.AddRange(w);
            if (_gap.Count >= _minSilence) Close();
            return;
        }
        _speech.AddRange(_gap);
        _gap.Clear();
        _speech.AddRange(w);
        if (_speech.Count >= _maxSpeech) Close();
    }

    private void Close()
    {
        if (_start >= 0 && _speech.Count >= _minSpeech)
            _done.Enqueue(new SpeechSegment { Start = _start, Samples = [.. _speech] });
        _start = -1;
        _speech.Clear();
        _gap.Clear();
    }

    private static float Level(ReadOnlySpan<float> w)
    {
        double sum = 0;
        foreach (var s in w) sum += s * s;
        var db = 10 * Math.Log10(sum / w.Length + 1e-12);
        return (float)Math.Clamp((db + 60) / 40, 0, 1);
    }
}
