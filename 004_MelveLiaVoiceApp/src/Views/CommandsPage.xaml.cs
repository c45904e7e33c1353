/*
 * Shows, filters, adds, edits, renames and deletes entries in the run-command store, and switches
 * whether run commands are enabled in the voice config. Loaded reads the config and starts
 * listening for store changes. Unloaded stops listening and dismisses any pending undo. The list
 * and the add/edit form take turns in one area through SetFormOpen. _editingCue links an Edit to
 * the following Save, which uses it to tell a rename from a plain upsert. A delete offers an undo
 * that re-adds the entry and returns focus to its row.
 */
using MelveLia.Voice.Core;
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace MelveLia.Voice.App.Views;

/// <summary>List + inline add/edit panel for the run-command allowlist.</summary>
public sealed partial class CommandsPage : Page
{
    /// <summary>
    /// Bound to the info bar and the command list; Delete uses it to offer putting a removed
    /// command back.
    /// </summary>
    private readonly UndoBar _undo;
    /// <summary>
    /// Remembers a row's place in the list, so focus can move on when the row is removed and come
    /// back when it is restored.
    /// </summary>
    private readonly ListFocus _focus;
    /// <summary>
    /// Cue of the entry open in the form, in its stored casing. Null means the form is adding a new
    /// command.
    /// </summary>
    private string? _editingCue;
    /// <summary>
    /// Stays false until OnLoaded has set the switch from config. A Toggled event raised by that
    /// assignment is then ignored instead of being written back.
    /// </summary>
    private bool _ready;

    /// <summary>Creates the page.</summary>
    public CommandsPage()
    {
        InitializeComponent();
        _undo = new UndoBar(UndoInfoBar, CommandList, "Undo delete");
        _focus = new ListFocus(CommandList, AddButton);
        // Store events are handled only while the page is loaded, and the handler is detached
        // again on unload.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        RunCommandStore.Changed += OnCommandsChanged;
        var cfg = VoiceConfig.Load();
        RunCommandsSwitch.IsOn = cfg.RunCommands;
        // Set after the switch assignment and before the first Refresh, so the list is filled with
        // the flag already true.
        _ready = true;
        Refresh();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _ready = false;
        RunCommandStore.Changed -= OnCommandsChanged;
        _undo.Dismiss(false);
    }

    private void OnCommandsChanged(object? sender, EventArgs e)
    {
        // The store may raise Changed off the UI thread. Refresh touches controls, so it runs
        // directly only on the page's dispatcher thread and is posted there otherwise.
        if (DispatcherQueue.HasThreadAccess)
            Refresh();
        else
            UiQueue.Post(DispatcherQueue, Refresh);
    }

    private void RunCommands_Toggled(object sender, RoutedEventArgs e)
    {
        if (!_ready)
            return;
        // Read into a local so the config callback saves the value the switch had at this moment.
        var on = RunCommandsSwitch.IsOn;
        VoiceConfig.Update(c => c.RunCommands = on);
        VoiceLog.Write("run_commands=" + on);
    }

    /// <summary>
    /// Every text change rebuilds the list from the store.
    /// </summary>
    private void Search_Changed(object sender, TextChangedEventArgs e) => Refresh();

