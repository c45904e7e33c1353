using MelveLia.Voice.Core.Session;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace MelveLia.Voice.App.Controls;

// A 3x3 compass of equal cells, sized from CellSize and Spacing rather than from
// what the parent offers.
public sealed class CompassLayout : NonVirtualizingLayout
{
    public double CellSize { get; set; } = 40;

    public double Spacing { get; set; }

    /// <summary>
    /// Example: CellSize 40 and Spacing 4 give 3*40 + 2*4 = 128 on each side.
    /// </summary>
    double Side => 3 * CellSize + 2 * Spacing;

    protected override Size MeasureOverride(
        NonVirtualizingLayoutContext context, Size availableSize)
    {
        // Every child is measured at one cell, whatever the parent offers.
        foreach (var child in context.Children)
            child.Measure(new Size(CellSize, CellSize));
        return new Size(Side, Side);
    }

    protected override Size ArrangeOverride(
        NonVirtualizingLayoutContext context, Size finalSize)
    {
        // Only the first eight children are placed, each at the compass cell
        // CursorBadgePlacement gives its spot.
        var children = context.Children;
        // Eight spots surround the centre; any further children are measured but never arranged.
        for (var i = 0; i < children.Count && i < 8; i++)
        {
            var (column, row) = CursorBadgePlacement.Compass((CursorBadgeSpot)i);
            // The offset by one turns compass coordinates into grid cells, so Compass presumably
            // returns -1 to 1 with 0,0 the centre cell.
            children[i].Arrange(new Rect(
                (column + 1) * (CellSize + Spacing),
                (row + 1) * (CellSize + Spacing),
                CellSize, CellSize));
        }
        return new Size(Side, Side);
    }
}
