using System;
using global::Microsoft.UI.Xaml;
using global::Microsoft.UI.Xaml.Controls;
using Windows.Foundation;
using global::MelveLia.Voice.Core;

namespace MelveLia.Voice.App.Controls;

// The notice panel's message row: wrapped text and its own Close as one group.
// While the text's line count beside Close keeps the row, the two sit side by
// side, centred vertically. Once it stacks, the text takes nearly the panel's
// width and Close drops below its end, overlapping the text's last line by
// StackedOverlap.
public sealed class NoticeLayout : Panel
{
    public double StackedEndInset { get; set; } = 4;
    public double StackedOverlap { get; set; } = 8;

    public bool IsStacked { get; private set; }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Fewer than two children gives an empty size. Text is always child 0 and Close is always
        // child 1.
        if (Children.Count < 2) return new Size(0, 0);
        var text = Children[0];
        var button = Children[1];

        var infinite = new Size(double.PositiveInfinity, double.PositiveInfinity);
        button.Measure(infinite);
        var buttonSize = button.DesiredSize;

        if (double.IsInfinity(availableSize.Width))
        {
            // Width to spare; report the unwrapped row.
            text.Measure(infinite);
            IsStacked = false;
            return new Size(text.DesiredSize.Width + buttonSize.Width,
                Math.Max(text.DesiredSize.Height, buttonSize.Height));
        }

        // One unconstrained measure gives the height of a single line; the
        // measure beside Close, against it, gives the line count.
        var margin = text is FrameworkElement element ? element.Margin.Top + element.Margin.Bottom : 0;
        text.Measure(infinite);
        var oneLine = text.DesiredSize.Height - margin;
        // The row gives the text whatever width Close leaves, never less than 0.
        var rowWidth = Math.Max(0, availableSize.Width - buttonSize.Width);
        text.Measure(new Size(rowWidth, double.PositiveInfinity));
        IsStacked = NoticeStack.Stacks(NoticeStack.Lines(text.DesiredSize.Height - margin, oneLine));
        if (!IsStacked)
        {
            return new Size(text.DesiredSize.Width + buttonSize.Width,
                Math.Max(text.DesiredSize.Height, buttonSize.Height));
        }

        // Measured again at the stacked width so that its desired height matches the rectangle
        // Arrange will use.
        text.Measure(new Size(Math.Max(0, availableSize.Width - StackedEndInset), double.PositiveInfinity));
        // The button overlaps the text by StackedOverlap. For example, text 40 high with a 32-high
        // button gives 40 − 8 + 32 = 64.
        return new Size(availableSize.Width, text.DesiredSize.Height - StackedOverlap + buttonSize.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (Children.Count < 2) return finalSize;
        var text = Children[0];
        var button = Children[1];
        var buttonSize = button.DesiredSize;

        // IsStacked is read as Measure last left it, so Arrange relies on Measure having run
        // first.
        if (IsStacked)
        {
            // Text along the top; Close below at the right edge, overlapping
            // the text's last line.
            var textHeight = text.DesiredSize.Height;
            text.Arrange(new Rect(0, 0, Math.Max(0, finalSize.Width - StackedEndInset), textHeight));
            button.Arrange(new Rect(Math.Max(0, finalSize.Width - buttonSize.Width), textHeight - StackedOverlap,
                buttonSize.Width, buttonSize.Height));
            return finalSize;
        }

        var textWidth = Math.Max(0, finalSize.Width - buttonSize.Width);
        var height = text.DesiredSize.Height;
        // Both children are centred on the row's height, so a single line of text lines up with
        // the middle of a taller Close.
        text.Arrange(new Rect(new Point(0, (finalSize.Height - height) / 2), new Size(textWidth, height)));
        double top = (finalSize.Height - buttonSize.Height) / 2;
        button.Arrange(new Rect(new Point(textWidth, top), buttonSize));
        return finalSize;
    }
}
