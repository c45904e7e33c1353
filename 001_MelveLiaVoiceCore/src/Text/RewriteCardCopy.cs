using System.Globalization;
using MelveLia.Voice.Core.Asr;

namespace MelveLia.Voice.Core.Text;

/// <summary>
/// The words of the AI rewrite card in Settings, kept here so the host and the card say the
/// same thing.
/// </summary>
public static class RewriteCardCopy
{
    /// <summary>Where the model runs; empty when there is nothing to say (not installed, no host).</summary>
    public static string DeviceLine(bool installed, bool loading, string? device, string? adapter)
    {
        if (!installed) return "";
        if (loading) return "Loading the model…";
        if (string.IsNullOrWhiteSpace(device)) return "";
        if (string.Equals(device, "cpu", StringComparison.OrdinalIgnoreCase)) return "Runs on the CPU";
        return string.IsNullOrWhiteSpace(adapter) ? "Runs on the GPU" : "Runs on the GPU (" + adapter.Trim() + ")";
    }

    /// <summary>
    /// The build this machine should run when the one installed is the CPU build and the
    /// preferred one is not; null otherwise.
    /// </summary>
    public static RewriteModel? FasterBuild(RewriteModel? installed, RewriteModel? preferred) =>
        installed is { IsCpuBuild: true } && preferred is { IsCpuBuild: false } && installed.Id != preferred.Id
            ? preferred
            : null;

    public static string FasterBuildLine(RewriteModel faster) =>
        $"A faster build for this PC's graphics card is available ({faster.SizeLabel}).";

    public static string SizeLine(string sizeLabel) => $"{sizeLabel} once. Works offline after that.";

    /// <summary>The status line when no download is running.</summary>
    public static string Status(bool installed, bool loading, AsrDownloadPhase phase, string? error) => phase switch
    {
        AsrDownloadPhase.Failed => string.IsNullOrWhiteSpace(error) ? "The download failed. Try again." : error,
        AsrDownloadPhase.Paused => "Download paused.",
        _ when loading => "Loading the model…",
        _ => installed ? "Installed. Runs on this PC." : "Not installed.",
    };

    /// <summary>One choice of how long a take waits for the rewrite: "15 s".</summary>
    public static string WaitLabel(int ms) =>
        (ms / 1000d).ToString("0.#", CultureInfo.CurrentCulture) + " s";
}
