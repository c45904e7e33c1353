namespace MelveLia.Voice.Core;

/// <summary>One place the dashboard's search can take the reader: a page, or a row of a
/// Settings section.</summary>
public sealed record DashboardSearchHit(string Title, string Where, string PageTag, string? SettingsSection, string? RowId);

/// <summary>
/// The dashboard's search box: every page and every Settings row by the words it shows and the
/// words people look for it by. A hit needs every word of the query, each at the start of a word
/// of the row; hits whose title starts with the query come first.
/// </summary>
public static class DashboardSearch
{
    static readonly Dictionary<string, string> Sections = new(StringComparer.Ordinal)
    {
        ["general"] = "General", ["shortcuts"] = "Shortcuts", ["voice"] = "Voice & mic",
        ["cleanup"] = "Cleanup & AI", ["widget"] = "Widget", ["melvelia"] = "MelveLia", ["about"] = "About",
    };

    // (page tag, section, row id, title, other words). Pages have no section or row.
    static readonly (string Page, string? Section, string? Row, string Title, string Words)[] Entries =
    {
        ("home", null, null, "Home", "status stats activity"),
        ("history", null, null, "History", "transcripts dictations past"),
        ("dictionary", null, null, "Dictionary", "words vocabulary aliases heard"),
        ("snippets", null, null, "Snippets", "expansion cue text"),
        ("commands", null, null, "Commands", "run program script"),
        ("packs", null, null, "App packs", "media music player"),
        ("tryit", null, null, "Try it", "test compare score"),
        ("transcribe", null, null, "Transcribe", "file audio recording speakers"),
        ("settings", "general", null, "Settings", "preferences options"),
        ("settings", "general", "RowLaunchAtLogin", "Launch at login", "startup autostart sign in"),
        ("settings", "general", "RowRecordingSounds", "Recording sounds", "chime beep"),
        ("settings", "general", "RowMuteAudio", "Mute audio while recording", "music playback"),
        ("settings", "general", "RowInsert", "Insert method", "paste type copy delay"),
        ("settings", "general", "RowTheme", "Theme", "dark light appearance"),
        ("settings", "general", "RowSaveHistory", "Save history", "transcripts"),
        ("settings", "general", "RowHistoryRetention", "Keep history", "retention delete days"),
        ("settings", "general", "RowAutoUpdate", "Update automatically", "updates"),
        ("settings", "shortcuts", null, "Shortcuts", "hotkeys keys push to talk toggle"),
        ("settings", "voice", "RowEngine", "Speech engine", "model recognition download"),
        ("settings", "voice", "RowMicrophone", "Microphone", "mic input device fallback gain"),
        ("settings", "voice", "RowWakeVoice", "Hey Voice", "wake word dictation hands free"),
        ("settings", "voice", "RowWakeJournal", "Journal by voice", "wake word day note"),
        ("settings", "voice", "RowWakeTower", "Hey Tower", "wake word question"),
        ("settings", "voice", "RowWakeShared", "Wake word sensitivity", "battery"),
        ("settings", "voice", "RowIdleUnload", "Free memory when idle", "unload ram"),
        ("settings", "voice", "RowPreload", "Preload at start", "faster first take"),
        ("settings", "cleanup", "RowRemoveFillers", "Remove fillers", "um uh"),
        ("settings", "cleanup", "RowAutoPunctuation", "Auto punctuation", "commas full stops"),
        ("settings", "cleanup", "RowOnDevicePolish", "On-device polish", "grammar"),
        ("settings", "cleanup", "RowWhichPolish", "Which polish", "cleanup"),
        ("settings", "cleanup", "RowSpokenCommands", "Spoken commands", "new line"),
        ("settings", "cleanup", "RowSendIt", "Say “send it”", "enter submit"),
        ("settings", "cleanup", "RowPhrases", "Phrases", "spoken commands list"),
        ("settings", "cleanup", "RowLocalAiRewrite", "On-device AI rewrite", "enhance model"),
        ("settings", "cleanup", "RowRewriteWait", "Rewrite wait", "timeout"),
        ("settings", "cleanup", "RowBusyPress", "Key press while busy", "skip ignore background"),
        ("settings", "cleanup", "RowForceCpu", "Rewrite on the CPU", "gpu processor"),
        ("settings", "cleanup", "RowEnhanceLog", "Enhance log", "rewrite history"),
        ("settings", "cleanup", "RowModes", "Modes per app", "insert mode apps"),
        ("settings", "widget", "RowShowWidget", "Show widget", "overlay pill"),
        ("settings", "widget", "RowFollowCursor", "Follow cursor", "overlay"),
        ("settings", "widget", "RowLockPosition", "Lock position", "overlay"),
        ("settings", "widget", "RowPlaceOverTaskbar", "Place over taskbar", "overlay dock tray"),
        ("settings", "widget", "RowHideWhenIdle", "Hide when idle", "overlay"),
        ("settings", "widget", "RowOpacity", "Widget opacity", "transparency"),
        ("settings", "widget", "RowCursorBadge", "Cursor badge", "pointer recording dot"),
        ("settings", "widget", "RowCursorBadgeSpot", "Cursor badge position", "corner"),
        ("settings", "melvelia", "RowMelveLiaAccount", "MelveLia account", "connect sign in disconnect"),
        ("settings", "melvelia", "RowDefaultList", "Default list", "tasks"),
        ("settings", "melvelia", "RowAddWithoutAsking", "Add without asking", "tasks confirm"),
        ("settings", "melvelia", "RowSayMelveLiaTask", "Say “MelveLia task”", "capture"),
        ("settings", "melvelia", "RowRemindAtDue", "Remind at due time", "reminder"),
        ("settings", "about", "RowVersion", "Version", "updates check"),
        ("settings", "about", "RowData", "Data folder", "files location"),
        ("settings", "about", "RowDiagnostics", "Copy diagnostics", "support log"),
        ("settings", "about", "RowAboutEngine", "About the engine", "model"),
        ("settings", "about", "RowSaveRecordings", "Save recordings", "audio"),
        ("settings", "about", "RowDeleteEverything", "Delete everything", "forget reset erase"),
    };

    /// <summary>The hits for <paramref name="query"/>; rows that <paramref name="rowVisible"/>
    /// turns down (a card not shown right now) are left out.</summary>
    public static IReadOnlyList<DashboardSearchHit> Match(string query, Func<string, bool> rowVisible)
    {
        var terms = query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (terms.Length == 0) return [];
        var trimmed = query.Trim();
        return Entries
            .Where(e => e.Row is null || rowVisible(e.Row))
            .Where(e =>
            {
                var words = (e.Title + " " + e.Words).Split(' ', '“', '”', '-');
                return terms.All(t => words.Any(w => w.StartsWith(t, StringComparison.OrdinalIgnoreCase)));
            })
            .OrderBy(e => e.Title.StartsWith(trimmed, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .Select(e => new DashboardSearchHit(e.Title,
                e.Section is { } s ? "Settings › " + Sections[s] : "Page",
                e.Page, e.Section, e.Row))
            .ToList();
    }
}
