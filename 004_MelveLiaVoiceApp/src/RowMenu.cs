using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using MelveLia.Voice.App.Controls;
using MenuCommand = MelveLia.Voice.App.AppMenuFlyout.Command;

namespace MelveLia.Voice.App;

/// <summary>
/// One place for the row action menus every list shows.
/// </summary>
internal static class RowMenu
{
    /// <summary>
    /// Opens the row's action menu from the host's More button, below it and aligned to its right edge.
    /// </summary>
    internal static void ShowFrom(FrameworkElement more, IReadOnlyList<IReadOnlyList<MenuCommand>> groups)
    {
        // Opening the menu takes the pointer off the row; the row's hover chrome is told so.
        RowReveal.PointerLeft(more);
        // Both hover helpers are reset before the menu opens, since the row gets no pointer-exit
        // while the flyout covers it.
        RowHover.PointerLeft(more);
        AppMenuFlyout.Groups(groups, FlyoutPlacementMode.BottomEdgeAlignedRight).ShowAt(more);
    }

    /// <summary>
    /// Right-click opens the same menu at the pointer, for rows that have a row to right-click on.
    /// A request without a position opens the menu under the row. Marks the event handled.
    /// </summary>
    internal static void ShowAt(UIElement row, ContextRequestedEventArgs e,
        IReadOnlyList<IReadOnlyList<MenuCommand>> groups)
    {
        // Opening the menu takes the pointer off the row; the row's hover chrome is told so.
        RowReveal.PointerLeft(row);
        RowHover.PointerLeft(row);
        var options = new FlyoutShowOptions { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft };
        // Keyboard and Menu key requests arrive without a position; a pointer request opens where it points.
        if (e.TryGetPosition(row, out var point))
        {
            options.Position = point;
            options.Placement = FlyoutPlacementMode.Auto;
        }
        AppMenuFlyout.Groups(groups, FlyoutPlacementMode.BottomEdgeAlignedLeft).ShowAt(row, options);
        // Marking it handled stops the request bubbling to a parent that would open a second menu.
        e.Handled = true;
    }

    /// <summary>The row a context request lands on: the visual tree under the click, up to the item
    /// the list draws it in. Null for a click anywhere that is not a row, so the host keeps its own
    /// menu for the list itself. A textbox keeps the platform menu, where cut and paste live.</summary>
    internal static SelectorItem? ItemFor(ContextRequestedEventArgs e)
    {
        for (var obj = e.OriginalSource as DependencyObject; obj is not null; obj = VisualTreeHelper.GetParent(obj))
        {
            // A textbox is checked before the item, so one inside a row still gets the platform
            // edit menu.
            if (obj is TextBox) return null;
            if (obj is SelectorItem item) return item;
        }
        return null;
    }
}
