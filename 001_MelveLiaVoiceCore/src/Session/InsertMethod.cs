namespace MelveLia.Voice.Core.Session;

/// <summary>
/// How the text of a take reaches the target.
/// </summary>
public enum InsertMethod
{
    /// <summary>
    /// LiveSync types text while speaking, while the others insert it once the take ends.
    /// </summary>
    LiveSync,
    Copy,
    Paste,
    Type
}
