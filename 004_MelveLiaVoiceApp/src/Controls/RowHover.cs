using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace MelveLia.Voice.App.Controls;

/// Fills a whole settings row with the hover surface when the pointer is anywhere inside it.
/// Hover is an answer to a pointer; touch is not hover. The fill goes on the row's Border,
/// Panel or Control background, whichever the row is.
public static class RowHover
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(RowHover),
            new PropertyMetadata(false, OnEnabledChanged));

    public static bool GetEnabled(DependencyObject o) => (bool)o.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject o, bool value) => o.SetValue(EnabledProperty, value);

    private static readonly ConditionalWeakTable<FrameworkElement, object> Hooked = [];

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Hooked makes enabling idempotent, so setting true twice does not add the pointer
        // handlers twice.
        if (e.NewValue is not true || d is not FrameworkElement row || Hooked.TryGetValue(row, out _)) return;
        Hooked.Add(row, new object());
        // The fill ends the moment the pointer leaves the row.
        row.PointerEntered += (_, e) => { if (e.Pointer.PointerDeviceType != Microsoft.UI.Input.PointerDeviceType.Touch) Fill(row, true); };
        row.PointerExited += (_, _) => Fill(row, false);
        // A canceled pointer ends it too.
        row.PointerCanceled += (_, _) => Fill(row, false);
        // So does a lost capture: the pointer may have left without an exit being reported.
        row.PointerCaptureLost += (_, _) => Fill(row, false);
    }

    // Ends the fill for callers that see the pointer leave before the row does: the row is the
    // template root of a content control, or else the nearest enabled row above the element.
    public static void PointerLeft(DependencyObject inside)
    {
        // The template root is tried first because it sits below the content control rather than
        // above it, where the walk up would not find it.
        if (inside is ContentControl { ContentTemplateRoot: FrameworkElement { } f } && GetEnabled(f))
        {
            Fill(f, false);
            return;
        }
        for (var cur = inside; cur is not null; cur = VisualTreeHelper.GetParent(cur))
            if (cur is FrameworkElement fe && GetEnabled(fe)) { Fill(fe, false); return; }
    }

    private static void Fill(FrameworkElement row, bool hovered)
    {
        // Clearing sets the background to null rather than to the row's earlier brush, so a row
        // with its own background loses it.
        Brush? brush = hovered ? (Brush)Application.Current.Resources["HoverBrush"] : null;
        if (row is Border border) border.Background = brush;
        else if (row is Panel panel) panel.Background = brush;
        else if (row is Control control) control.Background = brush;
    }
}
