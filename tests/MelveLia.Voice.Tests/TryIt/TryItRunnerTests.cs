/*
 * Checks TryItRunner.RunAsync. Without the model's files it throws TryItModelMissingException.
 * Once every file of the chosen model exists, it prepares that model, transcribes the take,
 * removes fillers and adds punctuation, passes the cleaned text to the CPU rewriter, and returns
 * the rewritten text with speech and rewrite summary lines. FakeEngines implements both engine
 * interfaces and records the model id and text it was given.
 */
using MelveLia.Voice.Core.Asr;
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.Text;
using MelveLia.Voice.Core.TryIt;

namespace MelveLia.Voice.Tests;

public class TryItRunnerTests : IDisposable
{
    /// <summary>
    /// Each instance gets its own model root, and Dispose resets it to null.
    /// </summary>
    public TryItRunnerTests() => VoicePaths.SetRootForTests(Directory.CreateTempSubdirectory("voice-tryit").FullName);

    public void Dispose() => VoicePaths.SetRootForTests(null);

    [Fact]
    public async Task ATakeIsHeardCleanedAndRewrittenThroughTheEngines()
    {
        var cfg = new VoiceConfig { RemoveFillers = true, AutoPunctuate = true };
        // The with-expression keeps the setup derived from the config but forces the CPU rewrite.
        var setup = TryItSetup.FromConfig(cfg) with { Rewrite = TryItRewrite.Cpu };
        var engines = new FakeEngines("um we should ship. the build is ready");
        // One second of silence at 16 kHz is enough, since FakeEngines ignores the samples and
        // returns fixed text.
        var take = new float[16000];

        await Assert.ThrowsAsync<TryItModelMissingException>(() => TryItRunner.RunAsync(
            take, setup, cfg, [], [], engines, CancellationToken.None));

        foreach (var file in setup.Model.Files)
        {
            Directory.CreateDirectory(AsrModelStore.Dir(setup.Model));
            // One-byte files pass, so in this run it is their presence, not their content, that
            // clears the missing-model check.
            File.WriteAllBytes(AsrModelStore.FilePath(setup.Model, file), [1]);
        }
        var result = await TryItRunner.RunAsync(take, setup, cfg, [], [], engines, CancellationToken.None);

        Assert.Equal(setup.ModelId, engines.Prepared);
        // "um" is dropped, the first letter capitalised and a final period added, while the
        // lowercase "the" after the existing period is left as it is.
        Assert.Equal("We should ship. the build is ready.", engines.Rewrote);
        Assert.Equal("Ship the build today.", result.Text);
        Assert.StartsWith("Speech ", result.SpeechLine);
        Assert.Equal("AI rewrite used (CPU, 0.0 s)", result.RewriteLine);
    }

    private sealed class FakeEngines(string heard) : ITryItEngines, ILocalRewriter
    {
        public string? Prepared;
        public string? Rewrote;
        public bool IsReady => true;
        public string Device => "cpu";

        public Task PrepareAsync(string modelId, CancellationToken cancellationToken)
        {
            Prepared = modelId;
            return Task.CompletedTask;
        }

        public Task<string> TranscribeAsync(string modelId, float[] samples16kHzMono, CancellationToken cancellationToken)
            => Task.FromResult(heard);

        /// <summary>
        /// Only the CPU choice gets a rewriter; every other device gets null.
        /// </summary>
        public ILocalRewriter? Rewriter(TryItRewrite device) => device == TryItRewrite.Cpu ? this : null;

        public Task<LocalRewriteResult?> RewriteAsync(string text, CancellationToken cancellationToken)
        {
            Rewrote = text;
            return Task.FromResult<LocalRewriteResult?>(new("Ship the build today.", null, "cpu", 30, false));
        }
    }
}
