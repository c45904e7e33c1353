namespace MelveLia.Voice.Core;

/// <summary>
/// Where keyboard focus goes once a row leaves a list, so it never falls back to the window: the
/// row that took the removed one's place, or the new last row when the last one went.
/// </summary>
public static class FocusAfterRemove
{
    /// <summary>The index to focus, given the removed row's index and the count left; null when
    /// the list is now empty and focus belongs to its empty state.</summary>
    public static int? Index(int removed, int count)
        => count <= 0 ? null : Math.Clamp(removed, 0, count - 1);
}
