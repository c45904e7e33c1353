namespace MelveLia.Voice.Core.Asr;

/// <summary>
/// Shape: first-run download UX with byte progress, a live rate,
/// a truthful size label (estimate until headers report), and a retryable error.
/// Phase keeps the shell's setup and progress copy from parsing strings.
/// </summary>
public sealed class AsrDownloadStatus
{
    /// <summary>
    /// Phase lets the shell choose its copy without parsing strings.
    /// </summary>
    public AsrDownloadPhase Phase { get; init; }

    public string ModelId { get; init; }

    public long BytesReceived { get; init; }

    /// <summary>
    /// Null until the server reports a length, while SizeLabel shows an estimate.
    /// </summary>
    public long? TotalBytes { get; init; }

    public int FileNumber { get; init; }

    public int FileCount { get; init; }

    public string FileName { get; init; } = "";

    /// <summary>Human size shown next to Downloading, e.g. "~465 MB" then "465 MB" once Content-Length arrives.</summary>
    public string SizeLabel { get; init; } = "";

    /// <summary>
    /// Set when a download fails and the user can retry.
    /// </summary>
    public string? Error { get; init; }
}
