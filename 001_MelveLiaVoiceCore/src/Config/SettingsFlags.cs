namespace MelveLia.Voice.Core.Config;

/// <summary>
/// The tags <c>--set</c> accepts, mapped onto <see cref="VoiceConfig"/>. The switch
/// is closed-world, so tags missing here are UNKNOWN, never OFF.
/// </summary>
public static class SettingsFlags
{
    /// <summary>
    /// Ordinal keys: tags are case-sensitive, so "Dock" is unknown.
    /// </summary>
    private static readonly Dictionary<string, Action<VoiceConfig, bool>> Setters =
        new(StringComparer.Ordinal)
        {
            ["sounds"] = (c, on) => c.RecordingSounds = on,
            ["mute"] = (c, on) => c.MuteOthers = on,
            ["preload"] = (c, on) => c.PreloadEngine = on,
            // Mutual exclusion lives in the setters so every caller behaves identically.
            ["follow"] = (c, on) => { c.OverlayFollowCursor = on; if (on) c.OverlayDockTaskbar = false; },
            ["lock"] = (c, on) => { c.OverlayLockPosition = on; if (on) c.OverlayDockTaskbar = false; },
            ["dock"] = (c, on) => { c.OverlayDockTaskbar = on; if (on) { c.OverlayFollowCursor = false; c.OverlayLockPosition = false; } },
            ["idlehide"] = (c, on) => c.OverlayAutoHideIdle = on,
            ["cursorbadge"] = (c, on) => c.CursorBadge = on,
            ["fillers"] = (c, on) => c.RemoveFillers = on,
            ["punct"] = (c, on) => c.AutoPunctuate = on,
            ["localpolish"] = (c, on) => c.LocalPolish = on,
            ["localairewrite"] = (c, on) => c.LocalAiRewrite = on,
            ["localairewritecpu"] = (c, on) => c.LocalAiRewriteForceCpu = on,
            ["spokencommands"] = (c, on) => c.SpokenCommands = on,
            ["spokensendit"] = (c, on) => c.SpokenSendIt = on,
            ["recordings"] = (c, on) => c.SaveRecordings = on,
            ["autoupdate"] = (c, on) => c.AutoUpdate = on,
            ["addwithoutasking"] = (c, on) => c.AddTasksWithoutAsking = on,
            ["saymelveliatask"] = (c, on) => c.SayMelveLiaTask = on,
            ["remindatdue"] = (c, on) => c.CaptureRemindAtDue = on,
            ["history"] = (c, on) => c.HistoryEnabled = on,
            ["waketower"] = (c, on) => c.WakeTower = on,
            ["wakevoice"] = (c, on) => c.WakeVoice = on,
            ["wakevoiceactions"] = (c, on) => c.WakeVoiceActions = on,
            ["wakejournal"] = (c, on) => c.WakeJournal = on,
            ["waketowerbattery"] = (c, on) => c.WakeTowerPauseOnBattery = on,
        };

    /// <summary>The tags this client understands.</summary>
    public static IReadOnlyCollection<string> Tags => Setters.Keys;

    /// <summary>Whether <paramref name="tag"/> is one this client understands.</summary>
    public static bool Knows(string tag) => tag != null && Setters.ContainsKey(tag);

    /// <summary>
    /// Whether flipping <paramref name="tag"/> changes where the level meter sits -
    /// dock-to-taskbar, follow-cursor or lock-position.
    /// </summary>
    public static bool MovesOverlay(string tag) =>
        tag is "dock" or "follow" or "lock";

    /// <summary>
    /// Apply <paramref name="tag"/> to <paramref name="cfg"/>. False (config untouched)
    /// for a tag this client does not know - never a silent reset to OFF.
    /// </summary>
    public static bool Apply(VoiceConfig cfg, string tag, bool on)
    {
        ArgumentNullException.ThrowIfNull(cfg);
        // A null tag returns false rather than throwing, matching Knows.
        if (tag != null && Setters.TryGetValue(tag, out var set))
        {
            set(cfg, on);
            return true;
        }
        return false;
    }
}
