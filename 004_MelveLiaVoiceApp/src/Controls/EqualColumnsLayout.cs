using System;
using global::Microsoft.UI.Xaml;
using global::Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace MelveLia.Voice.App.Controls;

// Columns of equal width. The available width, less the spacing between
// columns, is split evenly between the children, and each is measured and
// arranged at its share; the height is the tallest child's. Unlike Grid's star
// columns, no child's own width decides the others'.
public sealed class EqualColumnsLayout : NonVirtualizingLayout
{
    public double Spacing { get; set; }

    protected override Size MeasureOverride(NonVirtualizingLayoutContext context, Size availableSize)
    {
        var children = context.Children;
        var count = children.Count;
        if (count == 0) return new Size(0, 0);

        var gap = Spacing * (count - 1);
        // When the width is infinite there is no share to split, so each child is measured
        // unconstrained.
        var each = double.IsInfinity(availableSize.Width)
            ? double.PositiveInfinity
            : Math.Max(0, (availableSize.Width - gap) / count);

        var tallest = 0d;
        var widest = 0d;
        for (var i = 0; i < count; i++)
        {
            children[i].Measure(new Size(each, availableSize.Height));
            widest = Math.Max(widest, children[i].DesiredSize.Width);
            tallest = Math.Max(tallest, children[i].DesiredSize.Height);
        }
        // When the width is unbounded, the row is sized as if every column were as wide as the
        // widest child. For example, 3 children at most 40 wide with Spacing 8 give 3 × 40 + 16 =
        // 136.
        return new Size(double.IsInfinity(availableSize.Width) ? widest * count + gap : availableSize.Width, tallest);
    }

    protected override Size ArrangeOverride(NonVirtualizingLayoutContext context, Size finalSize)
    {
        var children = context.Children;
        var count = children.Count;
        if (count == 0) return finalSize;

        var each = Math.Max(0, (finalSize.Width - Spacing * (count - 1)) / count);
        for (var i = 0; i < count; i++)
            children[i].Arrange(new Rect(i * (each + Spacing), 0, each, finalSize.Height));
        return finalSize;
    }
}
