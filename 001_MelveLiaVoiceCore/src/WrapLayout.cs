namespace MelveLia.Voice.Core;

/// <summary>
/// Lays items out left to right, starting a new row when the next one would run past the width.
/// </summary>
public static class WrapLayout
{
    /// <returns>Where each item goes, and the width and height the whole layout takes.</returns>
    public static (IReadOnlyList<Placed> Items, double Width, double Height) Place(
        IReadOnlyList<Item> items,
        double width,
        double horizontalSpacing,
        double verticalSpacing)
    {
        // A null items list throws here.
        var placed = new List<Placed>(items.Count);
        double x = 0;
        double y = 0;
        double rowHeight = 0;
        double usedWidth = 0;

        foreach (var item in items)
        {
            // The first item in a row is always placed, even when it is wider than the row. That
            // keeps the loop from producing empty rows.
            if (x > 0 && x + item.Width > width)
            {
                y += rowHeight + verticalSpacing;
                x = 0;
                rowHeight = 0;
            }

            // An item wider than the row is clipped to it, unless the row has no limit.
            double shownWidth = double.IsInfinity(width) ? item.Width : Math.Min(item.Width, Math.Max(0, width));
            placed.Add(new Placed(x, y, shownWidth, item.Height));
            // The spacing after the last item is not counted in the width that is used.
            usedWidth = Math.Max(usedWidth, x + shownWidth);
            // The cursor moves on by the item's full width, not the clipped one. An oversized item
            // therefore forces the next item onto a new row.
            x += item.Width + horizontalSpacing;
            rowHeight = Math.Max(rowHeight, item.Height);
        }

        // With no items, the size is 0 by 0.
        return (placed, usedWidth, y + rowHeight);
    }

    public readonly record struct Item(double Width, double Height);

    public readonly record struct Placed(double X, double Y, double Width, double Height);
}
