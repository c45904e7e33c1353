/*
 * Covers TakePipeline's three pure decisions: where a take goes, which insert methods are tried
 * and in what order, and whether Enter is pressed. A configurable stub stands in for the run, pack
 * and surface matchers.
 */
using MelveLia.Voice.Core.Packs;
using MelveLia.Voice.Core.Session;
using MelveLia.Voice.Core.Text;

namespace MelveLia.Voice.Tests;

public class TakePipelineTests
{
    /// <summary>
    /// IsPackSurface is true only for the one process name given, which is how the PackForward row
    /// arises.
    /// </summary>
    private sealed class Matchers(RunCommandEntry? run = null, AppPackMatch? pack = null, string? surface = null) : ITakeMatchers
    {
        public RunCommandEntry? MatchRun(string text) => run;
        public AppPackMatch? MatchPack(string text) => pack;
        public bool IsPackSurface(string process) => process == surface;
    }

    [Fact]
    public void ATakeGoesToDictationCaptureARunOrAPack()
    {
        var run = new RunCommandEntry { Cue = "deploy the site", Path = "deploy.ps1" };
        TakeRoute Route(string text, ITakeMatchers m, bool password = false, string process = "notepad") =>
            TakePipeline.Route(text, password, captureHotkey: false, sayMelveLiaTask: true, process, m);

        Assert.Equal(new TakeRoute(TakeRouteKind.Dictate, "hello there"), Route("hello there", new Matchers()));
        // The "MelveLia task" prefix wins over a matching run command and is stripped from the
        // captured text.
        Assert.Equal(new TakeRoute(TakeRouteKind.Capture, "call Sam tomorrow"), Route("MelveLia task call Sam tomorrow", new Matchers(run)));
        Assert.Equal(new TakeRoute(TakeRouteKind.Run, "deploy the site", Run: run), Route("deploy the site", new Matchers(run)));
        // Inside a pack surface process the take is forwarded to that process instead of being
        // dictated.
        Assert.Equal(TakeRouteKind.PackForward, Route("next", new Matchers(surface: "potplayer64"), process: "potplayer64").Kind);
        // A password never runs anything.
        Assert.Equal(TakeRouteKind.Dictate, Route("deploy the site", new Matchers(run), password: true).Kind);
    }

    /// <summary>
    /// Rows read liveTyped, password, useCopy, usePaste. Live typing alone keeps LiveSync, and copy
    /// or paste comes first with typing as the fallback. A password overrides everything to typing
    /// only.
    /// </summary>
    [Theory]
    [InlineData(true, false, false, false, new[] { InsertMethod.LiveSync })]
    [InlineData(true, false, true, false, new[] { InsertMethod.Copy, InsertMethod.Type })] // copy ends live sync
    [InlineData(false, false, false, true, new[] { InsertMethod.Paste, InsertMethod.Type })]
    [InlineData(true, true, true, true, new[] { InsertMethod.Type })]                      // a password is only typed
    [InlineData(false, false, false, false, new[] { InsertMethod.Type })]
    public void InsertAttemptsFollowTheModeAndTheTarget(bool liveTyped, bool password, bool useCopy, bool usePaste, InsertMethod[] methods) =>
        Assert.Equal(methods, TakePipeline.InsertAttempts(liveTyped, password, useCopy, usePaste));

    /// <summary>
    /// With Enter requested, an empty plain take sends Enter alone. A password or copy mode skips
    /// it and presses no Enter after inserting.
    /// </summary>
    [Theory]
    [InlineData(false, false, EmptyPayloadAction.EnterOnly, true)]
    [InlineData(true, false, EmptyPayloadAction.Skip, false)]
    [InlineData(false, true, EmptyPayloadAction.Skip, false)]
    public void EnterRidesOnlyAPlainTypedTake(bool password, bool useCopy, EmptyPayloadAction empty, bool enterAfter)
    {
        Assert.Equal(empty, TakePipeline.OnEmptyPayload(sendEnter: true, password, useCopy));
        Assert.Equal(enterAfter, TakePipeline.PressEnterAfter(inserted: true, sendEnter: true, password, useCopy));
    }
}
