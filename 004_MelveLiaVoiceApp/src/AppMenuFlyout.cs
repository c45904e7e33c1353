using MelveLia.Voice.App.Controls;
using MelveLia.Voice.Core;
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.History;
using MelveLia.Voice.Core.Session;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace MelveLia.Voice.App;

/// <summary>
/// The flyout the tray shell hosts in place of <see cref="MenuFlyout"/>. WinUI's own menu chrome
/// discards every appearance change made outside a <c>ControlTemplate</c>, so the menu is built
/// here from plain surfaces.
/// </summary>
internal static class AppMenuFlyout
{
    /// <summary>Space kept between the tray icon and either edge of the menu.</summary>
    internal const double Gap = 6;

    /// <summary>Floor and ceiling for the menu.</summary>
    internal const double MinMenuWidth = 216;

    internal const double MaxMenuWidth = 320;

    /// <summary>Height of one row, whatever it holds.</summary>
    internal const double RowHeight = 36;

    /// <summary>Radius of the menu surface and its groups.</summary>
    internal const double CardRadius = 16;

    /// <summary>
    /// Inset between the menu surface and the outermost groups; the clip built in
    /// <see cref="ClipToCard"/> reaches out by it.
    /// </summary>
    internal const double CardInset = 4;

    /// <summary>The glyph before the label column.</summary>
    internal const double IconSize = 16;

    /// <summary>Space between those two columns.</summary>
    internal const double IconToLabel = 12;

    private const double MenuOffset = 4;

    /// <summary>The main menu for <paramref name="surface"/>: one card per group of entries.</summary>
    internal static Flyout Build(AppMenuSurface surface, FlyoutPlacementMode placement)
    {
        // There is no vertical margin, so the main menu sits flush against its Gap from the tray
        // icon. Groups and the chooser use a 4-pixel margin instead.
        var menu = Stack(offset: 0);
        var flyout = Carrier(menu, placement);
        // The tray menu may extend past the hosting window's bounds, which are far smaller than
        // the menu when it is anchored to the tray.
        flyout.ShouldConstrainToRootBounds = false;

        Button? first = null;
        foreach (var group in AppMenu.Build(surface, CurrentState(surface)))
        {
            var rows = new StackPanel();
            foreach (var entry in group)
            {
                var row = Row(entry, surface, flyout);
                rows.Children.Add(row);
                // The first enabled row wins. Disabled rows leave first null so a later enabled
                // row can still take it, and after that ??= keeps the earlier value.
                first ??= entry.IsEnabled ? row : null;
            }
            menu.Children.Add(Card(rows));
        }

        flyout.Opened += (_, _) => FocusFirst(first);
        FadeInAndOut(flyout, menu);
        return flyout;
    }

    /// <summary>
    /// A single-card menu of <paramref name="commands"/>. The chosen command runs once the
    /// flyout has closed.
    /// </summary>
    internal static Flyout Commands(IReadOnlyList<Command> commands) =>
        Groups([commands], FlyoutPlacementMode.BottomEdgeAlignedLeft);

    /// <summary>One entry of a <see cref="Commands"/>-style menu.</summary>
    internal sealed record Command(
        string Label,
        string Icon,
        bool IsEnabled,
        Action Run,
        bool IsDanger = false
    );

