/*
 * Checks SpeechFinder on synthetic 16 kHz clips. Find returns speech spans padded into the
 * surrounding quiet, Pad splits the gap between close neighbours and stops at the clip bounds, and
 * Slice clamps its range to the samples.
 */
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.Transcribe;

namespace MelveLia.Voice.Tests;

[Collection("VoicePaths")]
public sealed class SpeechFinderTests : IDisposable
{
    public SpeechFinderTests() => VoicePaths.SetRootForTests(Directory.CreateTempSubdirectory("voice-vad").FullName);

    public void Dispose() => VoicePaths.SetRootForTests(null);

    /// <summary>A clip of (seconds, loud) parts: a loud part is a 300 Hz tone, a quiet one faint hiss.</summary>
    private static float[] Clip(params (double Seconds, bool Loud)[] parts)
    {
        // A fixed seed keeps the hiss, and so the spans, the same on every run.
        var rng = new Random(7);
        var samples = new List<float>();
        foreach (var (seconds, loud) in parts)
            for (var i = 0; i < (int)(seconds * 16000); i++)
                samples.Add(loud ? 0.3f * (float)Math.Sin(2 * Math.PI * 300 * i / 16000) : 0.0005f * (float)(rng.NextDouble() - 0.5));
        return [.. samples];
    }

    [Fact]
    public void SpansCoverTheSpeechPaddedIntoTheSilence()
    {
        // Parts run quiet 0–1 s, loud 1–2, quiet 2–3, loud 3–4.5 and quiet 4.5–5; each span
        // reaches about 0.15 s past its speech.
        var spans = SpeechFinder.Find(Clip((1, false), (1, true), (1, false), (1.5, true), (0.5, false)), CancellationToken.None);

        Assert.Equal(2, spans.Count);
        Assert.Equal(0.85, spans[0].Start, 0.05);
        Assert.Equal(2.15, spans[0].End, 0.05);
        Assert.Equal(2.85, spans[1].Start, 0.05);
        Assert.Equal(4.65, spans[1].End, 0.05);
    }

    [Fact]
    public void PaddingStopsHalfwayToTheNeighbourAndAtTheClipEnds()
    {
        var spans = SpeechFinder.Pad([new(0.1, 1.0), new(1.2, 2.9)], duration: 3.0);
        // Padding 0.1 down stops at 0, the 0.2 s gap splits at 1.1, and 2.9 stops at the 3.0 end.
        Assert.Equal([new(0, 1.1), new(1.1, 3.0)], spans);
    }

    /// <summary>
    /// A reversed range gives no samples, and one reaching past both ends gives all 16,000.
    /// </summary>
    [Theory]
    [InlineData(2.0, 1.0, 0)]
    [InlineData(-1.0, 9.0, 16000)]
    public void SliceOutOfRangeIsClampedNotThrown(double start, double end, int length)
        => Assert.Equal(length, SpeechFinder.Slice(new float[16000], start, end).Length);

    [Fact]
    public void SpeechRunningToTheEndAndPastTheLongestSpanIsKept()
    {
        var spans = SpeechFinder.Find(Clip((0.5, false), (30, true)), CancellationToken.None);
        // Thirty seconds of speech come back as two spans: the first at most 25.5 s long, the last
        // ending at the clip's end, 30.5 s.
        Assert.Equal(2, spans.Count);
        Assert.Equal(30.5, spans[^1].End, 0.05);
        Assert.True(spans[0].Length <= 25.5);
    }
}
