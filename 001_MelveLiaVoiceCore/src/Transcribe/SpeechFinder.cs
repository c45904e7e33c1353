namespace MelveLia.Voice.Core.Transcribe;

/// A stretch of speech, in seconds from the start of the clip.
public readonly record struct SpeechSpan(double Start, double End)
{
    public double Length => End - Start;
}

/// One speaker's run of speech, in seconds from the start of the clip.
public readonly record struct SpeakerTurn(double Start, double End, int Speaker);

/// Where speech falls in a clip, found by Silero VAD.
public static class SpeechFinder
{
    /// The VAD window Silero expects - 512 samples at 16 kHz.
    private const int Window = 512;
    /// The longest span, in seconds, the VAD reports before it cuts.
    internal const float LongestSpan = 25f;

    public static List<SpeechSpan> Find(float[] samples16k, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(samples16k);
        var model = Wake.WakeModel.PathOf("silero_vad.onnx");
        var cfg = new SherpaOnnx.VadModelConfig();
        cfg.SileroVad.Model = model;
        cfg.SileroVad.Threshold = 0.5f;
        cfg.SileroVad.MinSilenceDuration = 0.3f;
        cfg.SileroVad.MinSpeechDuration = 0.25f;
        cfg.SileroVad.MaxSpeechDuration = LongestSpan;
        cfg.SileroVad.WindowSize = Window;
        cfg.SampleRate = 16000;
        cfg.NumThreads = 1;
        cfg.Provider = "cpu";
        cfg.Debug = 0;
        var spans = new List<SpeechSpan>();
        using var vad = new SherpaOnnx.VoiceActivityDetector(cfg, bufferSizeInSeconds: 120);
        void Drain()
        {
            while (!vad.IsEmpty())
            {
                var seg = vad.Front();
                // VAD reports positions in samples. At 16 kHz, a segment starting at 32000 with
                // 8000 samples becomes 2.0 to 2.5 seconds.
                spans.Add(new SpeechSpan(seg.Start / 16000.0, (seg.Start + seg.Samples.Length) / 16000.0));
                vad.Pop();
            }
        }
        var win = new float[Window];
        // A tail shorter than one window is never fed to the VAD, so up to 511 samples (about 32
        // ms) at the end are skipped.
        for (var i = 0; i + Window <= samples16k.Length; i += Window)
        {
            // Cancellation is checked every 65536 samples, about every 4 seconds of audio, since
            // 65536 is a multiple of 512.
            if ((i & 0xffff) == 0) ct.ThrowIfCancellationRequested();
            Array.Copy(samples16k, i, win, 0, Window);
            vad.AcceptWaveform(win);
            Drain();
        }
        // Flush emits speech still open at the end of the clip, which would otherwise be lost.
        vad.Flush();
        Drain();
        return Pad(spans, samples16k.Length / 16000.0);
    }

    // VAD boundaries sit tight against the words, so each span is widened by pad, but never past
    // the midpoint to its neighbour or past the ends of the clip.
    internal static List<SpeechSpan> Pad(List<SpeechSpan> spans, double duration, double pad = 0.15)
    {
        var list = new List<SpeechSpan>(spans.Count);
        for (var i = 0; i < spans.Count; i++)
        {
            // For example, with spans ending at 1.0 and starting at 1.2, the midpoint 1.1 caps the
            // padding, so padded neighbours never overlap.
            var lo = i == 0 ? 0 : (spans[i - 1].End + spans[i].Start) / 2;
            var hi = i == spans.Count - 1 ? duration : (spans[i].End + spans[i + 1].Start) / 2;
            list.Add(new SpeechSpan(Math.Max(lo, spans[i].Start - pad), Math.Min(hi, spans[i].End + pad)));
        }
        return list;
    }

    /// A slice of the clip between two times in seconds, as its own buffer.
    public static float[] Slice(float[] samples16k, double start, double end)
    {
        var a = Math.Clamp((int)Math.Round(start * 16000), 0, samples16k.Length);
        // The end is clamped to at least a, so a reversed or out-of-range pair gives an empty
        // slice, not an exception.
        var b = Math.Clamp((int)Math.Round(end * 16000), a, samples16k.Length);
        return samples16k[a..b];
    }
}
