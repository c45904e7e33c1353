namespace MelveLia.Voice.Core.Insert;

/// <summary>
/// What the restore pass should do about one format after the writes have landed.
/// </summary>
/// <remarks>
/// One per format, because one can survive while its neighbours did not.
/// </remarks>
internal enum ClipKeep
{
    /// <summary>
    /// Use the shared answer for this whole take.
    /// </summary>
    Global,

    /// <summary>
    /// An enhanced metafile, restored on its own.
    /// </summary>
    EnhMetafile,

    /// <summary>
    /// Still holds the user's data and the writes never touched it.
    /// </summary>
    Skip,

    /// <summary>
    /// A format that cannot be restored.
    /// </summary>
    Unsupported
}
