using System.Diagnostics;
using MelveLia.Voice.Core.Config;

namespace MelveLia.Voice.Core;

/// <summary>
/// "Delete everything": Settings starts this same exe as a helper (<see cref="SettingsArgs"/>) and
/// quits. The helper waits for the app to be gone, so nothing in it still writes the folders, then
/// signs the account out, takes this copy's launch at sign-in away and deletes the data folder.
/// </summary>
public static class ForgetEverything
{
    public const string HelperArg = "--forget-everything";

    /// <summary>How long the helper waits for the app to exit, and for the sign-out.</summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    /// <summary>The helper's command line, naming the app process it waits for.</summary>
    public static string SettingsArgs(int appProcessId) => $"{HelperArg} {appProcessId}";

    /// <summary>Whether this launch is the helper.</summary>
    public static bool IsHelper(string[] args) => args is [HelperArg, _];

    /// <summary>
    /// Runs the helper. Returns 0 once the data folder is gone; 1 when the app did not exit (then
    /// nothing is deleted) or the folder could not be removed.
    /// </summary>
    /// <param name="disconnect">Signs the account out while its session file still exists.</param>
    /// <param name="exePath">This copy's exe: only a Run value naming it is taken away.</param>
    public static int RunHelper(string[] args, Func<Task> disconnect, string? exePath)
    {
        if (!IsHelper(args) || !int.TryParse(args[1], out var pid)) return 1;
        if (!AppGone(pid)) return 1;

        // Each step is on its own: a sign-out that can't reach the server still leaves the
        // local session deleted with the folder below.
        try
        {
            disconnect().Wait(Wait);
        }
        catch (Exception)
        {
        }

        try
        {
            if (exePath is not null && AutoStart.Command() is { } run
                && (run.Equals(RelaunchPolicy.RunValue(exePath), StringComparison.OrdinalIgnoreCase)
                    || RelaunchPolicy.NeedsAutoStartTag(run, exePath)))
                AutoStart.SetEnabled(false);
        }
        catch (Exception)
        {
        }

        // Nothing is logged from here on: the log lives in the folder being deleted. A file the
        // app's children still hold for a moment gets a few more tries.
        var root = VoicePaths.Root;
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                if (Directory.Exists(root)) Directory.Delete(root, recursive: true);
                return 0;
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            Thread.Sleep(500);
        }
        return Directory.Exists(root) ? 1 : 0;
    }

    /// <summary>Whether the app process has exited (or is already gone).</summary>
    private static bool AppGone(int pid)
    {
        try
        {
            using var app = Process.GetProcessById(pid);
            return app.WaitForExit(Wait);
        }
        catch (ArgumentException)
        {
            return true; // no such process
        }
        catch (InvalidOperationException)
        {
            return true; // exited meanwhile
        }
    }
}
