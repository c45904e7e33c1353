namespace MelveLia.Voice.Core;

// Stable command ids for app-owned menu surfaces.
public enum AppMenuItemId
{
    /// <summary>
    /// Nothing here pins the numeric values, so adding a member in the middle renumbers the ones
    /// after it.
    /// </summary>
    Open,
    Settings,
    TranscribeFile,
    CopyLast,
    Overlay,
    PauseHotkeys,
    FreeMemory,
    LeanMemory,
    RestartToUpdate,
    Exit
}

// Where an app menu is shown.
public enum AppMenuSurface
{
    Tray,
    Overlay
}
