using System.Globalization;

namespace MelveLia.Voice.Core.Asr;

/// <summary>One file's download report placed within its model: which file of how many.</summary>
public sealed record AsrFileProgress(AsrModel Model, string FileName, int FileNumber, int FileCount,
    long Received, long? Total, string Status);

/// <summary>
/// Turns the store's per-file download reports into what the download card and windows show: the
/// whole model's progress, a percent and one line of text.
/// </summary>
public static class AsrProgress
{
    /// <summary>The status the download window words as "loading the speech engine".</summary>
    private const string LoadingStatus = "loading engine";

    /// <summary>
    /// Sent once every file is on disk, because creating the engine can take a while after the
    /// download bar is full; it reads as the whole model received.
    /// </summary>
    public static ModelDownloadProgress LoadingEngine(AsrModel model) => new()
    {
        FileName = "",
        BytesReceived = model.ExpectedBytes ?? 0,
        TotalBytes = model.ExpectedBytes,
        FileCount = model.Files.Count,
        SizeLabel = model.SizeLabel,
        Status = LoadingStatus,
        ModelTotalBytes = model.ExpectedBytes,
    };

    /// <summary>The file's one-based place in the model's download order; 0 for a name not in it.</summary>
    public static AsrFileProgress ForFile(AsrModel model, string file, long received, long? total, string status)
        => new(model, file, model.Files.ToList().FindIndex(f => f.Equals(file, StringComparison.OrdinalIgnoreCase)) + 1,
            model.Files.Count, received, total, status);

    /// <summary>
    /// The files already on disk plus this file's bytes so far. The current file is left out of the
    /// files on disk, since once verified it stands there under its final name too.
    /// </summary>
    public static long OverallReceived(AsrFileProgress p)
        => p.Received + p.Model.Files
            .Where(f => !f.Equals(p.FileName, StringComparison.OrdinalIgnoreCase) && AsrModelStore.IsPresent(p.Model, f))
            .Sum(f => new FileInfo(AsrModelStore.FilePath(p.Model, f)).Length);

    /// <summary>The catalog's size of the whole model; null where the catalog gives none.</summary>
    public static long? OverallTotal(AsrFileProgress p) => p.Model.ExpectedBytes;

    /// <summary>The current file's percent; null until its length is known.</summary>
    public static double? Percent(ModelDownloadProgress p) => Percent(p.BytesReceived, p.TotalBytes);

    /// <summary>The whole model's percent; null until its size is known.</summary>
    public static double? Percent(AsrDownloadStatus s) => Percent(s.BytesReceived, s.TotalBytes);

    /// <summary>
    /// One line for a report, e.g. "encoder.int8.onnx · 120 MB of 600 MB". A report naming no
    /// file gives "", which callers read as "keep the last line".
    /// </summary>
    public static string FormatLine(ModelDownloadProgress p) => p.Status switch
    {
        LoadingStatus => "Loading the speech engine…",
        _ when string.IsNullOrEmpty(p.FileName) => "",
        "verifying" => $"Checking {p.FileName}…",
        _ => $"{p.FileName} · {FormatBytes(p.BytesReceived)}" + (p.TotalBytes is { } t ? " of " + FormatBytes(t) : ""),
    };

    /// <summary>The same line for the shared download's status, over the whole model.</summary>
    public static string FormatLine(AsrDownloadStatus s) => string.IsNullOrEmpty(s.FileName) ? ""
        : $"{s.FileName} · {FormatBytes(s.BytesReceived)}" + (s.TotalBytes is { } t ? " of " + FormatBytes(t) : "");

    /// <summary>Decimal units, as the catalog's size labels are, e.g. 670478772 reads "670 MB".</summary>
    public static string FormatBytes(long bytes) => bytes switch
    {
        >= 1_000_000_000 => (bytes / 1e9).ToString("0.0", CultureInfo.InvariantCulture) + " GB",
        >= 1_000_000 => (bytes / 1e6).ToString("0", CultureInfo.InvariantCulture) + " MB",
        >= 1_000 => (bytes / 1e3).ToString("0", CultureInfo.InvariantCulture) + " KB",
        _ => bytes + " B",
    };

    /// <summary>Clamped, since the catalog's size is an estimate the real bytes may pass.</summary>
    private static double? Percent(long received, long? total)
        => total is > 0 and { } t ? Math.Clamp(100.0 * received / t, 0, 100) : null;
}
