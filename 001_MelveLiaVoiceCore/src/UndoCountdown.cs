namespace MelveLia.Voice.Core;

/// <summary>
/// The Undo window's countdown state.
///
/// Closing goes through one method, so "the window is gone but the countdown ran on" is not a
/// state a caller can reach by forgetting to reset part of it.
/// </summary>
public sealed class UndoCountdown
{
    /// <summary>
    /// How long an unclicked Undo window lives.
    /// </summary>
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(10);

    private bool _open;
    private bool _hovered;
    private bool _focused;

    /// <summary>True while the window is open, the mouse is off it and keyboard focus is not on it.</summary>
    public bool Running => _open && !_hovered && !_focused;

    public void Open() => _open = true;

    public void Close()
    {
        // Resetting hover and focus as well means the next Open starts the countdown running.
        _open = false;
        _hovered = false;
        _focused = false;
    }

    // Both return whether this call made the countdown start running again.

    public bool Hover(bool over) => Set(ref _hovered, over);

    public bool Focus(bool inside) => Set(ref _focused, inside);

    /// <summary>
    /// This returns true only on a change from stopped to running. Setting a flag to the value it
    /// already has returns false.
    /// </summary>
    private bool Set(ref bool flag, bool value)
    {
        var was = Running;
        flag = value;
        return !was && Running;
    }
}
