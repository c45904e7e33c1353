namespace MelveLia.Voice.Core.Insert;

/// <summary>
/// Target identity captured when a dictation utterance begins: the window, focused element,
/// caret handle and caret rectangle.
/// </summary>
public readonly record struct FocusSnapshot(
    nint Window, nint Focus, nint Caret,
    int CaretLeft, int CaretTop, int CaretRight, int CaretBottom)
{
    /// <summary>
    /// Only the window handle decides emptiness; a zero focus or caret handle alone does not.
    /// </summary>
    public bool IsEmpty => Window == nint.Zero;
}

internal readonly record struct ScreenRect(int Left, int Top, int Right, int Bottom)
{
    /// <summary>
    /// Right and bottom edges are exclusive, so a rect from 0 to 10 contains x = 9 but not x = 10.
    /// </summary>
    public bool Contains(int x, int y) => x >= Left && x < Right && y >= Top && y < Bottom;
}
