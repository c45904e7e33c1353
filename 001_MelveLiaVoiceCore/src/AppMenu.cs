namespace MelveLia.Voice.Core;

/// <summary>
/// Only the two memory flags have defaults, and both default to off.
/// </summary>
public readonly record struct AppMenuState(
    bool OverlayShown,
    bool HotkeysPaused,
    bool SessionIdle,
    bool UpdateReady,
    bool HasLastTranscript,
    bool ModelsLoaded = false,
    bool LeanMemory = false);

/// <summary>
/// One selectable row. <see cref="IsToggle"/> renders a switch, <see cref="IsChecked"/> is its
/// state, and <see cref="IsDanger"/> marks it as dangerous.
/// </summary>
public sealed record AppMenuEntry(
    AppMenuItemId Id,
    string Label,
    string Icon,
    bool IsToggle = false,
    bool IsChecked = false,
    bool IsEnabled = true,
    bool IsDanger = false);

/// <summary>
/// The app menu's contents, decided here so every surface and the tests share one definition.
/// The surfaces show the same rows and differ only in how the overlay row reads:
///
/// <list type="bullet">
/// <item>Tray: a <em>"Show overlay"</em> switch that shows whether the overlay is up.</item>
/// <item>Switcher: a plain <em>"Hide overlay"</em> row.</item>
/// </list>
/// </summary>
public static class AppMenu
{
    /// <summary>
    /// Returns three groups in a fixed order: actions, runtime, then exit. The tray and the
    /// switcher differ only in the overlay row.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<AppMenuEntry>> Build(AppMenuSurface surface, AppMenuState state)
    {
        var actions = new List<AppMenuEntry>
        {
            new(AppMenuItemId.Open, "Open", "Home"),
            new(AppMenuItemId.Settings, "Settings", "Settings"),
            new(AppMenuItemId.TranscribeFile, "Transcribe a file…", "AudioFile"),
            new(AppMenuItemId.CopyLast, "Copy last transcript", "Copy", IsEnabled: state.HasLastTranscript),
        };

        // Pause hotkeys can be turned on only while the session is idle. It stays enabled while
        // paused, so hotkeys can always be resumed.
        var runtime = new List<AppMenuEntry>
        {
            surface == AppMenuSurface.Tray
                ? new(AppMenuItemId.Overlay, "Show overlay", "Reveal", IsToggle: true, IsChecked: state.OverlayShown)
                : new(AppMenuItemId.Overlay, "Hide overlay", "Reveal"),
            new(AppMenuItemId.PauseHotkeys, "Pause hotkeys", "Pause", IsToggle: true, IsChecked: state.HotkeysPaused,
                IsEnabled: state.HotkeysPaused || state.SessionIdle),
            new(AppMenuItemId.FreeMemory, "Free memory now", "Memory",
                IsEnabled: state.ModelsLoaded && state.SessionIdle),
            new(AppMenuItemId.LeanMemory, "Lean memory", "Memory", IsToggle: true, IsChecked: state.LeanMemory),
        };

        // Exit is always the last row. Restart to update comes just before it, only when an update
        // is ready.
        var exit = new List<AppMenuEntry>();
        if (state.UpdateReady)
            exit.Add(new(AppMenuItemId.RestartToUpdate, "Restart to update", "Update"));
        exit.Add(new(AppMenuItemId.Exit, "Exit", "Power"));

        return [actions, runtime, exit];
    }

    /// <summary>
    /// Every entry in one flat order, for consumers that do not draw groups and separators.
    /// </summary>
    public static IReadOnlyList<AppMenuEntry> Items(AppMenuSurface surface, AppMenuState state)
        => Build(surface, state).SelectMany(g => g).ToList();
}
