using System.Globalization;
using MelveLia.Voice.Core.Text;

namespace MelveLia.Voice.Core.Hook;

/// <summary>
/// A chord made of modifiers and/or one trigger key.
///
/// Examples:
/// - <c>RightControl</c> — one key, no modifiers
/// - <c>Ctrl+Win</c> — modifiers only
/// - <c>Ctrl+RightControl</c> — modifiers plus trigger
///
/// The low-level hook folds each key with <see cref="Normalize"/>; a Ctrl modifier in a chord
/// is met by either Ctrl key.
/// </summary>
public readonly record struct HotkeyChord(ushort VirtualKey, HotkeyMods Mods = HotkeyMods.None)
{
    /// <summary>The right-hand Ctrl key on its own.</summary>
    public static HotkeyChord RightControl { get; } = new(VkRcontrol);

    /// <summary>
    /// Fresh installs hold <kbd>Ctrl+Win</kbd> to talk — only the modifiers,
    /// with no trigger key, so nothing has to be picked.
    /// </summary>
    public static HotkeyChord DefaultPushToTalk { get; } =
        new(VirtualKey: 0, Mods: HotkeyMods.Ctrl | HotkeyMods.Win);

    // A chord with no key and no modifiers is unset.
    public bool IsSet => VirtualKey != 0 || Mods != HotkeyMods.None;

    /// <summary>True if the chord uses a Win key, as a modifier (<see cref="HotkeyMods.Win"/>) or as its trigger.</summary>
    public bool UsesWin => (Mods & HotkeyMods.Win) != 0 || IsWinKey(VirtualKey);

    /// <summary>
    /// True when two set chords can't work side by side: they are equal, or they have
    /// the same modifiers on the same trigger key (<see cref="SameKey"/>).
    /// </summary>
    public bool ConflictsWith(HotkeyChord other) =>
        IsSet && other.IsSet
        && (this == other
            || (Mods == other.Mods && SameKey(VirtualKey, other.VirtualKey)));

    // Chords the user can't set: unset ones, keys other shortcuts already own,
    // bare Win or Shift, and bare keys that are neither modifiers nor F13–F24.
    public bool IsForbidden
    {
        get
        {
            // The checks run in order and the first match wins, so the bare-key rule below
            // already rejects a bare Shift before the Shift check below.
            if (!IsSet)
            {
                return true;
            }

            // These are other shortcuts' own keys — Escape, Tab, Backspace, Delete.
            if (VirtualKey is VkBack or VkTab or VkEscape or VkDelete)
            {
                return true;
            }

            // Bare Win key.
            if (Mods == HotkeyMods.None
                && VirtualKey is VkLwin or VkRwin)
            {
                return true;
            }

            // The Win modifier on its own, with no trigger.
            if (VirtualKey == 0 && Mods == HotkeyMods.Win)
            {
                return true;
            }

            // A bare trigger key must be a modifier key or one of F13–F24.
            if (Mods == HotkeyMods.None && !IsModifierKey(VirtualKey) && !IsFunctionKey13To24(VirtualKey))
            {
                return true;
            }

            // Bare Shift is never a valid hold-to-talk or meeting trigger.
            if (Mods == HotkeyMods.None && IsShiftKey(VirtualKey))
            {
                return true;
            }

            // Shift-only chords require a function key trigger.
            if (Mods == HotkeyMods.Shift && !IsFunctionKey(VirtualKey))
            {
                // Shift plus a function key is allowed, as in Shift+F5; Shift plus a letter is
                // refused, since it would just type a capital.
                return true;
            }

            return false;
        }
    }

    /// <summary>Virtual key codes for individual keyboard keys, defined here so the hook and UI match each other.</summary>
    public const ushort VkEscape = 0x1B;
    public const ushort VkTab = 0x09;
    public const ushort VkBack = 0x08;
    public const ushort VkDelete = 0x2E;
    public const ushort VkReturn = 0x0D;
    public const ushort VkSpace = 0x20;
    public const ushort VkRcontrol = 0xA3;
    public const ushort VkLcontrol = 0xA2;
    public const ushort VkRshift = 0xA1;
    public const ushort VkLshift = 0xA0;
    public const ushort VkRmenu = 0xA5;
    public const ushort VkLmenu = 0xA4;
    public const ushort VkLwin = 0x5B;
    public const ushort VkRwin = 0x5C;
    public const ushort VkPause = 0x13;
    public const ushort VkCapital = 0x14;
    public const ushort VkF9 = 0x78;
    public const ushort VkControl = 0x11;
    public const ushort VkShift = 0x10;
    public const ushort VkMenu = 0x12;
    public const ushort VkF1 = 0x70;
    public const ushort VkF13 = 0x7C;
    public const ushort VkF24 = 0x87;
    private const uint LlkhfExtended = 0x01;

    /// <summary>
    /// Whether the key is a function key (F1–F24).
    /// </summary>
    public static bool IsFunctionKey(ushort key) =>
        key is >= VkF1 and <= VkF24;

    /// <summary>
    /// Whether the key is a function key F13–F24.
    /// </summary>
    public static bool IsFunctionKey13To24(ushort key) =>
        key is >= VkF13 and <= VkF24;

    /// <summary>
    /// Whether the key is a modifier (Ctrl, Shift, Alt, Win).
    /// </summary>
    public static bool IsModifierKey(ushort key) =>
        IsCtrlKey(key) || IsShiftKey(key) || IsAltKey(key) || IsWinKey(key);

    // How the chord reads on screen — "Ctrl + Right Ctrl", "Ctrl + F9" and so on.
    // An unset chord reads "Not set".
    public string Display
    {
        get
        {
            if (!IsSet)
            {
                return "Not set";
            }

            var parts = new List<string>();
            if ((Mods & HotkeyMods.Ctrl) != 0)
            {
                parts.Add("Ctrl");
            }

            if ((Mods & HotkeyMods.Shift) != 0)
            {
                parts.Add("Shift");
            }

            if ((Mods & HotkeyMods.Alt) != 0)
            {
                parts.Add("Alt");
            }

            if ((Mods & HotkeyMods.Win) != 0)
            {
                parts.Add("Win");
            }

            if (VirtualKey != 0)
            {
                parts.Add(KeyName(VirtualKey));
            }

            // The chord is set at this point, so parts is never empty and this fallback is not
            // reached.
            return parts.Count > 0 ? string.Join(" + ", parts) : "Not set";
        }
    }

    /// <summary>
    /// <see cref="Display"/> with its separators non-breaking, for running in
    /// the middle of a sentence without the shortcut being split across lines.
    /// See <see cref="ShortcutText.NoBreak"/>.
    /// </summary>
    public string InText => ShortcutText.NoBreak(Display);

    // How the chord is written in config.json, which round-trips through
    // Parse. Uses no spaces, so a shortcut can't come out looking like a phrase.
    public string ToSpec()
    {
        if (!IsSet)
        {
            return "";
        }

        // A bare key is written as its key word alone, with no modifier prefix, for example
        // "RControl".
        if (Mods == HotkeyMods.None)
        {
            return KeySpec(VirtualKey);
        }

        var parts = new List<string>();
        if ((Mods & HotkeyMods.Ctrl) != 0)
        {
            parts.Add("Ctrl");
        }

        if ((Mods & HotkeyMods.Shift) != 0)
        {
            parts.Add("Shift");
        }

        if ((Mods & HotkeyMods.Alt) != 0)
        {
            parts.Add("Alt");
        }

        if ((Mods & HotkeyMods.Win) != 0)
        {
            parts.Add("Win");
        }

        if (VirtualKey != 0)
        {
            parts.Add(KeySpec(VirtualKey));
        }

        // Modifiers are always written in the order Ctrl, Shift, Alt, Win, so Ctrl+Win becomes
        // "Ctrl+Win" however it was recorded.
        return string.Join("+", parts);
    }

    /// <summary>
    /// Whether a low-level hook event touches this chord: the key is folded with
    /// <see cref="Normalize"/> and then checked with <see cref="Involves"/>.
    /// </summary>
    public bool Matches(uint vkCode, uint flags) =>
        Involves(Normalize(vkCode, flags));

    /// <summary>
    /// Whether a key is part of this chord — its trigger key, or either side's key of
    /// one of its modifiers.
    /// </summary>
    public bool Involves(ushort key)
    {
        // An unset chord, or key 0 coming from an invalid hook event, never counts as part of a
        // chord.
        if (!IsSet || key == 0)
        {
            return false;
        }

        // The trigger is compared with SameKey, while the modifiers accept either side, and also
        // the generic key code.
        if (VirtualKey != 0 && SameKey(VirtualKey, key))
        {
            return true;
        }

        if ((Mods & HotkeyMods.Ctrl) != 0 && IsCtrlKey(key))
        {
            return true;
        }

        if ((Mods & HotkeyMods.Shift) != 0 && IsShiftKey(key))
        {
            return true;
        }

        if ((Mods & HotkeyMods.Alt) != 0 && IsAltKey(key))
        {
            return true;
        }

        if ((Mods & HotkeyMods.Win) != 0 && IsWinKey(key))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Whether every part of the chord is held (<paramref name="down"/>).
    ///
    /// Push-to-talk uses this after a modifier move — the trigger is already down and
    /// only the modifier changed, so a keydown event won't fire on its own.
    /// </summary>
    public bool IsComplete(IReadOnlyCollection<ushort> down)
    {
        if (!IsSet)
        {
            return false;
        }

        // Either side's key satisfies a modifier flag, so Ctrl+Win is met by Left Ctrl or Right
        // Ctrl.
        if ((Mods & HotkeyMods.Ctrl) != 0 && !down.Any(IsCtrlKey))
        {
            return false;
        }

        if ((Mods & HotkeyMods.Shift) != 0 && !down.Any(IsShiftKey))
        {
            return false;
        }

        if ((Mods & HotkeyMods.Alt) != 0 && !down.Any(IsAltKey))
        {
            return false;
        }

        if ((Mods & HotkeyMods.Win) != 0 && !down.Any(IsWinKey))
        {
            return false;
        }

        ushort trigger = VirtualKey;
        // A modifiers-only chord has no trigger, so it is complete once every modifier flag is
        // met.
        return trigger == 0 || down.Any(k => SameKey(k, trigger));
    }

    /// <summary>
    /// Fold one raw keyboard event to a canonical virtual key — the generic
    /// <c>VK_CONTROL</c>, <c>VK_MENU</c> and <c>VK_SHIFT</c> become their left or
    /// right variant.
    /// </summary>
    public static ushort Normalize(uint vkCode, uint flags)
    {
        return FromHook(vkCode, flags).VirtualKey;
    }

    /// <summary>
    /// The chord form of <see cref="Normalize"/>: a generic modifier becomes the right-hand
    /// key when <c>LLKHF_EXTENDED</c> is set and the left-hand one otherwise; other keys
    /// from 1 to 255 pass through, and anything else is unset.
    /// </summary>
    public static HotkeyChord FromHook(uint vkCode, uint flags)
    {
        // LLKHF_EXTENDED marks the right-hand Ctrl and Alt; the same test is applied to Shift
        // here, unlike RawKeys, which uses the make code for Shift.
        bool extended = (flags & LlkhfExtended) != 0;

        if (vkCode == VkControl)
        {
            return new HotkeyChord(extended ? VkRcontrol : VkLcontrol);
        }

        if (vkCode == VkShift)
        {
            return new HotkeyChord(extended ? VkRshift : VkLshift);
        }

        if (vkCode == VkMenu)
        {
            return new HotkeyChord(extended ? VkRmenu : VkLmenu);
        }

        // Real keys pass through unchanged; out-of-range or pseudo-keys become the invalid marker.
        if (vkCode is > 0 and <= 255)
        {
            return new HotkeyChord((ushort)vkCode);
        }

        // Zero and values above 255 map to the unset chord, so callers see key 0 and Involves
        // ignores it.
        return default;
    }

    /// <summary>
    /// Builds a chord from whatever the hook is holding down, which is how a shortcut is
    /// recorded — press it and let go, and this is what it comes out as.
    ///
    /// The trigger is the key that isn't a modifier; Tab and Escape are skipped. A single
    /// modifier held on its own is kept as a bare key, and several modifiers with no
    /// trigger become a modifiers-only chord.
    /// </summary>
    public static HotkeyChord FromHeld(IEnumerable<ushort> keys)
    {
        var mods = HotkeyMods.None;
        ushort trigger = 0;
        ushort soleModifier = 0;
        int modifierCount = 0;

        foreach (var key in keys)
        {
            // Tab and Escape are skipped so that the keys used to cancel or move focus while
            // recording never end up in the shortcut.
            if (key is 0 or VkTab or VkEscape)
            {
                continue;
            }

            if (IsCtrlKey(key))
            {
                mods |= HotkeyMods.Ctrl;
                soleModifier = key;
                modifierCount++;
            }
            else if (IsShiftKey(key))
            {
                mods |= HotkeyMods.Shift;
                soleModifier = key;
                modifierCount++;
            }
            else if (IsAltKey(key))
            {
                mods |= HotkeyMods.Alt;
                soleModifier = key;
                modifierCount++;
            }
            else if (IsWinKey(key))
            {
                mods |= HotkeyMods.Win;
                soleModifier = key;
                modifierCount++;
            }
            else
            {
                // With several non-modifier keys held, the last one in the enumeration becomes the
                // trigger.
                trigger = key;
            }
        }

        if (trigger == 0 && mods == HotkeyMods.None)
        {
            return default;
        }

        // A single modifier with nothing pressed after it is stored bare, as its own key.
        if (trigger == 0 && modifierCount == 1)
        {
            return new HotkeyChord(soleModifier);
        }

        return new HotkeyChord(trigger, mods);
    }

    /// <summary>
    /// Parses a <c>config.json</c> spec, falling back to <see cref="DefaultPushToTalk"/>
    /// when the field is blank or doesn't resolve to a chord.
    /// </summary>
    public static HotkeyChord Parse(string? spec)
    {
        // An unparseable spec is treated like a blank one, so a typo silently becomes Ctrl+Win.
        var parsed = ParseOptional(spec);
        return parsed.IsSet ? parsed : DefaultPushToTalk;
    }

    /// <summary>
    /// Parses <c>config.json</c>, where an unset shortcut is a blank field, so a blank
    /// shortcut comes back unset instead of becoming <see cref="DefaultPushToTalk"/>.
    /// </summary>
    public static HotkeyChord ParseOptional(string? spec)
    {
        if (string.IsNullOrWhiteSpace(spec))
        {
            return default;
        }

        // The words none, unset and not set are taken to mean blank, whatever their case.
        var s = spec.Trim();
        if (s.Equals("none", StringComparison.OrdinalIgnoreCase)
            || s.Equals("unset", StringComparison.OrdinalIgnoreCase)
            || s.Equals("not set", StringComparison.OrdinalIgnoreCase))
        {
            return default;
        }

        // A spec with no '+' is one key; ParseKeyToken never sets modifiers, so it cannot produce
        // a modifiers-only chord.
        return s.Contains('+') ? ParseCombo(s) : ParseKeyToken(s);
    }

    private static HotkeyChord ParseCombo(string spec)
    {
        var mods = HotkeyMods.None;
        ushort vk = 0;

        // TrimEntries and RemoveEmptyEntries mean "Ctrl++F9" and " Ctrl + F9 " parse the same as
        // "Ctrl+F9".
        foreach (var raw in spec.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var token = raw.Trim();
            if (IsCtrlToken(token))
            {
                mods |= HotkeyMods.Ctrl;
            }
            else if (IsShiftToken(token))
            {
                mods |= HotkeyMods.Shift;
            }
            else if (IsAltToken(token))
            {
                mods |= HotkeyMods.Alt;
            }
            else if (IsWinToken(token))
            {
                mods |= HotkeyMods.Win;
            }
            else
            {
                // A token that is not a modifier word can still name a modifier key, such as
                // "RControl" or "VK_A0"; it is folded into the modifier flags instead of becoming
                // the trigger.
                var parsed = ParseKeyToken(token);
                if (parsed.Mods != HotkeyMods.None)
                {
                    mods |= parsed.Mods;
                }
                else if (parsed.VirtualKey != 0 && IsCtrlKey(parsed.VirtualKey))
                {
                    mods |= HotkeyMods.Ctrl;
                }
                else if (parsed.VirtualKey != 0 && IsShiftKey(parsed.VirtualKey))
                {
                    mods |= HotkeyMods.Shift;
                }
                else if (parsed.VirtualKey != 0 && IsAltKey(parsed.VirtualKey))
                {
                    mods |= HotkeyMods.Alt;
                }
                else if (parsed.VirtualKey != 0 && IsWinKey(parsed.VirtualKey))
                {
                    mods |= HotkeyMods.Win;
                }
                else if (parsed.VirtualKey != 0)
                {
                    // The one non-modifier key is the trigger.
                    vk = parsed.VirtualKey;
                }
            }
        }

        if (vk == 0 && mods == HotkeyMods.None)
        {
            return default;
        }

        // A combo that reduces to Ctrl alone, such as "Ctrl+LControl", comes back as Right Ctrl on
        // its own rather than as a Ctrl-only chord.
        if (vk == 0 && mods == HotkeyMods.Ctrl)
        {
            return RightControl;
        }

        return new HotkeyChord(vk, mods);
    }

    private static HotkeyChord ParseKeyToken(string s)
    {
        if (s.Equals("RControl", StringComparison.OrdinalIgnoreCase)
            || s.Equals("RightControl", StringComparison.OrdinalIgnoreCase)
            || s.Equals("Right Ctrl", StringComparison.OrdinalIgnoreCase)
            || s.Equals("VK_RCONTROL", StringComparison.OrdinalIgnoreCase)
            || s.Equals("VK_A3", StringComparison.OrdinalIgnoreCase))
        {
            return RightControl;
        }

        if (s.Equals("LControl", StringComparison.OrdinalIgnoreCase)
            || s.Equals("LeftControl", StringComparison.OrdinalIgnoreCase)
            || s.Equals("Left Ctrl", StringComparison.OrdinalIgnoreCase)
            || s.Equals("VK_LCONTROL", StringComparison.OrdinalIgnoreCase)
            || s.Equals("VK_A2", StringComparison.OrdinalIgnoreCase))
        {
            return new HotkeyChord(VkLcontrol);
        }

        if (s.Equals("RShift", StringComparison.OrdinalIgnoreCase) || s.Equals("Right Shift", StringComparison.OrdinalIgnoreCase))
        {
            return new HotkeyChord(VkRshift);
        }

        if (s.Equals("LShift", StringComparison.OrdinalIgnoreCase) || s.Equals("Left Shift", StringComparison.OrdinalIgnoreCase))
        {
            return new HotkeyChord(VkLshift);
        }

        if (s.Equals("RMenu", StringComparison.OrdinalIgnoreCase) || s.Equals("Right Alt", StringComparison.OrdinalIgnoreCase))
        {
            return new HotkeyChord(VkRmenu);
        }

        if (s.Equals("LMenu", StringComparison.OrdinalIgnoreCase) || s.Equals("Left Alt", StringComparison.OrdinalIgnoreCase))
        {
            return new HotkeyChord(VkLmenu);
        }

        if (s.Equals("F9", StringComparison.OrdinalIgnoreCase) || s.Equals("VK_F9", StringComparison.OrdinalIgnoreCase))
        {
            return new HotkeyChord(VkF9);
        }

        if (s.Equals("Pause", StringComparison.OrdinalIgnoreCase))
        {
            return new HotkeyChord(VkPause);
        }

        if (s.Equals("Enter", StringComparison.OrdinalIgnoreCase) || s.Equals("Return", StringComparison.OrdinalIgnoreCase))
        {
            return new HotkeyChord(VkReturn);
        }

        if (s.Equals("Space", StringComparison.OrdinalIgnoreCase))
        {
            return new HotkeyChord(VkSpace);
        }

        // Any "VK_" plus a hex code is read back, so the hex fallback in KeySpec round-trips;
        // "VK_7C" gives 0x7C, which is F13. A value above 0xFFFF fails TryParse and falls through.
        if (s.Length >= 4
            && s.StartsWith("VK_", StringComparison.OrdinalIgnoreCase)
            && ushort.TryParse(s.AsSpan(3), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hex))
        {
            return new HotkeyChord(hex);
        }

        if (s.Length >= 2
            && (s[0] == 'F' || s[0] == 'f')
            && int.TryParse(s.AsSpan(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            && n >= 1
            && n <= 24)
        {
            // F1 is 0x70, so "F13" gives 0x70 + 12 = 0x7C and "F24" gives 0x87.
            return new HotkeyChord((ushort)(VkF1 + n - 1));
        }

        // Unrecognised text yields an unset chord, which Parse then turns into the default.
        return default;
    }

    private static bool IsCtrlToken(string s) =>
        s.Equals("Ctrl", StringComparison.OrdinalIgnoreCase)
        || s.Equals("Control", StringComparison.OrdinalIgnoreCase);

    private static bool IsShiftToken(string s) =>
        s.Equals("Shift", StringComparison.OrdinalIgnoreCase);

    private static bool IsAltToken(string s) =>
        s.Equals("Alt", StringComparison.OrdinalIgnoreCase)
        || s.Equals("Menu", StringComparison.OrdinalIgnoreCase);

    private static bool IsWinToken(string s) =>
        s.Equals("Win", StringComparison.OrdinalIgnoreCase)
        || s.Equals("Windows", StringComparison.OrdinalIgnoreCase)
        || s.Equals("Meta", StringComparison.OrdinalIgnoreCase)
        || s.Equals("LWin", StringComparison.OrdinalIgnoreCase)
        || s.Equals("RWin", StringComparison.OrdinalIgnoreCase)
        || s.Equals("VK_LWIN", StringComparison.OrdinalIgnoreCase)
        || s.Equals("VK_RWIN", StringComparison.OrdinalIgnoreCase);

    public static bool IsCtrlKey(ushort key) => key is VkControl or VkLcontrol or VkRcontrol;

    public static bool IsShiftKey(ushort key) => key is VkShift or VkLshift or VkRshift;

    public static bool IsAltKey(ushort key) => key is VkMenu or VkLmenu or VkRmenu;

    public static bool IsWinKey(ushort key) => key is VkLwin or VkRwin;

    /// <summary>
    /// Whether two keys are the same trigger key. Push-to-talk matching and
    /// <see cref="ConflictsWith"/> share this predicate, so the rule is defined once.
    /// </summary>
    public static bool SameKey(ushort a, ushort b)
    {
        if (a == b)
        {
            return true;
        }

        // This clause is only reached when a and b differ, yet it requires b == a, so it never
        // holds; in effect Left Ctrl and Right Ctrl are different trigger keys here.
        return (IsCtrlKey(a) && a is VkLcontrol or VkRcontrol && b == a);
    }

    // The display name for a key. Modifiers and the named keys are fixed,
    // letters and digits are their own character, and F1–F24 is computed.
    private static string KeyName(ushort key) => key switch
    {
        VkEscape => "Escape",
        VkTab => "Tab",
        VkBack => "Backspace",
        VkDelete => "Delete",
        VkReturn => "Enter",
        VkSpace => "Space",
        VkRcontrol => "Right Ctrl",
        VkLcontrol => "Left Ctrl",
        VkRshift => "Right Shift",
        VkLshift => "Left Shift",
        VkRmenu => "Right Alt",
        VkLmenu => "Left Alt",
        VkLwin or VkRwin => "Win",
        VkPause => "Pause",
        VkCapital => "Caps Lock",
        VkF9 => "F9",
        >= VkF1 and <= VkF24 => $"F{key - VkF1 + 1}",
        (>= 0x30 and <= 0x39) or (>= 0x41 and <= 0x5A) => ((char)key).ToString(),
        _ => "VK 0x" + key.ToString("X2"),
    };

    // config.json's spelling of a key — the same words ParseKeyToken reads
    // back — with a hex fallback for a key that has no word of its own.
    private static string KeySpec(ushort key) => key switch
    {
        0 => "",
        VkRcontrol => "RControl",
        VkLcontrol => "LControl",
        VkRshift => "RShift",
        VkLshift => "LShift",
        VkRmenu => "RMenu",
        VkLmenu => "LMenu",
        VkF9 => "F9",
        VkPause => "Pause",
        VkReturn => "Enter",
        _ => "VK_" + key.ToString("X2", CultureInfo.InvariantCulture),
    };
}
