/*
 * Builds confirmation dialogs whose forward button uses the danger style, and keeps keyboard focus
 * on Cancel when they open. Create wires the Opened handler, AskAsync shows the dialog and reduces
 * its result to a bool, and the private helpers search the dialog's visual tree for the Cancel
 * button by name.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace MelveLia.Voice.App;

/// <summary>
/// A Cancel/Go-ahead dialog with the forward button in the danger outline style,
/// focused on Cancel the instant it opens despite sitting second.
/// </summary>
internal static class DestructiveDialog
{
    public static ContentDialog Create(XamlRoot root, string question, string consequence,
        string verb = "Go ahead")
    {
        var dialog = new ContentDialog
        {
            Title = question,
            Content = consequence,
            PrimaryButtonText = verb,
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.None,
            PrimaryButtonStyle = (Microsoft.UI.Xaml.Style)Application.Current.Resources["DangerOutlineButtonStyle"],
            CloseButtonStyle = (Microsoft.UI.Xaml.Style)Application.Current.Resources["NeutralOutlineButtonStyle"],
            XamlRoot = root,
        };
        // The handler is static and captures nothing; it gets the dialog as its sender.
        dialog.Opened += static (d, _) => FocusCancel(d);
        return dialog;
    }

    /// <summary>Shows it and resolves true only when the destructive button was chosen.</summary>
    public static async Task<bool> AskAsync(XamlRoot root, string question,
        string consequence, string verb = "Go ahead")
        => await Create(root, question, consequence, verb).ShowAsync()
           == ContentDialogResult.Primary;

    private static void FocusCancel(ContentDialog dialog)
    {
        Focus(dialog);
        // Focus is set once now and again from a low-priority queued callback, so focus changes
        // that run after Opened still end on Cancel.
        UiQueue.Post(dialog.DispatcherQueue,
                     Microsoft.UI.Dispatching.DispatcherQueuePriority.Low,
                     () => Focus(dialog));
    }

    private static void Focus(ContentDialog dialog)
    {
        // If no button named CloseButton is found, focus is left as it is.
        if (Find(dialog, "CloseButton") is Button cancel)
        {
            cancel.Focus(FocusState.Programmatic);
        }
    }

    /// <summary>
    /// Breadth-first search that returns the matching element nearest the root, or null when none
    /// matches.
    /// </summary>
    private static DependencyObject Find(DependencyObject root, string name)
    {
        var queue = new Queue<DependencyObject>();
        queue.Enqueue(root);
        while (queue.Count > 0)
        {
            var item = queue.Dequeue();
            if (item is FrameworkElement element && element.Name == name)
            {
                return item;
            }
            int count = VisualTreeHelper.GetChildrenCount(item);
            for (int i = 0; i < count; i++)
            {
                queue.Enqueue(VisualTreeHelper.GetChild(item, i));
            }
        }
        return null!;
    }
}
