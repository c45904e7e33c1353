using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System.Runtime.CompilerServices;

namespace MelveLia.Voice.App.Controls;

/// Shows a settings row's hover-only stats while a pointer other than touch is over the row
/// or keyboard focus is inside it. Hidden stats keep their place, so the row's layout never
/// moves; they are shown and hidden at once.
///
/// Each row is tracked once, on its host, and the pointer's hover ends on an exit, a cancel
/// or a lost capture.
public static class RowReveal
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(RowReveal),
            new PropertyMetadata(false, OnEnabledChanged));
    public static bool GetEnabled(DependencyObject o) => (bool)o.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject o, bool value) => o.SetValue(EnabledProperty, value);

    /// Always shown, whatever the pointer and focus.
    public static readonly DependencyProperty PinnedProperty =
        DependencyProperty.RegisterAttached("Pinned", typeof(bool), typeof(RowReveal),
            new PropertyMetadata(false, OnPinnedChanged));
    public static bool GetPinned(DependencyObject o) => (bool)o.GetValue(PinnedProperty);
    public static void SetPinned(DependencyObject o, bool value) => o.SetValue(PinnedProperty, value);

    private sealed class Row
    {
        public FrameworkElement? Panel;
        public bool Pointer;
        public bool Focus;
    }

    private static readonly ConditionalWeakTable<UIElement, Row> Rows = [];

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is not true || d is not FrameworkElement panel) return;
        // The state is applied at once, so hidden stats start at zero opacity before the panel is
        // loaded.
        Show(panel, GetPinned(panel));
        // The row above the panel is known once the panel is in the tree.
        panel.Loaded += (_, _) => Hook(panel);
    }

    private static void OnPinnedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement panel || !GetEnabled(panel)) return;
        // Unpinning keeps the stats shown while the pointer or keyboard focus is still on the row.
        bool pinned = e.NewValue is true
            || Rows.TryGetValue(Host(panel), out Row? r) && (r.Pointer || r.Focus);
        Show(panel, pinned);
    }

    private static void Hook(FrameworkElement panel)
    {
        var host = Host(panel);
        // A panel loaded again, or a new panel under the same host, reuses the host's record, so
        // its handlers are never added twice.
        if (Rows.TryGetValue(host, out Row? existing))
        {
            // The host is hooked already: take the panel as it is now.
            existing.Panel = panel;
            Apply(existing);
            return;
        }

        var row = new Row { Panel = panel };
        Rows.Add(host, row);
        host.PointerEntered += (_, e) =>
        {
            if (e.Pointer.PointerDeviceType == Microsoft.UI.Input.PointerDeviceType.Touch) return;
            row.Pointer = true;
            Apply(row);
        };
        host.PointerExited += (_, _) => { Leave(row); };
        host.PointerCanceled += (_, _) => { Leave(row); };
        host.PointerCaptureLost += (_, _) => { Leave(row); };
        host.GotFocus += (_, e) =>
        {
            // Only keyboard focus reveals the stats; a click sets pointer focus, which would
            // otherwise leave them showing after the pointer leaves.
            row.Focus = e.OriginalSource is Control c && c.FocusState == FocusState.Keyboard;
            Apply(row);
        };
        // Posted so focus has settled on its new element; a move between controls inside the row
        // then keeps the stats shown.
        host.LostFocus += (_, _) => UiQueue.Post(host.DispatcherQueue, () =>
        {
            row.Focus = KeyboardFocusWithin(host);
            Apply(row);
        });
    }

    // Ends the pointer's hover for the nearest hooked row above an element, for callers that
    // see the pointer leave before the row does.
    public static void PointerLeft(DependencyObject inside)
    {
        for (var cur = inside; cur is not null; cur = VisualTreeHelper.GetParent(cur))
        {
            if (cur is UIElement ui && Rows.TryGetValue(ui, out Row? row)) { Leave(row); return; }
        }
    }

    private static void Leave(Row row)
    {
        row.Pointer = false;
        Apply(row);
    }

    // The row is the nearest item container above the panel, or else the panel's parent.
    private static UIElement Host(FrameworkElement panel)
    {
        var parent = VisualTreeHelper.GetParent(panel);
        for (var cur = parent; cur is not null; cur = VisualTreeHelper.GetParent(cur))
            if (cur is Microsoft.UI.Xaml.Controls.Primitives.SelectorItem item) return item;
        // Falls back to the panel itself when it has no parent, so the record and handlers are
        // still keyed on some element.
        return panel.Parent as UIElement ?? panel;
    }

    // Keyboard focus counts only when the focused control itself lies inside the host.
    private static bool KeyboardFocusWithin(UIElement host)
    {
        if (host.XamlRoot is null || FocusManager.GetFocusedElement(host.XamlRoot) is not Control c ||
            c.FocusState != FocusState.Keyboard)
            return false;
        for (DependencyObject? cur = c; cur is not null; cur = VisualTreeHelper.GetParent(cur))
            if (ReferenceEquals(cur, host)) return true;
        return false;
    }

    private static void Apply(Row row)
    {
        if (row.Panel is { } panel)
            Show(panel, row.Pointer || row.Focus || GetPinned(panel));
    }

    private static void Show(FrameworkElement panel, bool shown)
    {
        panel.Opacity = shown ? 1 : 0;
        // Hidden stats keep their layout slot but take no pointer input, so they cannot be clicked
        // while invisible.
        panel.IsHitTestVisible = shown;
    }
}
