namespace MelveLia.Voice.Core.Asr;

/// <summary>
/// One progress report from a model download, per file. The whole-model figures let a panel
/// show overall progress of a large first download.
/// </summary>
public sealed class ModelDownloadProgress
{
    public string FileName { get; init; } = "";
    public long BytesReceived { get; init; }
    /// <summary>Null when the server sent no length.</summary>
    public long? TotalBytes { get; init; }
    public int FileCount { get; init; }
    public string? SizeLabel { get; init; }
    /// <summary>"downloading", "resuming", "verifying", "complete" or "loading engine".</summary>
    public string Status { get; init; } = "";
    public long? ModelTotalBytes { get; init; }
}
