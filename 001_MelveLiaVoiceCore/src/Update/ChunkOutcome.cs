namespace MelveLia.Voice.Core.Update;

/// <summary>
/// What to do with one downloaded chunk of an update.
/// </summary>
public enum ChunkOutcome
{
    /// <summary>
    /// Restart begins the download again, while Fail abandons it.
    /// </summary>
    Append,
    Restart,
    Fail
}
