using System.Runtime.CompilerServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using MelveLia.Voice.Core;

namespace MelveLia.Voice.App.Controls;

/// Fills a RadioButtons group from a ChoiceOption list and keeps its selection in step.
/// The items are only rebuilt when the options change or their count no longer matches.
internal static class PickOne
{
    // The options a group was last filled with.
    private static readonly ConditionalWeakTable<RadioButtons, ChoiceOption[]> Filled = [];

    /// <summary>
    /// Rebuilds the items only when Choosing says the options changed or the item count drifted
    /// from the list; otherwise the existing radio buttons are kept and only the selection is set
    /// again.
    /// </summary>
    internal static void Fill(RadioButtons group, ChoiceKind kind, IReadOnlyList<ChoiceOption> options, int selected)
    {
        Filled.TryGetValue(group, out var old);
        if (Choosing.RebuildOptions(old, options) || group.Items.Count != options.Count)
        {
            group.Items.Clear();
            for (int i = 0; i < options.Count; i++)
                group.Items.Add(Option(kind, options[i], i, options.Count));
            // A copy is stored, so later changes to the caller's list are not mistaken for the
            // options last filled.
            Filled.AddOrUpdate(group, options.ToArray());
        }
        Select(group, selected);
    }

    internal static void Select(RadioButtons group, int index)
    {
        // Keep hooks the group's handlers only on first use, so calling Select repeatedly adds no
        // duplicate handlers.
        var held = Keep(group);
        // Index is set before the items are checked, so an Unchecked raised while checking sees
        // the new choice as the one to keep.
        held.Index = index;
        for (int i = 0; i < group.Items.Count; i++)
            if (group.Items[i] is RadioButton item)
            {
                Watch(group, held, item);
                // Every item is set, so at most the item at index stays checked; an index outside
                // the items leaves none checked.
                item.IsChecked = i == index;
            }
        group.SelectedIndex = index;
    }

    private sealed class Kept
    {
        public int Index = -1;
        public readonly ConditionalWeakTable<RadioButton, object> Watched = [];
    }

    // The last item chosen, per group. RadioButtons reports no choice taken away, so each
    // radio button is watched for being unchecked.
    private static readonly ConditionalWeakTable<RadioButtons, Kept> Choices = [];

    private static Kept Keep(RadioButtons group)
    {
        if (Choices.TryGetValue(group, out var kept)) return kept;
        kept = new Kept();
        Choices.Add(group, kept);
        // A negative SelectedIndex means nothing is selected; it is ignored so the kept choice
        // survives a cleared selection.
        group.SelectionChanged += (_, _) => { if (group.SelectedIndex >= 0) kept.Index = group.SelectedIndex; };
        // When focus moves onto one of the group's radio buttons, Choosing may redirect it to
        // another item, depending on the kept choice, where focus came from and whether a
        // mouse, touch or pen moved it.
        group.GettingFocus += (_, args) =>
        {
            if (args.NewFocusedElement is not RadioButton picked) return;
            int target = group.Items.IndexOf(picked);
            // True only when focus came from an element inside the group; focus with no previous
            // element counts as not inside.
            bool fromInside = args.OldFocusedElement is { } old && IsInside(old, group);
            bool pressed = args.InputDevice is Microsoft.UI.Xaml.Input.FocusInputDeviceKind.Mouse
                or Microsoft.UI.Xaml.Input.FocusInputDeviceKind.Touch
                or Microsoft.UI.Xaml.Input.FocusInputDeviceKind.Pen;
            int? redirect = Choosing.FocusRedirect(target, kept.Index, group.Items.Count, fromInside, pressed);
            // No redirect, or a target that is not a RadioButton, leaves focus where it was going.
            if (redirect is not { } to || group.Items[to] is not RadioButton within) return;
            bool moved = args.TrySetNewFocusedElement(within);
            VoiceLog.Write($"pick-one focus {AutomationProperties.GetName(group)} {target}->{to}" +
                           $" selected={group.SelectedIndex} device={args.InputDevice} moved={moved}");
        };
        return kept;
    }

