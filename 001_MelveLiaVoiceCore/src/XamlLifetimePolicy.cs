namespace MelveLia.Voice.Core;

/// <summary>
/// Decides how a settings surface is put away, and where it goes when it is.
///
/// Asked of a rule rather than of WPF's <c>Visibility</c>, so the decision has a test.
/// </summary>
public static class XamlLifetimePolicy
{
    /// <summary>
    /// Where a retreated window is moved to, and the size it is given there, rather than asking
    /// <c>Visibility</c> to hide it.
    /// </summary>
    public const int RetreatX = -32000;
    public const int RetreatY = -32000;
    public const int RetreatWidth = 1;
    public const int RetreatHeight = 1;

    /// <param name="anotherXamlVisible">
    /// True when another XAML surface is still visible.
    /// </param>
    public static bool CanHide(bool anotherXamlVisible) => anotherXamlVisible;

    /// <summary>True when the window sits where <see cref="RetreatX"/>/<see cref="RetreatY"/> leave it.</summary>
    public static bool IsRetreated(int x, int y) =>
        // Both are compared against a threshold rather than exactly, since -32000 is far past any
        // monitor's real working area.
        x <= -10000 && y <= -10000;
}
