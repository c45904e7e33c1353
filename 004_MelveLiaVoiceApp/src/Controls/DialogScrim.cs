using System.Linq;
using global::Microsoft.UI.Xaml;
using global::Microsoft.UI.Xaml.Controls;
using global::Microsoft.UI.Xaml.Input;
using global::Microsoft.UI.Xaml.Media;
using global::MelveLia.Voice.Core;

namespace MelveLia.Voice.App.Controls;

// Click-away for a scrim. WinUI 3 dialogs won't dismiss themselves: the scrim
// takes the pointer so nothing falls through. Attach Cancels to an element
// stretched over the scrim and tapping it asks the dialog to close, through
// ContentDialog.Hide(), which resolves the show task and fires closing/closed
// — i.e. what the Cancel button does, so callers need no new code.
//
// Kept off the dialog's root deliberately: the root IS the scrim, and a tap on
// the content bubbles up to it too.
public static class DialogScrim {
    public static readonly DependencyProperty CancelsProperty =
        DependencyProperty.RegisterAttached("Cancels", typeof(bool), typeof(DialogScrim),
            new PropertyMetadata(false, OnCancelsChanged));

    public static bool GetCancels(UIElement element) => (bool)element.GetValue(CancelsProperty);
    public static void SetCancels(UIElement element, bool value) => element.SetValue(CancelsProperty, value);

    static void OnCancelsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement element) return;
        // Removing first keeps a handler from being attached twice when Cancels is set true again,
        // and setting it false leaves no handler behind.
        element.Tapped -= OnTapped;
        if ((bool)e.NewValue) element.Tapped += OnTapped;
    }

    static void OnTapped(object sender, TappedRoutedEventArgs e)
    {
        if (sender is not UIElement element || OpenDialog(element) is not { } dialog) return;
        VoiceLog.Write("dialog scrim cancel");
        // Marked handled so the tap stops here and does not bubble further up the tree.
        e.Handled = true;
        // Hide() closes the dialog the same way its Cancel button does, so the show task resolves
        // and the closing and closed events fire.
        dialog.Hide();
    }

    // The enclosing ContentDialog. Walking the element's own tree is the normal
    // route; when the scrim isn't in the dialog's tree, fall back to the first
    // dialog among the open popups.
    static ContentDialog? OpenDialog(UIElement scrim)
    {
        // The walk stops at the first ContentDialog, so a nested dialog wins over the one around
        // it.
        for (DependencyObject cur = scrim; cur is not null; cur = VisualTreeHelper.GetParent(cur))
        {
            if (cur is ContentDialog dialog) return dialog;
        }
        // An element that has no XamlRoot is not in any tree yet, so there are no popups to
        // search.
        if (scrim.XamlRoot is not { } root) return null;
        return VisualTreeHelper.GetOpenPopupsForXamlRoot(root)
            .Select(p => p.Child)
            .OfType<ContentDialog>()
            .FirstOrDefault();
    }
}
