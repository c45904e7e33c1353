using MelveLia.Voice.Core.Config;

namespace MelveLia.Voice.Core;

/// <summary>
/// The decisions behind the settings choosers, kept free of UI types so they can be
/// unit-tested.
/// </summary>
public static class Choosing
{
    /// <summary>
    /// The resource key for the ink of a chooser's value: dark while it is pointed at or
    /// open, muted at rest.
    /// </summary>
    public static string ChooserValueInkKey(bool pointerOver, bool open)
        => pointerOver || open ? "FirInkBrush" : "TextSecondaryBrush";

    /// <summary>
    /// The history retention choices in days: the standard ones, with a custom value put
    /// first when it is not among them. <c>IsBuiltIn</c> is false when one was added.
    /// </summary>
    public static (IReadOnlyList<int> Choices, bool IsBuiltIn) HistoryRetention(int days)
    {
        // The list is copied so that inserting a custom value leaves the shared choices untouched.
        var choices = VoiceConfig.HistoryRetentionChoices.ToList();
        // A custom value goes first, so for example 45, when it is not standard, leads the list
        // ahead of the standard choices.
        if (!choices.Contains(days)) { choices.Insert(0, days); }
        return (choices, choices.Count <= 3);
    }

    /// <summary>
    /// Whether the options must be rebuilt: only when nothing is shown yet or the wanted
    /// list differs from what is shown, so an unchanged list keeps its highlight and rows.
    /// </summary>
    public static bool RebuildOptions<T>(IReadOnlyList<T>? had, IReadOnlyList<T> want)
        => had == null || !had.SequenceEqual(want);

    /// <summary>
    /// True when the combo lost its selection while the kept choice is still one of its
    /// rows and nothing is checked.
    /// </summary>
    public static bool ChoiceWasDropped(int selectedIndex, int kept, int count, bool anyChecked)
        => kept >= 0 && kept < count && selectedIndex < 0 && !anyChecked;

    /// <summary>
    /// Where focus should be brought back to, if anywhere: the kept row, when focus came
    /// from outside and not by pointer onto a row other than the kept one.
    /// </summary>
    public static int? FocusRedirect(int target, int kept, int count, bool fromInside, bool byPointer)
        => !fromInside && !byPointer && target >= 0 && kept >= 0 && kept < count && target != kept
            ? kept : (int?)null;

    /// <summary>
    /// Whether focus, sitting on a row other than the kept choice, should follow to it.
    /// </summary>
    public static bool FocusFollowsChoice(int focused, int kept, int count)
        => focused >= 0 && kept >= 0 && kept < count && focused != kept;
}
