namespace MelveLia.Voice.Core;

/// <summary>
/// When a notice's text and its Close button stop sharing one row: a message that wraps to more
/// than two lines beside Close reads better across the notice's full width, with Close below.
/// </summary>
public static class NoticeStack
{
    /// <summary>Most lines the text may wrap to and still keep Close beside it.</summary>
    public const int MostBeside = 2;

    /// <summary>Lines in a text block this tall, given one line's height (one line at least).</summary>
    public static int Lines(double height, double oneLine)
        => oneLine <= 0 ? 1 : Math.Max(1, (int)Math.Round(height / oneLine));

    public static bool Stacks(int lines) => lines > MostBeside;
}
