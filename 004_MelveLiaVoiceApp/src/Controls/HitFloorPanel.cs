/*
 * Lays each child over the panel's full arranged area and sizes the panel to its widest and
 * tallest child. A transparent rectangle, added first so it sits beneath later children, is
 * arranged past the panel's edges by margins from HitFloor.Halo. Clicks that land just outside the
 * children therefore still reach the panel. GrowWidth and GrowHeight choose which axes HitFloor is
 * asked about.
 */
using System;
using global::Microsoft.UI.Xaml;
using global::Microsoft.UI.Xaml.Controls;
using global::Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using global::MelveLia.Voice.Core;

namespace MelveLia.Voice.App.Controls;

public sealed class HitFloorPanel : Panel
{
    // Transparent, not null, so the halo takes the clicks around the children.
    readonly Rectangle _halo = new() { Fill = new global::Microsoft.UI.Xaml.Media.SolidColorBrush(global::Microsoft.UI.Colors.Transparent) };

    public HitFloorPanel() => Children.Add(_halo);

    public bool GrowWidth { get; set; }
    public bool GrowHeight { get; set; }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Measured at zero so the halo never adds to the panel's desired size; its size comes only
        // from arrange.
        _halo.Measure(new Size(0f, 0f));
        var width = 0d;
        var height = 0d;
        foreach (var child in Children)
        {
            if (child == _halo) continue;
            child.Measure(availableSize);
            width = Math.Max(width, child.DesiredSize.Width);
            height = Math.Max(height, child.DesiredSize.Height);
        }

        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        foreach (var child in Children)
        {
            if (child == _halo) continue;
            child.Arrange(new Rect(0, 0, finalSize.Width, finalSize.Height));
        }

        // Packs the flags, for example width only gives 1 and both give 3.
        var floorAxes = (HitFloor.Axes)((GrowWidth ? 1 : 0) | (GrowHeight ? 2 : 0));
        var (xRec, yRec) = HitFloor.Halo(finalSize.Width, finalSize.Height, floorAxes);
        // For example, a 40×20 panel with margins (2, 4) gives a halo at (-2, -4), sized 44×28.
        _halo.Arrange(new Rect(-xRec, -yRec, finalSize.Width + 2 * xRec, finalSize.Height + 2 * yRec));
        return finalSize;
    }
}
