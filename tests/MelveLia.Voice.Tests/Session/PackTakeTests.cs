/*
 * Walks a voice pack command from routing to the confirm prompt. A stub matcher makes every take
 * match one player command, and the route is armed on a VoiceSession. The test then either
 * confirms the prompt or lets it time out. Each test gets its own temporary data root, reset on
 * disposal.
 */
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.Packs;
using MelveLia.Voice.Core.Session;
using MelveLia.Voice.Core.Text;

namespace MelveLia.Voice.Tests;

[Collection("VoicePaths")]
public sealed class PackTakeTests : IDisposable
{
    /// <summary>
    /// Returns the given pack for any text and never matches a run command or a pack surface, so
    /// routing has only the pack to pick.
    /// </summary>
    private sealed class Matchers(AppPackMatch pack) : ITakeMatchers
    {
        public RunCommandEntry? MatchRun(string text) => null;
        public AppPackMatch? MatchPack(string text) => pack;
        public bool IsPackSurface(string process) => false;
    }

    public PackTakeTests() => VoicePaths.SetRootForTests(Directory.CreateTempSubdirectory("voice-pack").FullName);

    public void Dispose() => VoicePaths.SetRootForTests(null);

    [Theory]
    [InlineData(true)]
    [InlineData(false)] // the prompt times out: nothing goes to the player
    public async Task APackTakeGoesToThePlayerOnlyOnceConfirmed(bool confirm)
    {
        var pack = new AppPackMatch(AppPackCatalog.PotPlayerId, "PotPlayer", AppPackCatalog.PotPlayer.Commands[0]);
        var route = TakePipeline.Route("pause", password: false, captureHotkey: false, sayMelveLiaTask: true, "notepad", new Matchers(pack));
        Assert.Equal(new TakeRoute(TakeRouteKind.AppPack, "pause", Pack: pack), route);

        AppPackMatch? sent = null;
        using var session = new VoiceSession(new HeardTranscriber(""), () => throw new InvalidOperationException(), default)
        {
            PlayConfirmChime = () => { },
            RunConfirmTimeoutMs = 50,
            RunPack = m =>
            {
                sent = m;
                return new AppPackIpc.Result(true, "sent");
            },
        };
        session.ArmPendingPack(route.Pack!.Value);
        Assert.Equal(VoiceSessionState.ConfirmRun, session.State);
        // Without confirmation the loop polls every 20 ms, for up to about 2 s, until the 50 ms
        // timeout leaves ConfirmRun.
        for (var i = 0; !confirm && session.State == VoiceSessionState.ConfirmRun && i < 100; i++) await Task.Delay(20);

        // A late confirm returns false and RunPack never fires; either way the session ends back
        // at Ready.
        Assert.Equal(confirm, session.ConfirmPendingRun("overlay"));
        Assert.Equal(confirm ? pack : null, sent);
        Assert.Equal(VoiceSessionState.Ready, session.State);
    }
}
