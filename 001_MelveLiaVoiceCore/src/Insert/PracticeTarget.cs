namespace MelveLia.Voice.Core.Insert;

/// <summary>
/// Practice textbox inside the Voice UI.
/// </summary>
public static class PracticeTarget
{
    private static nint _window;

    public static void Show(nint window) => Volatile.Write(ref _window, window);

    /// <summary>
    /// Clears only if the given window is still the registered one, so a late Hide for an older
    /// window cannot clear a newer Show.
    /// </summary>
    public static void Hide(nint window)
        => Interlocked.CompareExchange(ref _window, nint.Zero, window);

    public static nint Window => Volatile.Read(ref _window);

    /// <summary>
    /// While the practice textbox is shown, the pill press targets it instead of the
    /// pressed <see cref="FocusSnapshot"/>.
    /// </summary>
    public static FocusSnapshot ForPill(FocusSnapshot pressed, nint practice)
    {
        // The practice window becomes the snapshot's first handle with all other fields zero; a
        // zero practice handle keeps the pressed target.
        if (practice != 0)
            return new FocusSnapshot(practice, 0, 0, 0, 0, 0, 0);
        return pressed;
    }
}
