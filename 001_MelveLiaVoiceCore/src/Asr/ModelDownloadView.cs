using MelveLia.Voice.Core.Config;

namespace MelveLia.Voice.Core.Asr;

/// <summary>
/// What the state shows for a model download. Everything that would otherwise be a switch in WPF
/// lives here instead, so the copy and the decisions are tested and the view only renders them.
/// </summary>
public static class ModelDownloadView
{
    /// <summary>The headline of the setup window.</summary>
    public static string Heading(ModelDownloadPhase phase) => phase switch
    {
        ModelDownloadPhase.Failed => "Download failed",
        ModelDownloadPhase.Stopped => "Download stopped",
        ModelDownloadPhase.Ready => "Voice model ready",
        _ => "Downloading the voice model",
    };

    /// <summary>The status line once a download has been stopped.</summary>
    public static string StoppedStatus => "Stopped. Select Retry to pick up where it left off.";

    /// <summary>Retry is meaningful once a download has failed or been stopped, never while one is running.</summary>
    public static bool CanRetry(ModelDownloadPhase phase)
        => phase is ModelDownloadPhase.Failed or ModelDownloadPhase.Stopped;

    /// <summary>Cancel only exists while a download is running, so a stopped one never shows a button that does nothing.</summary>
    public static bool CanCancel(ModelDownloadPhase phase) => phase == ModelDownloadPhase.Downloading;

    /// <summary>The button on the Home screen, which turns into a retry once there is something to retry.</summary>
    public static string HomeButton(ModelDownloadPhase? phase) => phase switch
    {
        ModelDownloadPhase.Downloading => "Show download",
        ModelDownloadPhase.Failed or ModelDownloadPhase.Stopped => "Retry download",
        _ => "Download",
    };

    /// <summary>Why the Home screen says the model is absent.</summary>
    public static string MissingModelDetail(string sizeLabel)
        => $"About {sizeLabel} once, including the large encoder. Dictation runs on this PC after that.";

    /// <summary>The detail shown under "Downloading" on Home.</summary>
    public static string DownloadingDetail(string title, string sizeLabel)
        => $"Downloading {title} so dictation can run locally. {sizeLabel} once. You can close this window; the download keeps going.";

    /// <summary>The action link for each phase. Null when there is nothing to do.</summary>
    public static string? ActionLink(ModelDownloadPhase phase) => phase switch
    {
        ModelDownloadPhase.Downloading => "Cancel download",
        ModelDownloadPhase.Failed => "Retry",
        ModelDownloadPhase.Stopped => "Resume download",
        _ => null,
    };

    /// <summary>The status line under the download panel.</summary>
    public static string SetupStatus(ModelDownloadPhase phase, double? percent, string? error) => phase switch
    {
        ModelDownloadPhase.Downloading => "Downloading the voice model" + PercentSuffix(percent),
        ModelDownloadPhase.Failed => string.IsNullOrWhiteSpace(error) ? ModelDownloadError.Message(ModelDownloadErrorKind.Other) : error!,
        ModelDownloadPhase.Stopped => "Download paused" + PercentSuffix(percent),
        _ => "Voice model ready",
    };

    /// <summary>The tray tooltip while a download is running, failed or paused. Null otherwise.</summary>
    public static string? TrayTip(ModelDownloadPhase? phase, double? percent) => phase switch
    {
        ModelDownloadPhase.Downloading => $"MelveLia Voice · downloading the voice model" + PercentSuffix(percent),
        ModelDownloadPhase.Failed => "MelveLia Voice · model download failed, open to retry",
        ModelDownloadPhase.Stopped => "MelveLia Voice · model download paused",
        _ => null,
    };

    /// <summary>Why the Home screen is quiet while something is downloading in the background.</summary>
    public static string? HomeDetail(ModelDownloadPhase? phase, double? percent, string sizeLabel, string? error)
    {
        switch (phase)
        {
            case ModelDownloadPhase.Downloading:
                {
                    // Null when no percent is known, which falls back to the size-only wording
                    // below instead of showing "0%".
                    var progress = WholePercent(percent) is { } w ? $"Downloading in the background: {w}% of {sizeLabel}." : $"Downloading in the background ({sizeLabel}).";
                    return progress + " Dictation starts when it's done.";
                }
            case ModelDownloadPhase.Failed:
                // An empty or blank error never reaches the user; the generic message for an
                // unclassified failure stands in.
                return string.IsNullOrWhiteSpace(error) ? ModelDownloadError.Message(ModelDownloadErrorKind.Other) : error;
            case ModelDownloadPhase.Stopped:
                return StoppedStatus;
            default:
                return null;
        }
    }

    /// <summary>Only a failed download starts again on its own. A stopped one stays stopped until the user asks for it.</summary>
    public static bool ShouldAutoRetry(ModelDownloadPhase? phase) => phase == ModelDownloadPhase.Failed;

    /// <summary>
    /// Floors before clamping, so 99.9 shows 99 and only a finished download reads 100;
    /// out-of-range input such as -3 or 140 lands on 0 or 100.
    /// </summary>
    public static int? WholePercent(double? percent)
        => percent is { } p ? (int)Math.Clamp(Math.Floor(p), 0, 100) : null;

    /// <summary>
    /// No percent means no suffix at all, so the status line reads plainly instead of ending in a
    /// bare separator.
    /// </summary>
    private static string PercentSuffix(double? percent)
        => WholePercent(percent) is { } p ? $" · {p}%" : "";
}
