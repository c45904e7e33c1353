using MelveLia.Voice.Core.Capture;
using MelveLia.Voice.Core.Config;

namespace MelveLia.Voice.Core.Hook;

/// <summary>
/// The rules a new shortcut must pass before it is bound: its form (<see cref="HotkeyChord.IsForbidden"/>,
/// worded here) and no clash with another action's chord. Defaults live here too, so a reset and
/// the session's fallback bind the same chord.
/// </summary>
public static class ShortcutRules
{
    /// <summary>The chord each action gets on a fresh install; Toggle, Correct and Polish start unset.</summary>
    public static HotkeyChord Default(ShortcutTarget target) => target switch
    {
        ShortcutTarget.Ptt => HotkeyChord.Parse(VoiceConfig.DefaultPushToTalk),
        ShortcutTarget.Capture => HotkeyChord.Parse(CapturePipeline.DefaultCaptureHotkey),
        ShortcutTarget.ConfirmRun => HotkeyChord.Parse(VoiceConfig.DefaultConfirmRun),
        _ => default,
    };

    /// <summary>The action's name as it reads in the middle of a sentence.</summary>
    public static string Name(ShortcutTarget target) => target switch
    {
        ShortcutTarget.Ptt => "hold to talk",
        ShortcutTarget.Toggle => "toggle recording",
        ShortcutTarget.Correct => "correct last",
        ShortcutTarget.Polish => "polish last",
        ShortcutTarget.Capture => "add to MelveLia",
        ShortcutTarget.ConfirmRun => "confirm run",
        _ => target.ToString(),
    };

    /// <summary>
    /// Why the chord can't be a shortcut, or null when it can. Follows the order of
    /// <see cref="HotkeyChord.IsForbidden"/>, so the first rule broken is the one worded.
    /// </summary>
    public static string? RejectReason(HotkeyChord chord)
    {
        if (!chord.IsForbidden) return null;
        if (!chord.IsSet) return "No key was pressed.";
        if (chord.VirtualKey is HotkeyChord.VkBack or HotkeyChord.VkTab or HotkeyChord.VkEscape or HotkeyChord.VkDelete)
            return $"{chord.InText} is kept for editing and cancelling. Pick another key.";
        if (chord.UsesWin && chord.Mods is HotkeyMods.None or HotkeyMods.Win)
            return "Win on its own opens Start. Hold Ctrl, Alt or Shift with it.";
        if (chord.Mods == HotkeyMods.Shift)
            return $"{chord.InText} would type a capital. Use Shift with a function key, or add Ctrl or Alt.";
        return $"{chord.InText} on its own would type. Add Ctrl, Alt or Win, or use F13 to F24.";
    }

    /// <summary>
    /// The name of the other action already bound to a chord that conflicts with this one, or
    /// null. Unset chords in <paramref name="bound"/> never clash.
    /// </summary>
    public static string? ClashName(ShortcutTarget target, HotkeyChord chord, IReadOnlyDictionary<ShortcutTarget, HotkeyChord> bound)
    {
        foreach (var (other, existing) in bound)
        {
            if (other != target && chord.ConflictsWith(existing)) return Name(other);
        }
        return null;
    }

    public static string ClashMessage(HotkeyChord chord, string other) =>
        $"{chord.InText} is already used for {other}. Pick another shortcut.";
}
