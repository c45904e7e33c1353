using System;
using MelveLia.Voice.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace MelveLia.Voice.App;

/// <summary>Keeps a list's position through the trip into a row's dialog.</summary>
internal sealed class ListFocus
{
    private readonly ListViewBase _list;
    private readonly Control _empty;

    public ListFocus(ListViewBase list, Control empty) => (_list, _empty) = (list, empty);

    /// <summary>Where focus sits inside its row: the index, and the child steps down to it
    /// (stable while a dialog is up; a virtualized list rebuilds its row containers).</summary>
    internal sealed record Spot(int Index, int[] Path);

    public Spot? Find(DependencyObject anchor)
    {
        var path = new System.Collections.Generic.List<int>();
        for (var node = anchor; node != null; node = VisualTreeHelper.GetParent(node))
        {
            // Only rows owned by this list count; a nested list's rows are passed through.
            if (node is SelectorItem row && ItemsControl.ItemsControlFromItemContainer(row) == _list)
            {
                int index = _list.IndexFromContainer(row);
                // The path is collected from the focused element upward, so it is reversed to read
                // row-down.
                path.Reverse();
                // A container no longer in the list gives index -1 and no spot.
                return index < 0 ? null : new Spot(index, path.ToArray());
            }
            var parent = VisualTreeHelper.GetParent(node);
            if (parent == null) return null;
            path.Add(ChildIndex(parent, node));
        }
        return null;
    }

    /// <summary>After a row is removed: focus the row that takes its place, or the list's
    /// empty state when none is left.</summary>
    public void AfterLeaving(Spot? spot)
    {
        if (spot == null) return;
        if (FocusAfterRemove.Index(spot.Index, _list.Items!.Count) is { } index) FocusRow(index, spot.Path);
        else Focus(_empty);
    }

    /// <summary>Back from a dialog: focus the first row that isRow accepts.</summary>
    public void AfterReturning(Spot? spot, Func<object, bool> isRow)
    {
        if (spot == null) return;
        for (int i = 0; i < _list.Items!.Count; i++)
            if (isRow(_list.Items[i])) { FocusRow(i, spot.Path); return; }
    }

    private void FocusRow(int index, int[] path)
    {
        // Layout must be current before ContainerFromIndex can see rows changed by the dialog.
        _list.UpdateLayout();
        if (_list.ContainerFromIndex(index) is not Control)
        {
            // Virtualized away under the dialog: realize it, then try again.
            _list.ScrollIntoView(_list.Items![index]);
            _list.UpdateLayout();
        }
        var row = _list.ContainerFromIndex(index) as Control;
        if (row == null)
        {
            VoiceLog.Write($"list focus row {index} of {_list.Items!.Count}: no container");
            return;
        }
        // If the saved path no longer leads to an enabled, visible control, the whole row takes
        // focus.
        var target = Walk(row, path) ?? row;
        VoiceLog.Write($"list focus row {index} of {_list.Items!.Count} {target.GetType().Name}");
        Focus(target);
    }

    private static Control? Walk(DependencyObject row, int[] path)
    {
        DependencyObject node = row;
        foreach (var step in path)
        {
            int children = VisualTreeHelper.GetChildrenCount(node);
            if (children == 0) return null;
            // Steps are clamped to the last child, so a row with fewer children still gives a
            // target.
            node = VisualTreeHelper.GetChild(node, Math.Min(step, children - 1));
        }
        return node is Control { IsEnabled: true } control
               && control.Visibility == Visibility.Visible ? control : null;
    }

    private static int ChildIndex(DependencyObject parent, DependencyObject child)
    {
        int children = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < children; i++)
            if (VisualTreeHelper.GetChild(parent, i) == child) return i;
        // A child not found counts as the first one.
        return 0;
    }

    private static void Focus(Control control) => control.Focus(FocusState.Programmatic);
}
