/*
 * Checks the shortcut rules against fixed bindings. A clash is named by the other action's display
 * name, and a refused chord is explained by the first form rule it breaks.
 */
using MelveLia.Voice.Core.Hook;

namespace MelveLia.Voice.Tests;

public class ShortcutRulesTests
{
    /// <summary>
    /// Three default bindings and an unset Toggle; Correct and Polish are not bound here.
    /// </summary>
    private static Dictionary<ShortcutTarget, HotkeyChord> Bound() => new()
    {
        [ShortcutTarget.Ptt] = ShortcutRules.Default(ShortcutTarget.Ptt),
        [ShortcutTarget.Toggle] = default,
        [ShortcutTarget.Capture] = ShortcutRules.Default(ShortcutTarget.Capture),
        [ShortcutTarget.ConfirmRun] = ShortcutRules.Default(ShortcutTarget.ConfirmRun),
    };

    [Theory]
    [InlineData(ShortcutTarget.Toggle, "Ctrl+Alt+Win", "add to MelveLia")]
    [InlineData(ShortcutTarget.Correct, "Win+Ctrl", "hold to talk")]   // the same chord however it is spelled
    [InlineData(ShortcutTarget.Capture, "Ctrl+Alt+Win", null)]         // its own binding is no clash
    [InlineData(ShortcutTarget.Polish, "Ctrl+F9", null)]
    public void AChordClashesWithAnotherActionsBinding(ShortcutTarget target, string spec, string? clash)
    {
        // Ctrl+F9 for Polish clashes with none of these bindings.
        var chord = HotkeyChord.Parse(spec);
        Assert.Equal(clash, ShortcutRules.ClashName(target, chord, Bound()));
        // The clash message's wording includes the clashing action's name.
        if (clash is not null) Assert.Contains(clash, ShortcutRules.ClashMessage(chord, clash));
    }

    [Theory]
    [InlineData("Ctrl+F9", null)]
    [InlineData("VK_41", "would type")]        // a bare letter
    [InlineData("Shift+VK_41", "capital")]
    [InlineData("VK_5B", "Start")]       // the Win key alone
    [InlineData("Ctrl+VK_1B", "cancelling")] // Escape stays Escape
    public void FormRulesAreWordedInOrder(string spec, string? reason)
    {
        var refusal = ShortcutRules.RejectReason(HotkeyChord.ParseOptional(spec));
        if (reason is null) Assert.Null(refusal);
        else Assert.Contains(reason, refusal);
    }
}