    /// <summary>Opens a file picker for an executable.</summary>
    private async void Browse_Click(object sender, RoutedEventArgs e)
    {
        // The picker needs an owner window handle. Without the dashboard window there is none, so
        // only an error is shown.
        var window = App.Current.Dashboard;
        if (window is null)
        {
            ShowFormError("Open the dashboard to browse for a file.");
            return;
        }
        var picker = new FileOpenPicker();
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(window));
        picker.ViewMode = PickerViewMode.List;
        picker.SuggestedStartLocation = PickerLocationId.ComputerFolder;
        // These four types match the ones named in the Save error; the real check is still
        // TryResolvePath when saving.
        picker.FileTypeFilter.Add(".ps1");
        picker.FileTypeFilter.Add(".cmd");
        picker.FileTypeFilter.Add(".bat");
        picker.FileTypeFilter.Add(".exe");
        try
        {
            var file = await picker.PickSingleFileAsync();
            // A null file means the user cancelled, and the path box keeps its text.
            if (file is null)
                return;
            PathBox.Text = file.Path;
            ShowFormError(null);
        }
        catch (Exception ex)
        {
            VoiceLog.Write("command browse failed", ex);
            ShowFormError("Could not open the file picker.");
        }
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        // Defaults for a new command: the window is shown and hands-free is off.
        _editingCue = null;
        FormTitle.Text = "New command";
        CueBox.Text = "";
        PathBox.Text = "";
        ArgsBox.Text = "";
        ShowWindowSwitch.IsOn = true;
        HandsFreeSwitch.IsOn = false;
        ShowFormError(null);
        SetFormOpen(true);
        CueBox.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Only clears and closes the form; the store is not touched.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        _editingCue = null;
        CueBox.Text = "";
        PathBox.Text = "";
        ArgsBox.Text = "";
        ShowWindowSwitch.IsOn = true;
        HandsFreeSwitch.IsOn = false;
        ShowFormError(null);
        FormTitle.Text = "New command";
        SetFormOpen(false);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The empty check, the reserved check and the saved key all use the normalized cue.
        var cue = RunCommandStore.NormalizeCue(CueBox.Text);
        var path = PathBox.Text ?? "";
        var args = ArgsBox.Text ?? "";
        if (cue.Length == 0)
        {
            ShowFormError("Spoken cue is required.");
            CueBox.Focus(FocusState.Programmatic);
            return;
        }
        // Built-in spoken phrases are refused, so a user command never shares a cue with one.
        if (SpokenCommands.IsReservedPhrase(cue))
        {
            ShowFormError("That cue is a built-in spoken command.");
            CueBox.Focus(FocusState.Programmatic);
            return;
        }
        if (!RunCommandStore.TryResolvePath(path, out var resolved))
        {
            ShowFormError("Need a rooted existing .ps1, .cmd, .bat, or .exe.");
            PathBox.Focus(FocusState.Programmatic);
            return;
        }
        // Holds the old entry during a rename so it can be re-added if the new one fails to save.
        RunCommandEntry? renamed = null;
        try
        {
            // Renaming a cue is a remove of the old key followed by an upsert of the new one, so a
            // full list still takes the rename; the old entry is put back when the upsert fails. A
            // change only in letter case keeps the old entry and lets the upsert replace it, so
            // the entry is not removed and then re-added under an equal key.
            if (!string.IsNullOrEmpty(_editingCue) &&
                !string.Equals(_editingCue, cue, StringComparison.OrdinalIgnoreCase))
            {
                renamed = System.Linq.Enumerable.FirstOrDefault(RunCommandStore.List(),
                    c => c.Cue.Equals(_editingCue, StringComparison.OrdinalIgnoreCase));
                RunCommandStore.Remove(_editingCue);
            }
            // The switch is stored as one of two window modes.
            var window = ShowWindowSwitch.IsOn ? "interactive" : "hidden";
            if (!RunCommandStore.Upsert(cue, path, args, window, HandsFreeSwitch.IsOn))
            {
                // On failure the old entry goes back under its old cue, and the form stays open
                // with the typed values.
                if (renamed is not null)
                    RunCommandStore.Upsert(renamed.Cue, renamed.Path, renamed.Arguments, renamed.Window, renamed.HandsFree);
                ShowFormError("Could not save that command.");
                return;
            }
            VoiceLog.Write("command save cue=" + cue);
            // The switches are not reset here; Add resets them when the form opens again.
            _editingCue = null;
            FormTitle.Text = "New command";
            CueBox.Text = "";
            PathBox.Text = "";
            ArgsBox.Text = "";
            ShowFormError(null);
            SetFormOpen(false);
            Refresh();
        }
        catch (Exception ex)
        {
            VoiceLog.Write("command save failed", ex);
            ShowFormError("Save failed: " + ex.Message);
            // For example, renaming "open notes" to "open journal": "open notes" is removed, the
            // upsert throws, and this puts "open notes" back with its saved path and settings.
            if (renamed is not null)
                RunCommandStore.Upsert(renamed.Cue, renamed.Path, renamed.Arguments, renamed.Window, renamed.HandsFree);
        }
    }

    private void ShowFormError(string? message)
    {
        // Null or empty hides the error line.
        if (string.IsNullOrEmpty(message))
        {
            FormError.Text = "";
            FormError.Visibility = Visibility.Collapsed;
        }
        else
        {
            FormError.Text = message;
            FormError.Visibility = Visibility.Visible;
        }
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        // The row's buttons carry its cue in Tag.
        if (sender is Button b && b.Tag is string cue)
            Edit(cue);
    }

    private void More_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.Tag is string cue)
            RowMenu.ShowFrom(b, Menu(cue, b));
    }

    private void CommandList_ContextRequested(UIElement sender, Microsoft.UI.Xaml.Input.ContextRequestedEventArgs e)
    {
        // Handles right-click and keyboard context requests on a row. The cue comes from the
        // CommandRow bound to the item.
        if (RowMenu.ItemFor(e) is SelectorItem item && item.Content is CommandRow row)
            RowMenu.ShowAt(item, e, Menu(row.Cue, item));
    }

    /// <summary>
    /// Two groups of one command each. The element that opened the menu is passed to Delete so
    /// focus can be placed afterwards.
    /// </summary>
    private IReadOnlyList<IReadOnlyList<AppMenuFlyout.Command>> Menu(string cue, FrameworkElement from) =>
        new[]
        {
            new[] { new AppMenuFlyout.Command("Edit", "Edit", true, () => Edit(cue)) },
            new[] { new AppMenuFlyout.Command("Remove", "Delete", true, () => Delete(cue, from), IsDanger: true) },
        };

    private void Edit(string cue)
    {
        // A blank cue, or one no longer in the store, does nothing.
        if (string.IsNullOrWhiteSpace(cue))
            return;
        var entry = System.Linq.Enumerable.FirstOrDefault(RunCommandStore.List(),
            s => s.Cue.Equals(cue, StringComparison.OrdinalIgnoreCase));
        if (entry is null)
            return;
        _editingCue = entry.Cue;
        FormTitle.Text = "Edit command";
        CueBox.Text = entry.Cue;
        PathBox.Text = entry.Path;
        ArgsBox.Text = entry.Arguments;
        // The stored window value is read through IsHidden instead of being compared here.
        ShowWindowSwitch.IsOn = !RunCommandStore.IsHidden(entry);
        HandsFreeSwitch.IsOn = entry.HandsFree;
        SetFormOpen(true);
        PathBox.Focus(FocusState.Programmatic);
    }

    private void Delete(string cue, FrameworkElement? from)
    {
        if (string.IsNullOrWhiteSpace(cue))
            return;
        // The entry is found by normalized cue before removal, so its values are still there for
        // the undo.
        var key = RunCommandStore.NormalizeCue(cue);
        var removed = System.Linq.Enumerable.FirstOrDefault(RunCommandStore.List(),
            c => RunCommandStore.NormalizeCue(c.Cue).Equals(key, StringComparison.OrdinalIgnoreCase));
        // The row's position is taken before removal, because the row leaves the list after the
        // store changes.
        var spot = _focus.Find(from);
        // An undo is offered only when the store reports a removal and the entry was found.
        if (RunCommandStore.Remove(cue) && removed is not null)
        {
            _focus.AfterLeaving(spot);
            _undo.Show(NoticeName.Quote(removed.Cue, "Command") + " deleted",
                () =>
                {
                    // Undo upserts the saved values and moves focus back to the row whose cue
                    // matches.
                    RunCommandStore.Upsert(removed.Cue, removed.Path, removed.Arguments, removed.Window, removed.HandsFree);
                    _focus.AfterReturning(spot, r => r is CommandRow c &&
                        c.Cue.Equals(removed.Cue, StringComparison.OrdinalIgnoreCase));
                }, null, "Undo");
        }
        // If the deleted command is open in the form, the form closes so it no longer points at a
        // removed entry.
        if (string.Equals(_editingCue, cue, StringComparison.OrdinalIgnoreCase))
        {
            _editingCue = null;
            SetFormOpen(false);
        }
    }

    private void Refresh()
    {
        // Trimmed; an empty filter shows all rows. For example "note" matches cue "Open Notes" or
        // a path containing "notes", ignoring case under the current culture.
        var filter = (SearchBox.Text ?? "").Trim();
        var rows = RunCommandStore.List()
            .Select(e => new CommandRow
            {
                Cue = e.Cue,
                Path = e.Path,
                Arguments = e.Arguments,
                Window = e.Window,
                HandsFree = e.HandsFree,
            })
            .Where(row => filter.Length == 0
                || row.Cue.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
                || row.Path.Contains(filter, StringComparison.CurrentCultureIgnoreCase))
            .ToArray();
        // The empty message tells "no data at all" apart from "nothing matches the filter".
        EmptyState.Text = filter.Length == 0 ? "No commands yet." : "No matching commands.";
        EmptyState.Visibility = rows.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        CommandList.ItemsSource = rows;
    }

    private void SetFormOpen(bool open)
    {
        // The form and the list share one area, so showing one hides the other.
        AddFormScroll.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        ListCard.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
    }
}
