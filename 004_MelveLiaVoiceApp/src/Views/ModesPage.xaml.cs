/*
 * Edits per-app insert modes and the default mode, all stored in VoiceConfig. Each edit writes the
 * config, and the page redraws from VoiceConfig.Changed instead of patching the lists itself.
 * Deleting an assignment goes through UndoBar and ListFocus: focus moves off the removed row, and
 * undo writes the removed mode back and returns focus to that row. The filter box narrows both the
 * user list and the built-in list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelveLia.Voice.App.Controls;
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.Insert;
using MelveLia.Voice.Core.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Automation;

namespace MelveLia.Voice.App.Views;

/// <summary>
/// Per-application modes: each app, by process name, gets a chat, email or code mode; all
/// other apps use the default mode. The listed modes: the ones you assigned (yours), then
/// the built-in assignments. The default mode and the assignment form sit at the top.
/// </summary>
public sealed partial class ModesPage : Page
{
    private readonly UndoBar _undo;
    private readonly ListFocus _focus;
    /// <summary>
    /// True only while the built-in expander is open because a search opened it, so clearing the
    /// search collapses only what the search expanded.
    /// </summary>
    private bool _openedByFilter;

    public ModesPage()
    {
        InitializeComponent();
        _undo = new UndoBar(UndoInfoBar, ModeList, "Undo delete");
        _focus = new ListFocus(ModeList, ProcessBox);
        // The assignment box starts on its first option, the default mode.
        AssignModeBox.SetOptions(ModeOptions("Default"), 0);
        Loaded += OnLoaded;
        Unloaded += OnUnloaded; // flush a held undo
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        VoiceConfig.Changed += OnConfigChanged;
        SyncDefaultBox();
        Refresh();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        VoiceConfig.Changed -= OnConfigChanged;
        _undo.Dismiss();
    }

    private void OnConfigChanged(object? sender, EventArgs e)
    {
        // The event may arrive off the UI thread; in that case the same two steps run via the
        // dispatcher queue.
        if (DispatcherQueue.HasThreadAccess) { SyncDefaultBox(); Refresh(); }
        else UiQueue.Post(DispatcherQueue, () => { SyncDefaultBox(); Refresh(); });
    }

    private void SyncDefaultBox()
    {
        string mode = ContextMode.Normalize(VoiceConfig.Load().InsertMode);
        var options = ModeOptions("Default (Cleanup settings)");
        // FindIndex gives -1 for a stored mode with no matching option, and Math.Max turns that
        // into 0, the default entry.
        DefaultModeBox.SetOptions(options, Math.Max(0, options.FindIndex(o => string.Equals(o.Tag as string, mode, StringComparison.Ordinal))));
    }

    /// <summary>
    /// Tags are the mode ids compared against config. Only the first label differs between the two
    /// boxes, so both share one index order.
    /// </summary>
    private static List<ChoiceOption> ModeOptions(string defaultLabel)
        => new()
        {
            new ChoiceOption(defaultLabel, "default"),
            new ChoiceOption("Chat / messaging", "chat"),
            new ChoiceOption("Email / docs", "email"),
            new ChoiceOption("Code / terminal", "code"),
        };

    private void DefaultMode_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (DefaultModeBox.SelectedTag is not string tag) return;
        string mode = ContextMode.Normalize(tag);
        // Only the mode key; the Changed event re-syncs the box.
        VoiceConfig.UpdateIf(c =>
        {
            // Returning false when the mode already matches means a re-sync that selects the
            // stored option asks for no write.
            if (c.InsertMode == mode) return false;
            c.InsertMode = mode;
            return true;
        });
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // A name that normalizes to empty is ignored.
        string proc = ContextMode.NormalizeProcess(ProcessBox.Text);
        if (proc.Length == 0) return;
        string mode = AssignModeBox.SelectedTag is string t ? ContextMode.Normalize(t) : "default";
        // Assigning by key replaces any mode already set for that process, so saving an existing
        // name acts as an edit.
        VoiceConfig.Update(c => c.AppModes[proc] = mode);
        ProcessBox.Text = ""; // keep the chosen mode choice; only the name resets
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is ModeRow row) Edit(row);
    }

    private void More_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is ModeRow row)
            RowMenu.ShowFrom(fe, Menu(row, fe));
    }

    private void ModeList_ContextRequested(UIElement sender, ContextRequestedEventArgs e)
    {
        if (RowMenu.ItemFor(e) is SelectorItem item && item.Content is ModeRow row)
            RowMenu.ShowAt(item, e, Menu(row, item));
    }

    /// <summary>
    /// Two separate groups keep Remove apart from Edit. The element the menu was opened from is
    /// passed on so focus can be placed after a delete.
    /// </summary>
    private IReadOnlyList<IReadOnlyList<AppMenuFlyout.Command>> Menu(ModeRow row, FrameworkElement from) => new[]
    {
        new AppMenuFlyout.Command[] { new("Edit", "Edit", true, () => Edit(row)) },
        new AppMenuFlyout.Command[] { new("Remove", "Delete", true, () => Delete(row.Process, from), true) },
    };

    private void Edit(ModeRow row)
    {
        ProcessBox.Text = row.Process;
        // The index is found in a fresh option list with AssignModeBox's tag order; an unknown
        // mode id lands on 0.
        AssignModeBox.SelectedIndex = Math.Max(0,
            ModeOptions("Default").FindIndex(o => string.Equals(o.Tag as string, row.ModeId, StringComparison.Ordinal)));
        ProcessBox.Focus(FocusState.Programmatic);
        ProcessBox.SelectAll();
    }

    private void Delete(string? proc, FrameworkElement? from)
    {
        if (string.IsNullOrWhiteSpace(proc)) return;
        string key = ContextMode.NormalizeProcess(proc);
        string? removed = null;
        // The spot is taken before the update, while the row still exists in the list.
        ListFocus.Spot spot = _focus.Find(from);
        // Nothing happens unless the key was actually present; removed keeps its mode for the
        // undo.
        if (!VoiceConfig.UpdateIf(c => c.AppModes.Remove(key, out removed)) || removed is null) return;

        _focus.AfterLeaving(spot);
        _undo.Show(NoticeName.Quote(proc, "App") + " removed",
            () =>
            {
                // Undo writes the same key back with its old mode, then focus returns to the row
                // whose normalized process matches.
                VoiceConfig.Update(c => c.AppModes[key] = removed);
                _focus.AfterReturning(spot,
                    o => o is ModeRow mr && ContextMode.NormalizeProcess(mr.Process) == key);
            }, verb: "Undo");
    }

    private void Filter_Changed(object sender, TextChangedEventArgs e) => Refresh();

    private void Refresh()
    {
        var cfg = VoiceConfig.Load();
        string query = FilterBox.Text;
        bool filtering = !string.IsNullOrWhiteSpace(query);

        // Both lists get the raw query; a blank query counts as not filtering for the empty text
        // and the expander.
        var yours = AppModeList.Yours(cfg.AppModes, query);
        ModeList.ItemsSource = yours.Select(ModeRow.From).ToList();
        ModeList.Visibility = yours.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        YoursEmpty.Text = filtering ? "None of your apps match." : "None yet. Assign an app above.";
        YoursEmpty.Visibility = yours.Count > 0 ? Visibility.Collapsed : Visibility.Visible;

        var builtins = AppModeList.Builtins(cfg.AppModes, query);
        BuiltinList.ItemsSource = builtins.Select(ModeRow.From).ToList();
        string builtinHeader = AppModeList.BuiltinHeader(builtins.Count, filtering);
        BuiltinExpander.Header = builtinHeader;
        AutomationProperties.SetName(BuiltinExpander, builtinHeader);
        // a search with built-in matches opens the list; clearing the search collapses it again
        if (filtering && !_openedByFilter && !BuiltinExpander.IsExpanded && builtins.Count > 0)
        {
            // If the user had already opened the expander before typing, this branch is skipped
            // and the flag stays false, so clearing the search leaves it open.
            _openedByFilter = true;
            BuiltinExpander.IsExpanded = true;
        }
        else if (!filtering && _openedByFilter)
        {
            _openedByFilter = false;
            BuiltinExpander.IsExpanded = false;
        }
    }
}
