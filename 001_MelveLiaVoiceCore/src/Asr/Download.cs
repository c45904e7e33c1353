namespace MelveLia.Voice.Core.Asr;

/// <summary>
/// Why a model download failed.
/// </summary>
public enum ModelDownloadErrorKind
{
    /// <summary>
    /// Other is first, so an unclassified failure is the default kind.
    /// </summary>
    Other,
    Offline,
    DiskFull,
    Server,
    Damaged
}

/// <summary>
/// Where a model download stands.
/// </summary>
public enum ModelDownloadPhase
{
    Downloading,
    Failed,
    Stopped,
    Ready
}

/// <summary>
/// Where a speech model's download stands.
/// </summary>
public enum AsrDownloadPhase
{
    /// <summary>
    /// Idle is first, so a model nobody has asked for starts out idle.
    /// </summary>
    Idle,
    Downloading,
    Paused,
    Failed,
    Complete
}
