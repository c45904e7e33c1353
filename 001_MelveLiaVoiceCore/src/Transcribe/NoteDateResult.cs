namespace MelveLia.Voice.Core.Transcribe;

/// <summary>
/// What changing a transcript note's date came to.
/// </summary>
public enum NoteDateResult
{
    /// <summary>
    /// NoNote means there was no note whose date could change.
    /// </summary>
    NoNote,
    Updated,
    LeftAlone,
    Offline,
    Reconnect,
    SignedOut,
    Refused
}
