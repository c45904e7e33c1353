using System.IO.Pipelines;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.Insert;
using MelveLia.Voice.Core.Text;

namespace MelveLia.Voice.Tests;

[Collection("VoicePaths")]
public class LocalRewriteHostTests
{
    public LocalRewriteHostTests() => VoicePaths.SetRootForTests(Directory.CreateTempSubdirectory("voice-rewrite").FullName);

    /// <summary>A helper speaking the serve protocol over in-memory pipes: it capitalizes, titles,
    /// rejects text starting "reject" and dies on "crash".</summary>
    private sealed class FakeHelper
    {
        public int Launches;

        public RewriteHelperSession Launch(string device)
        {
            Launches++;
            Pipe toHelper = new(), toHost = new();
            var exited = new StrongBox<bool>();
            _ = Task.Run(() => ServeAsync(new StreamReader(toHelper.Reader.AsStream()), new StreamWriter(toHost.Writer.AsStream()) { AutoFlush = true }, device, exited));
            return new RewriteHelperSession(new StreamWriter(toHelper.Writer.AsStream()), new StreamReader(toHost.Reader.AsStream()), Launches,
                kill: () => exited.Value = true, hasExited: () => exited.Value);
        }

        private static async Task ServeAsync(StreamReader stdin, StreamWriter stdout, string device, StrongBox<bool> exited)
        {
            await using var _ = stdout;
            await stdout.WriteLineAsync(JsonSerializer.Serialize(new { op = "ready", device, adapter = "Test GPU" }));
            while (await stdin.ReadLineAsync() is { } line)
            {
                var request = JsonNode.Parse(line)!;
                var (op, text) = ((string)request["op"]!, (string)request["text"]!);
                if (text.StartsWith("crash")) { exited.Value = true; return; }
                object reply = op == "title" ? new { op, text = "Release plan" }
                    : text.StartsWith("reject") ? new { op, text, rejected = "too long", device, ms = 9 }
                    : new { op, text = char.ToUpperInvariant(text[0]) + text[1..] + ".", device, ms = 1200 };
                await stdout.WriteLineAsync(JsonSerializer.Serialize(reply));
            }
        }
    }

    [Fact]
    public async Task TheHostRewritesTitlesRejectsAndRelaunchesAHelperThatDied()
    {
        var helper = new FakeHelper();
        using var host = new LocalRewriteHost(helper.Launch);
        await host.EnsureLoadedAsync(CancellationToken.None);
        Assert.Equal(("gpu", "Test GPU", "Runs on the GPU (Test GPU)"), (host.Device, host.Adapter, host.DeviceLine));

        var outcome = await LocalRewritePipeline.ApplyWithOutcomeAsync("we should ship. the build is ready",
            new VoiceConfig(), ContextMode.Default, false, host, CancellationToken.None, true, "history");
        Assert.Equal(("We should ship. the build is ready.", "ok", "GPU, 1.2 s"), (outcome.Text, outcome.Outcome, outcome.EngineLabel));
        Assert.Equal("Release plan", await host.TitleAsync("notes about the release plan", CancellationToken.None));

        var rejected = await host.RewriteAsync("reject this one please", CancellationToken.None);
        Assert.Equal(("reject this one please", "too long"), (rejected.Text, rejected.Rejected));

        var died = await host.RewriteAsync("crash now", CancellationToken.None);
        Assert.Equal(("crash now", "error", false), (died.Text, died.Rejected, host.IsReady));
        await host.EnsureLoadedAsync(CancellationToken.None);
        Assert.Equal("Back again.", (await host.RewriteAsync("back again", CancellationToken.None)).Text);
        Assert.Equal(2, helper.Launches);

        Assert.Equal(["ok"], EnhanceLog.Read().Select(e => e.Outcome));
    }

    private sealed class FakeRewriter(LocalRewriteResult? result, int delayMs = 0) : ILocalRewriter
    {
        public bool IsReady => true;
        public string Device => "cpu";
        public async Task<LocalRewriteResult?> RewriteAsync(string text, CancellationToken cancellationToken)
        {
            await Task.Delay(delayMs, cancellationToken);
            return result;
        }
    }

    [Theory]
    [InlineData("we should ship. the build is ready", "timedOut", "timeout")]
    [InlineData("we should ship. the build is ready", "not-ready", "not-ready")]
    [InlineData("we should ship. the build is ready", "off-topic", "rejected:off-topic")]
    [InlineData("we should ship. the build is ready", null, "")]
    [InlineData("We should ship the build today.", "", "clean")]
    [InlineData("ship it", "", "")]
    public async Task AnOutcomeNamesWhatTheRewriteDid(string text, string? rejected, string expected)
    {
        var result = rejected is null ? null
            : new LocalRewriteResult("Other words.", rejected is "" or "timedOut" ? null : rejected, "cpu", 40, rejected == "timedOut");
        var outcome = await LocalRewritePipeline.ApplyWithOutcomeAsync(text, new VoiceConfig { LocalAiRewrite = true },
            ContextMode.Default, false, new FakeRewriter(result), CancellationToken.None, false, "auto");
        Assert.Equal((text, expected), (outcome.Text, outcome.Outcome));
    }

    [Fact]
    public async Task ARewriteOutlastingTheWaitThrowsAndIsLogged()
    {
        var cfg = new VoiceConfig { LocalAiRewrite = true, LocalAiRewriteTimeoutMs = 50 };
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => LocalRewritePipeline.ApplyWithOutcomeAsync(
            "we should ship. the build is ready", cfg, ContextMode.Default, false,
            new FakeRewriter(null, 5000), CancellationToken.None, false, "auto"));
        Assert.Equal(["timeout"], EnhanceLog.Read().Select(e => e.Outcome));
    }

    [Theory]
    [InlineData("we should ship the build today", false, true)]
    [InlineData("ship it now", false, false)]
    [InlineData("we should ship the build today", true, false)]
    [InlineData("first line of it\nsecond line of it", false, false)]
    [InlineData("read the notes at https://example.com today", false, false)]
    [InlineData("send the notes to anna@example.com today", false, false)]
    [InlineData(@"open C:\work\notes before lunch", false, false)]
    [InlineData("open settings.json before lunch please", false, false)]
    public void OnlyPlainParagraphsOfFourWordsAreRewritten(string text, bool password, bool allowed) =>
        Assert.Equal(allowed, LocalRewritePolicy.CanRewrite(text, password));
}
