using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using MelveLia.Voice.App.Controls;
using MelveLia.Voice.Core;
using MelveLia.Voice.Core.Capture;

namespace MelveLia.Voice.App;

/// <summary>
/// The small parts every picker flyout is built from: the chip (usual times a tap away), the time
/// entry rows Rules and Streaks share, and the one flyout frame around all of them.
/// </summary>
internal static class PickerParts
{
    /// <summary>
    /// What an Enter key in a picker's own text box should do. The reminder flyouts in the dashboard
    /// carry this tag on the box the value belongs to; Enter there commits the value instead of firing Done.
    /// </summary>
    internal const string OwnEnter = "own-enter";

    /// <summary>A chip button with the given label, styled from the caller's resources.</summary>
    internal static Button Chip(ResourceDictionary styles, string label)
    {
        var chip = new Button { Style = (Style)styles["CaptureChipStyle"] };
        chip.Content = new TextBlock { Text = label, Style = (Style)styles["CaptureChipTextStyle"] };
        AutomationProperties.SetName(chip, label);
        return chip;
    }

    /// <summary>The whole time rule in one row: the chips, the entry box, and what a wrong time looks
    /// like. <paramref name="beside"/> sits in its own column next to the box. <paramref name="changed"/>
    /// hears every edit with the parsed time and whether the text can be read; the caller does any
    /// validation the rule adds.</summary>
    internal static (FrameworkElement Row, TextBox Box) TimeEntry(ResourceDictionary styles,
        TimeSpan? start, string name, Action<TimeSpan?, bool> changed, FrameworkElement? beside = null)
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        var box = new TextBox
        {
            Text = start is { } t ? CaptureTime.Show(t, culture) : "",
            PlaceholderText = "Type a time, like " + CaptureTime.Show(new TimeSpan(9, 30, 0), culture),
            MinWidth = 200
        };
        AutomationProperties.SetName(box, name);
        // A border over the box's own chrome rings it in the danger color when the time cannot be read.
        var error = new Border
        {
            BorderBrush = ThemeBrushes.Get("DangerBrush"),
            BorderThickness = new Thickness(2),
            CornerRadius = box.CornerRadius,
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed
        };
        var stack = new Grid();
        stack.Children.Add(box);
        stack.Children.Add(error);
        // The box's corner radius can change once its template applies, so the ring copies it
        // again on Loaded.
        box.Loaded += (_, _) => error.CornerRadius = box.CornerRadius;
        var line = new TextBlock
        {
            Text = "Voice cannot read this time.",
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed
        };
        var requirement = new Core.FieldRequirement();
        // An empty box counts as readable: no time is a valid answer, and clearing the box should
        // not turn it red.
        bool Readable() => CaptureTime.Read(box.Text) is not null || box.Text.Trim().Length == 0;
        void Show(FieldLook look)
        {
            error.Visibility = look == FieldLook.Error ? Visibility.Visible : Visibility.Collapsed;
            // The line shows for any look other than None, so a quieter hint can appear without
            // the red ring.
            line.Visibility = look == FieldLook.None ? Visibility.Collapsed : Visibility.Visible;
            // Red only when the time is wrong; a quieter hint otherwise.
            line.Foreground = ThemeBrushes.Get(look == FieldLook.Error ? "DangerBrush" : "TextSecondaryBrush");
            // Screen readers hear the same message the line shows, and nothing once the field is
            // fine.
            AutomationProperties.SetHelpText(box, look == FieldLook.None ? "" : line.Text);
        }
        box.TextChanged += (_, _) =>
        {
            var parsed = CaptureTime.Read(box.Text);
            var readable = Readable();
            // The requirement decides the look from the readable flag and whether the user is
            // still typing or has left the box.
            Show(requirement.Typed(readable));
            // The caller hears every edit, including unreadable ones, with a null time when the
            // text cannot be parsed.
            changed(parsed, readable);
        };
        box.LostFocus += (_, _) => Show(requirement.Left(Readable()));
        // Common times, one tap away each.
        var chipRow = new WrapPanel { HorizontalSpacing = 6, VerticalSpacing = 6 };
        foreach (var (label, value) in CaptureTime.Chips)
        {
            var chip = Chip(styles, label);
            AutomationProperties.SetName(chip, label + ", " + CaptureTime.Show(value, culture));
            // A chip only sets the text; TextChanged then parses it and reports it like a typed
            // value.
            chip.Click += (_, _) => box.Text = CaptureTime.Show(value, culture);
            chipRow.Children.Add(chip);
        }
        // The box takes the rest of the width; what sits beside it gets its own column.
        var line1 = new Grid { ColumnSpacing = 8 };
        line1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        line1.Children.Add(stack);
        if (beside is not null)
        {
            line1.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The beside element takes the auto column so the box keeps all the remaining width.
            Grid.SetColumn(beside, 1);
            line1.Children.Add(beside);
        }
        var field = new StackPanel { Spacing = 4, Children = { line1, line } };
        // The chips on top, the entry and its message below.
        var row = new StackPanel { Spacing = 8 };
        row.Children.Add(chipRow);
        row.Children.Add(field);
        return (row, box);
    }

    /// <summary>The frame around every picker: a heading that says what is being picked, the body, and a
    /// Done button that takes Enter. It sits outside the body so a scrolling body cannot scroll it out
    /// of reach. <paramref name="clear"/> adds a lighter link that takes the value away, and no link at
    /// all when it is null.</summary>
    internal static Flyout Picker(ResourceDictionary styles, string heading, string? subtitle,
        Action done, Action? clear, out Button ok, params UIElement[] content)
    {
        var body = new StackPanel { Spacing = 12, MinWidth = 240, MaxWidth = 360 };
        var title = new TextBlock { Text = heading, Style = (Style)styles["CaptureFlyoutHeadingStyle"] };
        // The line under the heading trims in place rather than growing the flyout.
        if (subtitle is null)
        {
            body.Children.Add(title);
        }
        else
        {
            var sub = new TextBlock { Text = subtitle, Style = (Style)styles["CaptureFlyoutNoteStyle"],
                MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis };
            body.Children.Add(new StackPanel { Spacing = 2, Children = { title, sub } });
        }
        var fields = new StackPanel { Spacing = 12 };
        foreach (var item in content) fields.Children.Add(item);
        // Only the fields scroll; the heading and the Done row stay in view however tall the body
        // gets.
        body.Children.Add(new ScrollViewer { Content = fields });
        ok = new Button
        {
            Content = "Done",
            Style = (Style)Application.Current.Resources["HitAccentButtonStyle"],
            MinWidth = 96,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        ok.Click += (_, _) => done();
        var buttons = new Grid();
        buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (clear is not null)
        {
            var remove = new HyperlinkButton
            {
                Content = "Clear",
                Style = (Style)Application.Current.Resources["HitHyperlinkButtonStyle"],
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            AutomationProperties.SetName(remove, "Clear " + heading.ToLowerInvariant());
            remove.Click += (_, _) => clear();
            buttons.Children.Add(remove);
        }
        Grid.SetColumn(ok, 1);
        buttons.Children.Add(ok);
        body.Children.Add(buttons);
        // The out parameter cannot be captured in a lambda, so the handler closes over this local
        // copy.
        var okButton = ok;
        body.AddHandler(UIElement.KeyDownEvent,
            new Microsoft.UI.Xaml.Input.KeyEventHandler((_, e) =>
            {
                // Enter on a focused button is left to that button, so it is not also treated as
                // Done.
                if (e.Key != Windows.System.VirtualKey.Enter || Within<ButtonBase>(e.OriginalSource)) return;
                // A box tagged OwnEnter handles its own Enter.
                if (e.OriginalSource is TextBox { Tag: string tag } && tag == OwnEnter) return;
                // The event is handled even when Done is disabled, so Enter never reaches the
                // flyout's host.
                e.Handled = true;
                if (okButton.IsEnabled) done();
            }), handledEventsToo: true);
        return AppMenuFlyout.Picker(body, Resource("FlyoutContentPadding", new Thickness(16, 15, 16, 17)));
    }

    /// <summary>The frame without a subtitle.</summary>
    internal static Flyout Picker(ResourceDictionary styles, string heading,
        Action done, Action? clear, out Button ok, params UIElement[] content)
        => Picker(styles, heading, null, done, clear, out ok, content);

    /// <summary>A value from the app's resources, or the fallback when they do not carry one.</summary>
    internal static T Resource<T>(string key, T fallback) => Application.Current.Resources.TryGetValue(key, out var value) && value is T t ? t : fallback;

    /// <summary>True once the walk up from a click's origin passes an element of the given type, so the
    /// picker's own Enter key leaves that element alone.</summary>
    internal static bool Within<T>(object? source) where T : DependencyObject
    {
        // The walk includes the source itself, so a button that raised the key counts as within.
        for (var obj = source as DependencyObject; obj is not null; obj = VisualTreeHelper.GetParent(obj))
        {
            if (obj is T) return true;
        }
        return false;
    }
}
