namespace MelveLia.Voice.Core.Transcribe;

/// <summary>
/// The keys that move the selection in the transcribe list.
/// </summary>
public enum ListKey
{
    /// <summary>
    /// Each key moves the selection, and PageUp, PageDown, Home and End move it further than one
    /// row.
    /// </summary>
    Up,
    Down,
    PageUp,
    PageDown,
    Home,
    End
}
