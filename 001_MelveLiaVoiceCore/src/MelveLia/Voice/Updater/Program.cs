using System.Security.Principal;

namespace MelveLia.Voice.Updater;

// What the updater shows while it works.
internal enum UpdaterStage { Closing, Installing, Updated, Failed }

// Everything the updater does to the machine, behind an interface so the update
// steps can be driven from a test.
internal interface IUpdaterHost
{
    /// <summary>
    /// Every effect the updater has on the machine goes through this interface.
    /// </summary>
    void Show(UpdaterStage stage);
    void Log(string message);
    /// <summary>
    /// This returns false when the process is still running after the timeout.
    /// </summary>
    bool WaitForExit(int pid, TimeSpan timeout);
    /// <summary>
    /// The hold is null when the setup is refused, and the reason is then given in refused.
    /// </summary>
    IDisposable? HoldSetup(string setup, string sha256,
        out string? refused);
    /// <summary>
    /// This returns the exit code of the setup.
    /// </summary>
    int RunSetup(string setup, string arguments);
    /// <summary>
    /// This returns false when the executable could not be started.
    /// </summary>
    bool Start(string exe);
}
