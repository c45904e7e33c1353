/*
 * These tests drive UpdaterFlow.Run against a fake host that records every call it receives, then
 * compare that call sequence and the exit code. There are three outcomes: the hold refuses the
 * setup, the setup exits with a nonzero code, and success. In each outcome the app is started
 * again as the last step, and only a failure returns 1.
 */
using MelveLia.Voice.Updater;

namespace MelveLia.Voice.Tests;

public class UpdaterFlowTests
{
    /// <summary>Records, in order, what the flow asks of the machine.</summary>
    private sealed class RecordingHost(string? refused, int setupExit) : IUpdaterHost, IDisposable
    {
        public List<string> Calls { get; } = [];
        public void Show(UpdaterStage stage) => Calls.Add("show " + stage);
        public void Log(string message) { }
        /// <summary>
        /// Reporting that the wait timed out does not stop the flow; the expected calls still go on
        /// to Installing.
        /// </summary>
        public bool WaitForExit(int pid, TimeSpan timeout) { Calls.Add("wait " + pid); return false; }
        /// <summary>
        /// On success the host returns itself as the hold, so disposing the hold adds "release". A
        /// non-null refusal returns no hold, and the reason comes back through the out parameter.
        /// </summary>
        public IDisposable? HoldSetup(string setup, string sha256, out string? why)
        {
            Calls.Add("hold " + setup);
            why = refused;
            return refused is null ? this : null;
        }
        public int RunSetup(string setup, string arguments) { Calls.Add("run " + arguments); return setupExit; }
        public bool Start(string exe) { Calls.Add("start " + exe); return true; }
        public void Dispose() => Calls.Add("release");
    }

    private const string Before = @"show Closing|wait 42|show Installing|hold C:\u\setup.exe|";
    /// <summary>
    /// "release" comes right after "run", so the setup stays held while it runs and is let go
    /// before the result stage is shown.
    /// </summary>
    private const string Run = @"run /VERYSILENT /NORESTART /SUPPRESSMSGBOXES /SP- /LOG=""C:\u\setup.log""|release|";

    [Theory]
    [InlineData("not signed", 0, Before + @"show Failed|start C:\app\Voice.exe", 1)]
    [InlineData(null, 3, Before + Run + @"show Failed|start C:\app\Voice.exe", 1)]
    [InlineData(null, 0, Before + Run + @"show Updated|start C:\app\Voice.exe", 0)]
    public void RunInstallsOnlyACheckedSetupAndAlwaysRelaunches(string? refused, int setupExit, string calls, int exit)
    {
        var args = UpdaterArgs.Parse(
        [
            "--wait-pid", "42", "--setup", @"C:\u\setup.exe", "--relaunch", @"C:\app\Voice.exe",
            "--setup-log", @"C:\u\setup.log", "--update-log", @"C:\u\update.log", "--sha256", new string('a', 64),
        ]);
        var host = new RecordingHost(refused, setupExit);
        Assert.Equal(exit, UpdaterFlow.Run(args, host));
        Assert.Equal(calls, string.Join("|", host.Calls));
    }
}