    internal static Flyout Groups(
        IReadOnlyList<IReadOnlyList<Command>> groups,
        FlyoutPlacementMode placement
    )
    {
        var menu = Stack(offset: MenuOffset);
        var flyout = Carrier(menu, placement);
        Action? chosen = null;
        flyout.Closed += (_, _) =>
        {
            // The pending action is read and cleared before it runs. A later close with no choice,
            // such as a light dismiss, then runs nothing, and a reopened menu cannot replay the
            // previous command.
            var action = chosen;
            chosen = null;
            action?.Invoke();
        };

        Button? first = null;
        foreach (var group in groups)
        {
            var rows = new StackPanel();
            foreach (var command in group)
            {
                var row = CommandRow(
                    command.Label,
                    command.Icon,
                    command.IsEnabled,
                    command.IsDanger,
                    false,
                    () =>
                    {
                        // The command is only recorded here; it runs from Closed once the fade has
                        // finished. An action that opens a window or another flyout therefore
                        // never competes with this one while it is still on screen.
                        chosen = command.Run;
                        flyout.Hide();
                    }
                );
                rows.Children.Add(row);
                // This follows the same rule as Build: focus goes to the first enabled command,
                // and stays on nobody when every command is disabled.
                first ??= command.IsEnabled ? row : null;
            }
            menu.Children.Add(Card(rows));
        }

        flyout.Opened += (_, _) => FocusFirst(first);
        FadeInAndOut(flyout, menu);
        return flyout;
    }

    /// <summary>
    /// Surface for a picker that owns its content rather than building menu rows — the mic
    /// picker's full device list, say. Reads as the menu's kin: the same ink and surface as a
    /// row, even though the content isn't one.
    /// </summary>
    internal static Flyout Picker(UIElement content, Thickness padding)
    {
        var card = Surface(padding);
        card.Child = content;
        // fade: false leaves the presenter's own open and close animations on, because
        // FadeInAndOut is never attached to this flyout.
        return Carrier(card, FlyoutPlacementMode.BottomEdgeAlignedLeft, fade: false);
    }

    private static MenuStack Stack(double offset) =>
        new()
        {
            Spacing = 6,
            MinWidth = MinMenuWidth,
            MaxWidth = MaxMenuWidth,
            Margin = new Thickness(0, offset, 0, offset),
            HorizontalAlignment = HorizontalAlignment.Left,
            XYFocusKeyboardNavigation = XYFocusKeyboardNavigationMode.Enabled,
            TabFocusNavigation = KeyboardNavigationMode.Cycle,
        };

    private static Flyout Carrier(
        UIElement content,
        FlyoutPlacementMode placement,
        bool fade = true
    ) =>
        new()
        {
            Content = content,
            Placement = placement,
            FlyoutPresenterStyle = (Style)Application.Current.Resources["MenuPresenterStyle"],
            // Only where we run the fade ourselves do we also turn the presenter's off.
            AreOpenCloseAnimationsEnabled = !fade,
        };

