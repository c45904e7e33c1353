/*
 * Checks UpdateApplyGate, which counts down 60 seconds before applying an update, restarts the
 * count when dictation ends, and stores a postpone in a file so it outlasts a restart. Also checks
 * UpdateFloor, which keeps the newest accepted build time, seeds only from a copy run inside the
 * install directory, and admits only a different commit not older than that time. The clock is
 * injected through _now so the tests move time directly.
 */
using MelveLia.Voice.Core.Update;

namespace MelveLia.Voice.Tests;

public class UpdateApplyGateTests
{
    private readonly string _file = Path.Combine(Directory.CreateTempSubdirectory("voice-gate").FullName, "postpone-until.txt");
    private DateTimeOffset _now = DateTimeOffset.UtcNow;

    [Fact]
    public void CountdownWaitsOutDictationThenAppliesAndAcceptSkipsThePostpone()
    {
        var gate = new UpdateApplyGate(_file, () => _now);
        Assert.Equal(UpdatePromptAction.ShowCountdown, gate.Arm(busy: false));
        _now += TimeSpan.FromSeconds(50);
        // Ten seconds remain after 50, so the countdown is 60 seconds long.
        Assert.Equal(10, gate.RemainingSeconds);

        // Dictation cancels the countdown; idle again, it starts from the top.
        Assert.Equal(UpdatePromptAction.WaitForIdle, gate.OnBusyChanged(busy: true));
        Assert.False(gate.IsCountingDown);
        Assert.Equal(UpdatePromptAction.ShowCountdown, gate.OnBusyChanged(busy: false));
        Assert.Equal(60, gate.RemainingSeconds);
        _now += UpdateApplyGate.Countdown;
        // Once the full Countdown has passed, with no dictation, the gate applies.
        Assert.Equal(UpdatePromptAction.ApplyNow, gate.Tick(busy: false));

        gate.Disarm();
        Assert.Equal(UpdatePromptAction.None, gate.Tick(busy: false));
        gate.Arm(false);
        gate.Postpone();
        gate.AcceptNow();
        // After AcceptNow the gate applies even while busy, and the postpone file is removed.
        Assert.Equal(UpdatePromptAction.ApplyNow, gate.Tick(busy: true));
        Assert.False(File.Exists(_file));
    }

    [Fact]
    public void PostponeHoldsForAnHourAcrossARestart()
    {
        var gate = new UpdateApplyGate(_file, () => _now);
        gate.Arm(false);
        gate.Postpone();
        Assert.Equal(UpdatePromptAction.None, gate.Tick(false));

        // A second gate reads the same file, which stands for a restart.
        var restarted = new UpdateApplyGate(_file, () => _now);
        _now += TimeSpan.FromMinutes(59);
        Assert.Equal(UpdatePromptAction.None, restarted.Arm(false));
        _now += TimeSpan.FromMinutes(2);
        // Still quiet at 59 minutes, counting again at 61: the postpone lasts an hour from when it
        // was made.
        Assert.Equal(UpdatePromptAction.ShowCountdown, restarted.Tick(false));
    }
}

public class UpdateFloorTests
{
    private readonly string _dir = Directory.CreateTempSubdirectory("voice-floor").FullName;
    private static readonly DateTimeOffset Day = DateTimeOffset.UtcNow.AddDays(-10);

    [Fact]
    public void OnlyTheInstalledCopySeedsAndTheFloorNeverFalls()
    {
        var floor = new UpdateFloor(Path.Combine(_dir, "floor.txt"));
        var install = Path.Combine(_dir, "MelveLia Voice");
        // A build run from outside the install directory does not seed the floor.
        Assert.False(floor.SeedFromRunningBuild(Day, Path.Combine(_dir, "elsewhere", "app.exe"), install));
        Assert.Null(floor.Current);
        Assert.True(floor.SeedFromRunningBuild(Day, Path.Combine(install, "app.exe"), install));
        floor.Accept(Day.AddDays(-5));
        // Accepting an earlier time leaves the floor where it was.
        Assert.Equal(Day.ToUnixTimeSeconds(), floor.Current!.Value.ToUnixTimeSeconds());
    }

    [Theory]
    [InlineData("aaaaaaa", 2, true)] // newer than the running build and the floor
    [InlineData("aaaaaaa", 1, true)] // at the floor: a hand-off whose setup failed is offered again
    [InlineData("aaaaaaa", 0, false)] // below the floor, though the running build has no stamp
    [InlineData("bbbbbbb", 2, false)] // the commit already running
    public void AdmitsOnlyDifferentBuildsNotBelowTheFloor(string remote, int days, bool admitted)
    {
        var floor = new UpdateFloor(Path.Combine(_dir, "floor.txt"));
        // The floor sits one day after Day, and the running commit is bbbbbbb with no build time.
        floor.Accept(Day.AddDays(1));
        // days 2, 1 and 0 put the remote build above, at, and below the floor.
        Assert.Equal(admitted, floor.Admits("bbbbbbb", null, remote, Day.AddDays(days).ToString("o")));
    }
}
