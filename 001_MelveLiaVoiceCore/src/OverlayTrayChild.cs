namespace MelveLia.Voice.Core;

/// <summary>
/// What sits between the mic and the notification-area overflow button.
///
/// Kept apart from the Win32 walk that gathers it so a taskbar crowded with
/// app icons, or docked to an edge, can be tested on a plain value instead of
/// needing ExplorerPatchUI, a 200%-DPI monitor, and a mouse to move.
/// </summary>
public readonly record struct OverlayTrayChild(string ClassName, int Left, int Top, int Right, int Bottom)
{
    /// <summary>
    /// These are zero or negative for a degenerate rectangle. PickOverflow skips such children.
    /// </summary>
    public int Width => Right - Left;

    public int Height => Bottom - Top;
}
