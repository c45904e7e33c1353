namespace MelveLia.Voice.Core.Transcribe;

/// <summary>
/// Where saving a transcript as a note stands.
/// </summary>
public enum NoteState
{
    /// <summary>
    /// None means no save has been tried yet.
    /// </summary>
    None,
    Saved,
    NotesLimit,
    NoNotes,
    Reconnect,
    Offline,
    Refused,
    SavedWithoutRecording
}