    /// <summary>
    /// Settings-style single-choice picker: the value list on the same flat surface as the tray
    /// menu — the current entry focused first, Up/Down walking, Enter or a click committing and
    /// closing. The list sits in a scrolling card.
    /// </summary>
    internal static Flyout Chooser(
        IReadOnlyList<string> labels,
        int current,
        Action<int> choose
    )
    {
        var panel = Stack(offset: MenuOffset);
        var flyout = Carrier(panel, FlyoutPlacementMode.BottomEdgeAlignedRight);
        var column = new StackPanel();
        Button? focus = null;
        for (var i = 0; i < labels.Count; i++)
        {
            var index = i;
            var content = new Grid();
            content.ColumnDefinitions.Add(
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
            );
            content.ColumnDefinitions.Add(
                new ColumnDefinition { Width = GridLength.Auto }
            );
            content.Children.Add(
                new TextBlock
                {
                    Text = labels[i],
                    Foreground = Ink("FirInkBrush"),
                    TextWrapping = TextWrapping.NoWrap,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center,
                }
            );
            if (i == current)
            {
                var check = new DkIcon
                {
                    Icon = "Check",
                    Size = IconSize,
                    Foreground = Ink("TextSecondaryBrush"),
                    Margin = new Thickness(24, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumn(check, 1);
                content.Children.Add(check);
            }
            var row = new MenuRow
            {
                Style = (Style)Application.Current.Resources["MenuRowStyle"],
                Content = content,
                MinHeight = RowHeight,
            };
            AutomationProperties.SetName(row, labels[i]);
            if (i == current)
            {
                // Screen readers announce which entry is current, since the check glyph alone is
                // purely visual.
                AutomationProperties.SetItemStatus(row, "Selected");
            }
            // One path for click and Enter.
            row.Click += (_, _) =>
            {
                flyout.Hide();
                // Choosing the entry that is already selected only closes the picker and does not
                // call choose.
                if (index != current)
                {
                    choose(index);
                }
            };
            column.Children.Add(row);
            // The focus moves to the current entry. Until that entry is reached, the first row
            // holds it, so a current index outside the list falls back to the first row.
            if (i == current || focus is null)
            {
                focus = row;
            }
        }
        var cards = panel.Children;
        var scroll = new ScrollViewer
        {
            Content = column,
        };
        cards.Add(Card(scroll));
        flyout.Opened += (_, _) => FocusFirst(focus, intoView: true);
        FadeInAndOut(flyout, panel);
        return flyout;
    }

    /// <summary>Row height (+ this flyout's card vertical insets) for Stretch sizing.</summary>
    internal static double ChooserCardHeight(int count) => count * RowHeight + 2 * CardInset + 2 * GroupEdge().Top;

    /// <summary>Gap between an anchor's flat edge and a chooser's card.</summary>
    internal static double ChooserMargin => CardInset;

    /// <summary>Clamp the scroll viewer in <see cref="Chooser"/>-shaped content.</summary>
    internal static void CapChooser(Flyout? chooser, double cardHeight)
    {
        // The check follows the exact shape Chooser builds: panel, then the first child Border,
        // then the ScrollViewer. Any other flyout, or null, is left alone.
        if (
            chooser?.Content is not Panel content
            || content.Children.FirstOrDefault() is not Border card
            || card.Child is not ScrollViewer scroll
        )
        {
            return;
        }
        // This subtracts the same padding and edges that ChooserCardHeight adds back, so a
        // cardHeight of 190 caps the list at 180, exactly five rows. The floor keeps at least one
        // row visible when the space is very small.
        scroll.MaxHeight = Math.Max(RowHeight, cardHeight - 2 * CardInset - 2 * GroupEdge().Top);
    }

    private static Border Card(FrameworkElement rows)
    {
        ClipToCard(rows);
        var card = Surface(new Thickness(0, CardInset, 0, CardInset));
        card.Child = rows;
        return card;
    }

    /// <summary>
    /// The surface every menu card is built on: raised card ink, one group edge, rounded
    /// corners, and a theme shadow lifted by a Z translation.
    /// </summary>
    private static Border Surface(Thickness padding) =>
        new()
        {
            Background = Ink("CardRaisedBrush"),
            BorderBrush = Ink("MenuGroupEdgeBrush"),
            BorderThickness = GroupEdge(),
            CornerRadius = new CornerRadius(CardRadius),
            Padding = padding,
            Shadow = new ThemeShadow(),
            Translation = new Vector3(0f, 0f, 32f),
        };

    /// <summary>Length of the open and close fades.</summary>
    internal static readonly TimeSpan Fade = TimeSpan.FromMilliseconds(150);

    /// <summary>
    /// Clip the card to the rounded surface rect. Without this the rows stamp squared corners
    /// flush against the card's <c>Border</c>.
    /// </summary>
    private static void ClipToCard(FrameworkElement rows)
    {
        // The geometry depends on the rows' actual size, so it is rebuilt on every size change and
        // replaces the previous clip.
        rows.SizeChanged += (_, _) =>
        {
            var visual = ElementCompositionPreview.GetElementVisual(rows);
            var compositor = visual.Compositor;
            var geom = compositor.CreateRoundedRectangleGeometry();
            // The clip starts CardInset above the rows and is 2 * CardInset taller than them, so
            // its rounded corners fall on the card's corners rather than on the rows' own edges,
            // which sit inside the vertical padding.
            geom.Offset = new Vector2(0, -(float)CardInset);
            geom.Size = new Vector2(
                (float)rows.ActualWidth,
                (float)(rows.ActualHeight + 2 * CardInset)
            );
            // The radius is reduced by the group edge so the clip follows the inner curve of the
            // border. With CardRadius 16 and a 1-pixel edge this gives 15.
            geom.CornerRadius = new Vector2((float)(CardRadius - GroupEdge().Top));
            visual.Clip = compositor.CreateGeometricClip(geom);
        };
    }

    private static void FadeInAndOut(
        FlyoutBase flyout,
        UIElement content
    )
    {
        var letClose = false;
        var fadingOut = false;
        flyout.Opening += (_, _) =>
        {
            // The same flyout can be opened again after closing, so both flags are reset here. A
            // stale letClose would skip the next fade-out; a stale fadingOut would cancel the
            // close forever.
            letClose = false;
            fadingOut = false;
            content.Opacity = 0;
            // The presenter's open animation is turned off in Carrier whenever this fade runs, so
            // this storyboard is the only open transition. Opacity is zeroed first so the first
            // frame never flashes fully opaque.
            Animate(content, 1, done: null); // the carrier's own fade is off; this one IS it
        };
        flyout.Closing += (_, e) =>
        {
            if (letClose)
            {
                return;
            }
            // Every close is cancelled once so the fade-out can play. The completion callback then
            // sets letClose and calls Hide again, and that second Closing passes straight through.
            e.Cancel = true;
            // Already fading out: one fade, one hide.
            if (fadingOut)
            {
                return;
            }
            fadingOut = true;
            Animate(
                content,
                0,
                () =>
                {
                    letClose = true;
                    flyout.Hide();
                }
            );
        };
    }

    /// <summary>
    /// Animates <paramref name="target"/>'s opacity to <paramref name="to"/> over
    /// <see cref="Fade"/>, then runs <paramref name="done"/>.
    /// </summary>
    private static void Animate(UIElement target, double to, Action? done)
    {
        var anim = new DoubleAnimation { To = to, Duration = new(Fade) };
        Storyboard.SetTarget(anim, target);
        Storyboard.SetTargetProperty(anim, "Opacity");
        var board = new Storyboard();
        board.Children.Add(anim);
        if (done is not null)
        {
            board.Completed += (_, _) => done();
        }
        board.Begin();
    }

    private static Brush Ink(string key) => (Brush)Application.Current.Resources[key];

    private static Thickness GroupEdge() =>
        (Thickness)Application.Current.Resources["MenuGroupEdgeThickness"];

    private static string LogPrefix(AppMenuSurface surface) =>
        surface == AppMenuSurface.Overlay ? "overlay menu " : "tray menu ";

    private static AppMenuState CurrentState(AppMenuSurface surface)
    {
        try
        {
            var session = App.Current.Session;
            var config = VoiceConfig.Load();
            return new AppMenuState(
                OverlayShown: config.ShowOverlay,
                HotkeysPaused: session?.HotkeysPaused ?? false,
                SessionIdle: session is not null && !session.IsWorking,
                UpdateReady: App.Current.Updates?.UpdateReady ?? false,
                HasLastTranscript: HistoryStore.Latest() is not null,
                ModelsLoaded: session?.HasModelsLoaded ?? false,
                LeanMemory: config.LeanMemory
            );
        }
        catch (Exception ex)
        {
            // Fail safe: a read failure hides the guarded actions rather than offering one that
            // does nothing.
            VoiceLog.Write(LogPrefix(surface) + "refresh", ex);
            // The default state has every flag false, so the guarded entries appear unavailable
            // instead of offering actions backed by a state that could not be read.
            return default;
        }
    }

    /// <summary>One menu line for an <see cref="AppMenuEntry"/>.</summary>
    private static Button Row(AppMenuEntry entry, AppMenuSurface surface, Flyout flyout)
    {
        var row = CommandRow(
            entry.Label,
            entry.Icon,
            entry.IsEnabled,
            entry.IsDanger,
            entry.IsChecked,
            () =>
            {
                flyout.Hide();
                // For a toggle, the value passed is the new state, the opposite of what the row
                // showed. For an entry that is not a toggle, it is always false.
                Invoke(entry.Id, surface, isChecked: entry.IsToggle && !entry.IsChecked);
            }
        );
        if (entry.IsToggle)
        {
            // A toggle reports its state through ItemStatus as well as the visible check column.
            AutomationProperties.SetItemStatus(row, entry.IsChecked ? "On" : "Off");
        }
        return row;
    }

    /// <summary>
    /// A plain flyout row — icon, label, single action. <paramref name="isChecked"/> adds the
    /// trailing check column.
    /// </summary>
    private static Button CommandRow(
        string text,
        string icon,
        bool isEnabled,
        bool isDanger,
        bool isChecked,
        Action click
    )
    {
        // Wireframe rows: Fir ink labels, one Pine leading mark, and the check as the
        // row's own trailing column.
        var textResource = isEnabled ? (isDanger ? "DangerBrush" : "FirInkBrush")
            : "MenuRowDisabledBrush";
        var glyphResource = isEnabled ? (isDanger ? "DangerBrush" : "PineBrush")
            : "MenuRowDisabledBrush";
        var grid = new Grid { ColumnSpacing = IconToLabel };
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.Children.Add(
            new DkIcon
            {
                Icon = icon,
                Size = IconSize,
                Foreground = Ink(glyphResource),
                VerticalAlignment = VerticalAlignment.Center,
            }
        );
        var label = new TextBlock
        {
            Text = text,
            Foreground = Ink(textResource),
            TextWrapping = TextWrapping.NoWrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);
        if (isChecked)
        {
            var check = new DkIcon
            {
                Icon = "Check",
                Size = IconSize,
                Foreground = Ink(isEnabled ? "TextSecondaryBrush" : "MenuRowDisabledBrush"),
                Margin = new Thickness(24, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(check, 2);
            grid.Children.Add(check);
        }
        var row = new MenuRow
        {
            Style = (Style)Application.Current.Resources["MenuRowStyle"],
            Content = grid,
            IsEnabled = isEnabled,
            MinHeight = RowHeight,
        };
        AutomationProperties.SetName(row, text);
        row.Click += (_, _) => click();
        return row;
    }

    /// <summary>
    /// Open-time focus: the given row gets keyboard focus as soon as it's live, now or once it
    /// has loaded.
    /// </summary>
    private static void FocusFirst(Button? row, bool intoView = false)
    {
        if (row is null)
        {
            return;
        }
        void Focus(object? sender, RoutedEventArgs e)
        {
            // The handler detaches itself so later reloads of the same row never steal focus
            // again.
            row.Loaded -= Focus;
            row.Focus(FocusState.Keyboard);
            if (intoView)
            {
                row.StartBringIntoView();
            }
        }
        // If the row is already in the visual tree and accepts focus, it is focused now. Otherwise
        // the attempt is repeated once on Loaded.
        if (row.XamlRoot is not null && row.Focus(FocusState.Keyboard))
        {
            if (intoView)
            {
                row.StartBringIntoView();
            }
            return;
        }
        row.Loaded += Focus;
    }

    /// <summary>
    /// Nothing here is derived. Which item shows where lives in <see cref="AppMenu"/>; this
    /// only performs it.
    /// </summary>
    /// <param name="surface">Where the menu was opened; it prefixes the log line.</param>
    private static void Invoke(AppMenuItemId id, AppMenuSurface surface, bool isChecked)
    {
        var log = LogPrefix(surface);
        switch (id)
        {
            case AppMenuItemId.Open:
                VoiceLog.Write(log + "open");
                App.Current.ShowDashboard();
                break;
            case AppMenuItemId.Settings:
                VoiceLog.Write(log + "settings");
                App.Current.ShowDashboard("settings");
                break;
            case AppMenuItemId.TranscribeFile:
                VoiceLog.Write(log + "transcribe a file");
                App.Current.ShowDashboard("transcribe");
                App.Current.Dashboard?.ChooseTranscribeFiles();
                break;
            case AppMenuItemId.CopyLast:
                CopyLast(log);
                break;
            case AppMenuItemId.Overlay:
                // Opened from the overlay itself, this entry always hides the overlay whatever its
                // checked state. From the tray, it applies the toggled value.
                var show = surface != AppMenuSurface.Overlay && isChecked;
                VoiceLog.Write(
                    log + (surface != AppMenuSurface.Overlay ? "overlay=" + show : "hide")
                );
                App.Current.ApplyShowOverlay(show);
                break;
            case AppMenuItemId.PauseHotkeys:
                VoiceLog.Write(log + "pause hotkeys=" + isChecked);
                App.Current.Session?.SetHotkeysPaused(isChecked);
                break;
            case AppMenuItemId.FreeMemory:
                VoiceLog.Write(log + "free memory");
                App.Current.Session?.FreeMemory();
                break;
            case AppMenuItemId.LeanMemory:
                VoiceLog.Write(log + "lean memory=" + isChecked);
                VoiceConfig.Update(config => config.SetLeanMemory(isChecked));
                break;
            case AppMenuItemId.RestartToUpdate:
                VoiceLog.Write(log + "restart to update");
                // The app quits only when applying the update actually started. Otherwise the
                // click is logged and the app keeps running.
                if (App.Current.Updates?.TryStartApply() == true)
                {
                    App.Current.Quit(applyStagedUpdate: true);
                }
                break;
            case AppMenuItemId.Exit:
                VoiceLog.Write(log + "exit");
                App.Current.Quit(applyStagedUpdate: true);
                break;
        }
    }

    private static void CopyLast(string log)
    {
        try
        {
            // With no history there is nothing to copy, so the clipboard is left untouched and
            // nothing is logged.
            if (HistoryStore.Latest() is not { } entry)
            {
                return;
            }
            var text = HistoryStore.DisplayText(entry);
            var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
            package.SetText(text);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
            VoiceLog.Write(log + "copy last chars=" + text.Length);
        }
        catch (Exception ex)
        {
            // A failure to read history or to reach the clipboard is logged and swallowed. The
            // menu has already closed, so there is nowhere to show it.
            VoiceLog.Write(log + "copy last", ex);
        }
    }

    /// <summary>Panel whose own <see cref="AutomationPeer"/> answers the menu control type.</summary>
    private sealed class MenuStack : StackPanel
    {
        protected override AutomationPeer OnCreateAutomationPeer() => new MenuStackPeer(this);
    }

    /// <summary>
    /// This peer reports the menu control type, so assistive tools treat the stack of cards as one
    /// menu rather than an anonymous panel.
    /// </summary>
    private sealed class MenuStackPeer(MenuStack owner)
        : FrameworkElementAutomationPeer(owner)
    {
        protected override AutomationControlType GetAutomationControlTypeCore() =>
            AutomationControlType.Menu;

        protected override string GetClassNameCore() => "Menu";

        protected override bool IsControlElementCore() => true;
    }

    /// <summary>
    /// Button whose peer answers <c>MenuItem</c> instead of the default <c>Button</c>.
    /// </summary>
    private sealed class MenuRow : Button
    {
        protected override AutomationPeer OnCreateAutomationPeer() => new MenuRowPeer(this);

        private sealed class MenuRowPeer(MenuRow owner) : ButtonAutomationPeer(owner)
        {
            protected override AutomationControlType GetAutomationControlTypeCore() =>
                AutomationControlType.MenuItem;

            protected override string GetClassNameCore() => "MenuItem";
        }
    }
}
