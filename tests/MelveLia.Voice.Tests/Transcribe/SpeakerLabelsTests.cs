using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.Transcribe;

namespace MelveLia.Voice.Tests;

[Collection("VoicePaths")]
public class SpeakerLabelsTests
{
    private readonly string _root = Directory.CreateTempSubdirectory("voice-speakers").FullName;

    public SpeakerLabelsTests() => VoicePaths.SetRootForTests(_root);

    /// <summary>Three seconds of a "voice": a chord of three partials.</summary>
    private static IEnumerable<float> Voice(double low, double gain) =>
        Enumerable.Range(0, 48000).Select(i => (float)(gain * (Math.Sin(2 * Math.PI * low * i / 16000)
            + Math.Sin(2 * Math.PI * (low + 250) * i / 16000) + Math.Sin(2 * Math.PI * (low + 500) * i / 16000)) / 3));

    [Fact]
    public void TheChildLabelsTwoVoicesTakingTurns()
    {
        var samples = Voice(125, 0.5).Concat(Voice(2125, 0.3)).Concat(Voice(125, 0.1)).ToArray();
        string[] args = [SpeakerLabels.ChildArg, Path.Combine(_root, "in"), Path.Combine(_root, "out")];
        SpeakerLabels.WriteInput(args[1], samples, [new SpeechSpan(0, 6), new SpeechSpan(6.2, 9)]);

        // No speaker model: the child fails and says so by its exit code.
        Assert.True(SpeakerLabels.IsChild(args));
        Assert.Equal(1, SpeakerLabels.RunChild(args));

        Directory.CreateDirectory(SpeakerModels.Dir);
        File.WriteAllText(SpeakerModels.PathOf(SpeakerModels.Embedding), "model");
        Assert.Equal(0, SpeakerLabels.RunChild(args));
        Assert.Equal([new(0, 3, 0), new(3, 6, 1), new(6.2, 9, 0)], SpeakerLabels.ReadTurns(args[2]));
    }

    [Theory]
    [InlineData(1.9, new[] { 0, 1.9 })] // under a window and a third: one window
    [InlineData(2.1, new[] { 0, 1.5, 1.5, 2.1 })]
    [InlineData(3.4, new[] { 0, 1.5, 1.5, 3.4 })] // a short tail joins the window before it
    public void SpansAreCutIntoWindows(double end, double[] bounds) =>
        Assert.Equal(bounds.Chunk(2).Select(b => (b[0], b[1])), SpeakerLabels.Windows([new SpeechSpan(0, end)]));
}
