using System.Diagnostics;
using System.Net.Http;
using MelveLia.Voice.Core.Config;

namespace MelveLia.Voice.Core.Update;

public sealed class AppUpdateOptions
{
    public string? InstallDir { get; init; }

    public string Origin { get; init; } = AppUpdateClient.ProductionOrigin;

    public Func<HttpMessageHandler> CreateHandler { get; init; } =
        static () => new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false };

    public string UpdatesRoot { get; init; } = VoicePaths.UpdatesRoot;

    public string UpdateLogFile { get; init; } = VoicePaths.UpdateLogFile;

    public string CheckNowFile { get; init; } = VoicePaths.UpdateCheckNowFile;

    public UpdateFloor Floor { get; init; } = UpdateFloor.Default;

    public string? ProcessPath { get; init; } = Environment.ProcessPath;

    /// <summary>Full version resource value (<c>1.0.N+sha</c>) or a bare
    /// commit from tests. <see cref="AppUpdateClient.ResolveLocalCommit"/>
    /// extracts and normalizes the SHA for comparison and logging.</summary>
    public string LocalCommit { get; init; } = "";

    /// Reads the installed copy's commit from its version resource via the
    /// client's shared <see cref="AppUpdateClient.ResolveLocalCommit"/>, so
    /// the badge can never read a different release than the updater does.
    /// Empty when the file is missing or unreadable.
    public static string ReadCommit(string exePath)
    {
        try
        {
            // Empty path is answered before GetVersionInfo, which would throw on it.
            if (string.IsNullOrEmpty(exePath)) return "";
            var info = FileVersionInfo.GetVersionInfo(exePath);
            // ProductVersion is the full informational version, so it carries the "+sha" suffix
            // the client splits on.
            return AppUpdateClient.ResolveLocalCommit(info.ProductVersion);
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// The running build's UTC build stamp from
    /// AssemblyMetadata("MelveLiaBuiltAt", ...), compared against the feed's
    /// built_at.
    public DateTimeOffset? LocalBuiltAt { get; init; }

    /// Whether auto-update is on; defaults to the saved setting.
    public Func<bool> AutoUpdate { get; init; } =
        static () => VoiceConfig.Load().AutoUpdate;

    /// Shows a toast message with an optional click action.
    public Action<string, Action?>? ShowToast { get; init; }

    public string? BadgeSource { get; init; }

    /// <summary>
    /// Null means the keys the app ships; an empty list skips signature checks in Parse.
    /// </summary>
    internal IReadOnlyList<string>? PinnedPublicKeys { get; init; }

    /// Starts a process; tests can swap it out.
    public Action<ProcessStartInfo> StartProcess { get; init; } =
        static psi => Process.Start(psi)?.Dispose();

    public Func<int, TimeSpan> RetryDelay { get; init; } = AppUpdateClient.RetryDelay;
}
