namespace MelveLia.Voice.Core.Hook;

/// <summary>
/// Decodes Win32 <c>RAWKEYBOARD</c> fields into the same virtual-key codes used by
/// <see cref="HotkeyChord"/> and the low-level keyboard hook.
/// </summary>
internal static class RawKeys
{
    /// <summary>Key-up flag in <c>RAWKEYBOARD.Flags</c>.</summary>
    public const ushort RiKeyBreak = 0x0001;

    /// <summary><c>RI_KEY_E0</c> — extended (right-hand) modifier variant.</summary>
    public const ushort RiKeyE0 = 0x0002;

    // Right Shift's make code; matched from the raw code when VKey == VK_SHIFT.
    private const ushort MakeRightShift = 0x36;

    /// <summary>
    /// Folds a raw-input key to the same left or right virtual key the hook produces, so one chord
    /// matches either source; Ctrl and Alt are told apart by the E0 flag, Shift by its make code.
    /// </summary>
    public static ushort Normalize(ushort vkey, ushort makeCode, ushort flags)
    {
        var extended = (flags & RiKeyE0) != 0;

        // Folds the generic modifiers to their left or right virtual keys;
        // 0 and 0xFF are not real keys.
        return vkey switch
        {
            HotkeyChord.VkControl => extended ? HotkeyChord.VkRcontrol : HotkeyChord.VkLcontrol,
            HotkeyChord.VkMenu => extended ? HotkeyChord.VkRmenu : HotkeyChord.VkLmenu,
            HotkeyChord.VkShift => makeCode == MakeRightShift
                ? HotkeyChord.VkRshift
                : HotkeyChord.VkLshift,
            0 or 0xFF => 0,
            _ => vkey,
        };
    }

    /// <summary>
    /// True for a key-up event; a make event leaves the break bit clear.
    /// </summary>
    public static bool IsUp(ushort flags) => (flags & RiKeyBreak) != 0;
}
