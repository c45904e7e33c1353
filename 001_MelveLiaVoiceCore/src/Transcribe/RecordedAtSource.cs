namespace MelveLia.Voice.Core.Transcribe;

/// <summary>
/// Where a recording's time was taken from.
/// </summary>
public enum RecordedAtSource
{
    /// <summary>
    /// The sources are listed from most to least automatic, with User set by hand.
    /// </summary>
    Metadata,
    FileName,
    FileDate,
    User
}
