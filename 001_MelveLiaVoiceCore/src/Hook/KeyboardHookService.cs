namespace MelveLia.Voice.Core.Hook;

// The actions a shortcut can be bound to.
public enum ShortcutTarget { Ptt, Toggle, Correct, Polish, Capture, ConfirmRun }

// All voice-relevant actions that the low-level hook can detect.
// The shell just maps these to UI behaviour.
public enum VoiceHotkeyEventKind
{
    /// <summary>
    /// Down and Up come as a pair, so a lost Up leaves push-to-talk held.
    /// </summary>
    PushToTalkDown,
    PushToTalkUp,
    Cancel,
    Toggle,
    CorrectLast,
    PolishLast,
    CaptureTaskDown,
    CaptureTaskUp,
    /// <summary>
    /// SessionLocked comes last and is raised by OnReset and not by a key.
    /// </summary>
    ConfirmRun,

    /// <summary>
    /// The Windows session was locked.
    /// </summary>
    SessionLocked
}

/// <summary>
/// Each modifier is its own bit, so combinations OR together, with Ctrl|Shift being 3.
/// </summary>
[Flags]
public enum HotkeyMods : byte
{
    None    = 0,
    Ctrl    = 1 << 0,
    Shift   = 1 << 1,
    Alt     = 1 << 2,
    Win     = 1 << 3,
}
