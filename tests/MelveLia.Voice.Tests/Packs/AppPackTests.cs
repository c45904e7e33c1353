/*
 * Tests a media player's voice command pack with window lookup and message sending replaced by
 * static overrides, which answer handle 42 and record every message. Each test gets its own temp
 * data folder, and Dispose clears the overrides.
 */
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.Packs;

namespace MelveLia.Voice.Tests;

[Collection("VoicePaths")]
public class AppPackTests : IDisposable
{
    private readonly List<(uint Msg, nuint W, nint L)> _sent = [];
    /// <summary>
    /// Current position and file length in milliseconds: 60,000 of 600,000.
    /// </summary>
    private nint _now = 60_000, _total = 600_000;

    public AppPackTests()
    {
        VoicePaths.SetRootForTests(Directory.CreateTempSubdirectory("voice-packs").FullName);
        AppPackIpc.FindWindowOverride = _ => 42;
        AppPackIpc.SendOverride = (_, msg, w, l) =>
        {
            _sent.Add((msg, w, l));
            // Time queries are told apart by wParam; any other message answers 1, a non-null
            // reply.
            return (int)w switch { AppPackIpc.PotGetCurrentTime => _now, AppPackIpc.PotGetTotalTime => _total, _ => 1 };
        };
    }

    public void Dispose() => (AppPackIpc.FindWindowOverride, AppPackIpc.SendOverride) = (null, null);

    [Fact]
    public void AnEnabledPackSeeksTheRunningPlayer()
    {
        // No pack matches until it is enabled; enabling by display name stores the lower-case id.
        Assert.Null(AppPackStore.MatchWholeTake("potplayer skip ahead 2 minutes", password: false));
        AppPackStore.SetEnabled("PotPlayer", true);
        Assert.Equal(["potplayer"], AppPackStore.EnabledIds());

        var match = AppPackStore.MatchWholeTake("potplayer skip ahead 2 minutes", password: false)!.Value;
        Assert.Equal((AppPackAction.SeekRelative, 120_000), (match.Command.Action, match.SeekDeltaMs));
        Assert.True(AppPackIpc.Run(match).Started);
        // Seeking two minutes ahead from 60,000 ms sets the position to 180,000 ms.
        Assert.Equal((AppPackIpc.WmUser, (nuint)AppPackIpc.PotSetCurrentTime, 180_000), _sent[^1]);
    }

    [Theory]
    [InlineData(-120_000, 0)]
    [InlineData(900_000, 600_000)]
    public void ASeekStaysInsideTheFile(int delta, int landed)
    {
        Assert.True(AppPackIpc.SeekRelative(42, delta));
        Assert.Equal(landed, _sent[^1].L);
    }

    [Theory]
    [InlineData(AppPackAction.Pause, AppPackIpc.WmUser, AppPackIpc.PotSetPlayStatus, AppPackIpc.PotPause)]
    [InlineData(AppPackAction.Play, AppPackIpc.WmUser, AppPackIpc.PotSetPlayStatus, AppPackIpc.PotPlay)]
    [InlineData(AppPackAction.Unmute, AppPackIpc.WmCommand, AppPackIpc.CmdMute, 0)]
    public void ActionsBecomeThePlayersMessages(AppPackAction action, uint msg, int w, int l)
    {
        Assert.True(AppPackIpc.Send(42, action));
        Assert.Equal((msg, (nuint)w, (nint)l), Assert.Single(_sent));
    }

    [Fact]
    public void AMissingOrHungPlayerIsReportedNotLaunched()
    {
        var match = new AppPackMatch(AppPackCatalog.PotPlayerId, "PotPlayer", AppPackCatalog.SeekForward, 5000);
        // A null reply reads as not responding and a zero handle as not running; neither case
        // starts the player.
        AppPackIpc.SendOverride = (_, _, _, _) => null;
        Assert.Equal(new AppPackIpc.Result(false, "PotPlayer is not responding"), AppPackIpc.Run(match));
        AppPackIpc.FindWindowOverride = _ => 0;
        Assert.Equal(new AppPackIpc.Result(false, "PotPlayer is not running"), AppPackIpc.Run(match));
    }
}
