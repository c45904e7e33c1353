/*
 * Places the visible children with WrapLayout.Place. It takes each child's desired size, the
 * available width and both spacings, and returns a box for each item plus the total size. Measure
 * and arrange both skip collapsed children, so the boxes line up with the visible children in
 * order.
 */
using System.Collections.Generic;
using System.Linq;
using MelveLia.Voice.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace MelveLia.Voice.App.Controls;

public sealed partial class WrapPanel : Panel
{
    public double HorizontalSpacing { get; set; } = 8.0;
    public double VerticalSpacing { get; set; } = 8.0;

    protected override Size MeasureOverride(Size availableSize)
    {
        foreach (var child in Children)
        {
            // Width is capped at the panel's width, and height is left unbounded so each child
            // reports its natural height.
            child.Measure(new Size(availableSize.Width, double.PositiveInfinity));
        }

        var (sizes, w, h) = WrapLayout.Place(Items(), availableSize.Width, HorizontalSpacing, VerticalSpacing);
        return new Size(w, h);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var (placed, _, _) = WrapLayout.Place(Items(), finalSize.Width, HorizontalSpacing, VerticalSpacing);

        // idx advances only on visible children, so it matches the order Items() used to build
        // placed.
        var idx = 0;
        foreach (var child in Children)
        {
            if (child.Visibility == Visibility.Collapsed) continue;
            var p = placed[idx++];
            child.Arrange(new Rect(p.X, p.Y, p.Width, p.Height));
        }

        return finalSize;
    }

    private List<WrapLayout.Item> Items() =>
        Children.Where(c => c.Visibility != Visibility.Collapsed)
            .Select(c => new WrapLayout.Item(c.DesiredSize.Width, c.DesiredSize.Height))
            .ToList();
}