    private static void Watch(RadioButtons group, Kept kept, RadioButton item)
    {
        // Each radio button is watched once per group, however often Select runs over it.
        if (kept.Watched.TryGetValue(item, out _)) return;
        kept.Watched.Add(item, kept);
        // The check is posted at low priority so it runs after the group has finished its own
        // updates, then sees whether any item is still checked.
        item.Unchecked += (_, _) => UiQueue.Post(group.DispatcherQueue, DispatcherQueuePriority.Low, () =>
        {
            bool stillChecked = group.Items.OfType<RadioButton>().Any(r => r.IsChecked == true);
            if (!Choosing.ChoiceWasDropped(group.SelectedIndex, kept.Index, group.Items.Count, stillChecked)) return;
            Select(group, kept.Index);
            FollowChoice(group, kept.Index);
        });
    }

    // After a dropped choice is restored, move focus from the radio button holding it to the
    // restored item when Choosing says it should follow, keeping how focus was set.
    private static void FollowChoice(RadioButtons group, int kept)
    {
        var root = group.XamlRoot;
        // Nothing moves when the group is not in a XamlRoot or when focus is not on a radio
        // button.
        if (root is null || Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(root) is not RadioButton left) return;
        int was = group.Items.IndexOf(left);
        if (!Choosing.FocusFollowsChoice(was, kept, group.Items.Count)) return;
        if (group.Items[kept] is not RadioButton now) return;
        // Unfocused is no state to focus with, so it falls back to Programmatic; any other state
        // is reused, keeping a keyboard focus rectangle visible.
        bool moved = now.Focus(left.FocusState is FocusState.Unfocused
            ? FocusState.Programmatic : left.FocusState);
        VoiceLog.Write($"pick-one focus follows choice {AutomationProperties.GetName(group)} {was}->{kept} moved={moved}");
    }

    private static bool IsInside(DependencyObject d, DependencyObject group)
    {
        for (var p = d; p is not null; p = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(p))
            if (ReferenceEquals(p, group)) return true;
        return false;
    }

    internal static object? SelectedTag(RadioButtons group) =>
        (group.SelectedItem as FrameworkElement)?.Tag;

    internal static RadioButton Option(ChoiceKind kind, ChoiceOption option, int index, int count)
    {
        var radio = new RadioButton { Style = (Style)Application.Current.Resources[ItemStyleKey(kind)], Tag = option.Tag };
        radio.Content = option.Line is null ? option.Title : TitleAndLine(kind, option);
        AutomationProperties.SetName(radio, option.Title);
        // A checklist is one list: a rule between rows, rounded corners on the ends.
        if (kind == ChoiceKind.CheckList)
        {
            // With one item, first and last are both true: no top rule and all four corners
            // rounded.
            bool first = index == 0, last = index == count - 1;
            radio.BorderThickness = new Thickness(0, first ? 0 : 1, 0, 0);
            // CornerRadius runs top-left, top-right, bottom-right, bottom-left, so only the outer
            // corners of the list are rounded to 11.
            radio.CornerRadius = new CornerRadius(first ? 11 : 0, first ? 11 : 0, last ? 11 : 0, last ? 11 : 0);
        }
        return radio;
    }

    internal static string ItemStyleKey(ChoiceKind kind) => kind switch
    {
        ChoiceKind.Segmented => "SegmentStyle",
        ChoiceKind.Cards => "ChoiceCardStyle",
        _ => "CheckRowStyle",
    };

    private static StackPanel TitleAndLine(ChoiceKind kind, ChoiceOption option) => new()
    {
        Spacing = 2,
        Children =
        {
            new TextBlock { Text = option.Title, TextWrapping = TextWrapping.Wrap,
                FontWeight = kind == ChoiceKind.Cards ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal },
            new TextBlock { Text = option.Line, FontSize = 13, TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"] },
        },
    };
}
