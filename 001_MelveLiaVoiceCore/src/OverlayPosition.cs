namespace MelveLia.Voice.Core;

// Where the overlay is placed.
// TaskbarTray     next to the taskbar's tray
// CursorDisplayBottom bottom middle of the monitor the pointer is on
// Saved       where they last dropped it
// OwnDisplayBottom legacy only — bottom middle of the overlay's own display
public enum OverlayAnchor
{
    /// <summary>
    /// TaskbarTray is first, so a default OverlayAnchor places the overlay by the tray.
    /// </summary>
    TaskbarTray,
    CursorDisplayBottom,
    Saved,
    /// <summary>
    /// This is kept so a stored value still maps to a member, and it is never offered as a new
    /// choice.
    /// </summary>
    OwnDisplayBottom
}

// What the first-frame watcher does next.
public enum OverlayFirstFrameStep
{
    /// <summary>
    /// GiveUp exists so a frame that never arrives cannot keep the window hidden forever.
    /// </summary>
    Wait,    // too soon — the frame is still on its way
    Reveal,  // first real frame is on screen, safe to show the window
    Redraw,  // after a grace window, nudge the device
    GiveUp   // reveal anyway so the worker never hangs
}

// Which edge of its own monitor the Windows taskbar holds.
public enum TaskbarEdge
{
    Left,
    Top,
    Right,
    Bottom
}
