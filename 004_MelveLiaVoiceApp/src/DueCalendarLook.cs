using System;
using System.Collections.Generic;
using System.Linq;
using MelveLia.Voice.App.Controls;
using MelveLia.Voice.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using Windows.UI.ViewManagement;

namespace MelveLia.Voice.App;

/// <summary>Calendar colors: today (date ring) and the picked day (fill) are painted on
/// the day items themselves.</summary>
internal static class DueCalendarLook
{
    public static void Apply(CalendarView calendar)
    {
        // Header parts exist only once the template is applied, so this runs on Loaded and even in
        // high contrast, where the colors below are skipped.
        calendar.Loaded += (_, _) => Header(calendar);
        // In high contrast the system colors stay; every brush below is left at its default.
        if (HighContrast()) return;
        var pine = ThemeBrushes.Get("DkPinePrimaryBrush");
        Brush onPine = ThemeBrushes.Get("DkPineOnPrimaryBrush");
        Brush ink = ThemeBrushes.Get("DkAppInkBrush");
        var clear = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        calendar.Background = clear;
        calendar.BorderThickness = new(0);
        calendar.CalendarItemBackground = clear;
        Brush faded = ThemeBrushes.Get("DkAppInk2Brush");
        calendar.CalendarItemForeground = ink;
        calendar.PressedForeground = faded;
        calendar.OutOfScopeForeground = faded;
        calendar.OutOfScopeHoverForeground = ink;
        calendar.OutOfScopePressedForeground = ThemeBrushes.Get("DkAppInk3Brush");
        // Weekday letters in the lighter ink.
        calendar.Loaded += (_, _) =>
        {
            Brush letters = ThemeBrushes.Get("DkAppInk3Brush");
            // The template names its weekday letters WeekDay1 to WeekDay7; any that are missing
            // are skipped without error.
            for (int i = 1; i <= 7; i++)
                if (Named(calendar, "WeekDay" + i) is TextBlock day) day.Foreground = letters;
        };
        calendar.SelectedForeground = onPine;
        calendar.SelectedHoverForeground = onPine;
        calendar.SelectedPressedForeground = onPine;
        calendar.SelectedBorderBrush = pine;
        calendar.SelectedHoverBorderBrush = pine;
        calendar.SelectedPressedBorderBrush = pine;
        calendar.TodayBackground = clear;
        calendar.TodayHoverBackground = clear;
        calendar.TodayPressedBackground = clear;
        calendar.TodayForeground = ink;
        calendar.TodayFontWeight = FontWeights.Normal;
        // The selected date wins: one shape, never stack the two rings.
        calendar.TodaySelectedInnerBorderBrush = pine;
        // The cast assumes the pine resource is a SolidColorBrush; any other brush type throws
        // here.
        var ring = Ring(((SolidColorBrush)pine).Color);
        // The fill and the ring go on the day item itself.
        void Paint(CalendarViewDayItem item)
        {
            var day = item.Date.Date;
            // Selection wins over today, so a selected today gets the fill and never both the fill
            // and the ring.
            if (calendar.SelectedDates.Any(d => d.Date == day)) item.Background = pine;
            else if (day == DateTime.Today) item.Background = ring;
            else item.ClearValue(Control.BackgroundProperty);
        }
        calendar.CalendarViewDayItemChanging += (_, e) => Paint(e.Item);
        // Selecting does not raise CalendarViewDayItemChanging, so the realized days
        // repaint here; the others repaint as they are realized.
        calendar.SelectedDatesChanged += (_, _) =>
        {
            foreach (var item in Days(calendar)) Paint(item);
        };
    }

    /// <summary>Days after today are blacked out; MaxDate ends at the current month.</summary>
    public static void UpToToday(CalendarView calendar)
    {
        var today = DateTime.Today;
        // MaxDate is the last day of this month, so the month view stays complete while the days
        // after today are blacked out one by one.
        calendar.MaxDate = new DateTimeOffset(new DateTime(today.Year, today.Month,
            DateTime.DaysInMonth(today.Year, today.Month)));
        calendar.CalendarViewDayItemChanging += (_, e) =>
            e.Item.IsBlackout = e.Item.Date.Date > DateTime.Today;
        if (HighContrast()) return;
        // Blacked-out days: lighter ink, no fill, no strikethrough.
        var clear = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        calendar.BlackoutForeground = ThemeBrushes.Get("DkAppInk3Brush");
        calendar.BlackoutBackground = clear;
        calendar.BlackoutStrikethroughBrush = clear;
    }

    /// <summary>Clear inside, the color in a thin band at the outer edge.</summary>
    private static RadialGradientBrush Ring(Windows.UI.Color color)
    {
        // The same color at zero alpha keeps the blend from fading toward black across the gap.
        var clear = Windows.UI.Color.FromArgb(0, color.R, color.G, color.B);
        var ring = new RadialGradientBrush { MappingMode = BrushMappingMode.RelativeToBoundingBox };
        ring.GradientStops.Add(new() { Color = clear, Offset = 0 });
        // The 0.90 to 0.92 step makes a sharp edge; the ring covers the outer 8 percent of the
        // radius.
        ring.GradientStops.Add(new() { Color = clear, Offset = 0.90 });
        ring.GradientStops.Add(new() { Color = color, Offset = 0.92 });
        ring.GradientStops.Add(new() { Color = color, Offset = 1.0 });
        return ring;
    }

    /// <summary>The header button spans the full width with the month name centered, the
    /// chevron buttons sit at either side and show our own icons.</summary>
    private static void Header(CalendarView calendar)
    {
        // All three parts are needed; if the template lacks any of them the header is left as it
        // is and only logged.
        if (Named(calendar, "HeaderButton") is not Button header
            || Named(calendar, "PreviousButton") is not Button previous
            || Named(calendar, "NextButton") is not Button next)
        {
            VoiceLog.Write("due calendar header parts not found");
            return;
        }
        // Spanning columns 0 to 2 lets the month name center over the full width, with the
        // chevrons layered at the edges.
        Grid.SetColumnSpan(header, 3);
        header.HorizontalContentAlignment = HorizontalAlignment.Center;
        header.Padding = new(0);
        foreach (var (button, glyph, side) in new[]
                 { (previous, "ChevronLeft", HorizontalAlignment.Left),
                   (next, "ChevronRight", HorizontalAlignment.Right) })
        {
            Grid.SetColumn(button, side == HorizontalAlignment.Left ? 0 : 2);
            button.HorizontalAlignment = side;
            button.Content = new DkIcon { Icon = glyph };
        }
        // The icon content has no text, so screen readers need these names.
        AutomationProperties.SetName(previous, "Previous month");
        AutomationProperties.SetName(next, "Next month");
    }

    private static DependencyObject? Named(DependencyObject root, string name)
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is FrameworkElement c && c.Name == name) return c;
            // Depth-first search; returns the first match in visual order.
            if (Named(child, name) is { } found) return found;
        }
        return null;
    }

    /// <summary>Every realized day cell in the view's visual tree.</summary>
    private static IEnumerable<CalendarViewDayItem> Days(DependencyObject root)
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is CalendarViewDayItem item) yield return item;
            else foreach (var nested in Days(child)) yield return nested;
        }
    }

    private static bool HighContrast()
    {
        // AccessibilitySettings can throw, and a failure is treated as normal contrast.
        try { return new AccessibilitySettings().HighContrast; }
        catch (Exception) { return false; }
    }
}
