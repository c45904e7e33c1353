using MelveLia.Voice.Core;
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.System;

namespace MelveLia.Voice.App.Views;

// The full dictionary editor. A flat list of corrections you can search, add, change,
// and remove — one spoken word times one way it is heard, the same set DictionaryStore
// keeps. Each row shows the word and the ways it is heard. Opening one shows a row per
// way it is heard (edit, or remove), an "Add a way it is heard" line with a Save, and
// an Undo after a removal.
public sealed partial class DictionaryPage : Microsoft.UI.Xaml.Controls.Page
{
    private readonly UndoBar _undo;
    private readonly ListFocus _focus;
    /// <summary>
    /// Case-insensitive, matching how Refresh groups words, so "Git" and "git" open the same panel.
    /// </summary>
    private readonly HashSet<string> _expanded = new(System.StringComparer.OrdinalIgnoreCase);
    private bool _reviewExpanded;
    private string? _editingFrom;      // the way heard currently being edited, null if none
    private string _editDraft = "";    // unsaved text for that way heard
    private string? _addingTo;         // the word gathering a new way heard, null if none
    private string _addDraft = "";     // unsaved text for that new way heard
    private int _loadGen;              // bumped on unload so stale load continuations drop
    private bool _loading = true;      // true while the load is in flight

    public DictionaryPage()
    {
        InitializeComponent();
        _undo = new UndoBar(UndoInfoBar, WordList, "Undo delete");
        _focus = new ListFocus(WordList, AddButton);
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    // Subscribe now; the review ingest runs off the UI thread, then the page draws.
    // Generation-guarded, so navigating away mid-load drops the stale result.
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        DictionaryStore.Changed += OnDictionaryChanged;
        DictionaryReviewStore.Changed += OnDictionaryChanged;
        SetLoading(true);
        // Increment first so this load carries the new generation that OnUnloaded will later
        // invalidate.
        _ = LoadAsync(++_loadGen);
    }

    private async Task LoadAsync(int gen)
    {
        // ConfigureAwait(false) leaves the continuation off the UI thread, which is why the redraw
        // is posted back through UiQueue. A failed ingest is only logged, and the page still
        // draws.
        try { await Task.Run(DictionaryReviewStore.IngestHistory).ConfigureAwait(false); }
        catch (System.Exception loadFault) { VoiceLog.Write("dictionary ingest", loadFault); }
        UiQueue.Post(DispatcherQueue, () =>
        {
            // A newer load, or an unload, has bumped _loadGen since this one started, so its
            // result is dropped.
            if (gen != _loadGen) return;
            SetLoading(false);
            Refresh();
            UpdateTest();
        });
    }

    // While the store is still loading, hide the empty state and show the spinner;
    // flip back once Refresh() has the real list.
    private void SetLoading(bool loading)
    {
        _loading = loading;
        LoadingPanel.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        LoadingRing.IsActive = loading;
        // The empty state is hidden too; Refresh decides again whether to show it once loading
        // ends.
        if (loading) { WordList.Visibility = Visibility.Collapsed; EmptyState.Visibility = Visibility.Collapsed; }
        else WordList.Visibility = Visibility.Visible;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Any continuation still queued now sees a different generation and returns without
        // drawing.
        _loadGen++;   // stale in-flight load drops
        DictionaryStore.Changed -= OnDictionaryChanged;
        DictionaryReviewStore.Changed -= OnDictionaryChanged;
        // The page is leaving, so focus is not moved back into it.
        _undo.Dismiss(false);
    }

    private void OnDictionaryChanged(object? sender, System.EventArgs e)
    {
        // Store changes during the ingest are ignored. The load's own Refresh picks them up once
        // it lands.
        if (_loading) return;   // the load redraws once it lands, after the ingest
        // Changes can fire from another thread; the redraw has to run on the UI thread.
        if (DispatcherQueue.HasThreadAccess) Refresh();
        else UiQueue.Post(DispatcherQueue, Refresh);
    }

    /// <summary>
    /// Searching before the load lands would draw the list early and flip it visible under the
    /// spinner.
    /// </summary>
    private void Search_Changed(object sender, TextChangedEventArgs e) { if (!_loading) Refresh(); }

    private void Test_Changed(object sender, TextChangedEventArgs e) => UpdateTest();

    // The adder is for Add only; Edit is `...` on a row, which opens the word inline.
    private void Add_Click(object sender, RoutedEventArgs e)
    {
        SetFormOpen(true);
        PreferredBox.Text = "";
        AliasesBox.Text = "";
        CategoryBox.Text = "";
        ShowFormError(null);
        PreferredBox.Focus(FocusState.Programmatic);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        ShowFormError(null);
        SetFormOpen(false);
    }

    private void ShowFormError(string? message)
    {
        FormError.Text = message ?? "";
        FormError.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The preferred spelling is trimmed before both the empty check and the save.
        var word = (PreferredBox.Text ?? "").Trim();
        if (word.Length == 0)
        {
            ShowFormError("Preferred spelling is required.");
            PreferredBox.Focus(FocusState.Programmatic);
            return;
        }
        // Splitting on both '\r' and '\n' handles CRLF line ends. The empty entry between them is
        // dropped by RemoveEmptyEntries.
        var aliases = (AliasesBox.Text ?? "")
            .Split(['\r', '\n'], System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
            .ToList();
        if (aliases.Count == 0)
        {
            // Nothing to listen for — offer the word as the way it is heard, so the entry
            // exists. Matching is case-insensitive, so this catches any casing, and the
            // preferred spelling then fixes it.
            var lowered = word.ToLowerInvariant();
            // A word that is already all lowercase gives nothing to add here. For example,
            // "GitHub" offers "github", but "kubectl" offers nothing and falls through to the
            // error below.
            if (!lowered.Equals(word, System.StringComparison.Ordinal)) aliases.Add(lowered);
        }
        if (aliases.Count == 0)
        {
            ShowFormError("Add at least one way it is heard, one per line.");
            AliasesBox.Focus(FocusState.Programmatic);
            return;
        }
        // category lands on every pair added, so two words can share one while keeping
        // two entries under it.
        var added = DictionaryStore.AddAliases(word, aliases, CategoryBox.Text);
        // Zero added is still success when the word already exists, since every alias typed was
        // already there. It is only an error when nothing for this word is stored at all.
        if (added == 0 && !DictionaryStore.List().Any(entry => entry.To.Equals(word, System.StringComparison.Ordinal)))
        {
            ShowFormError("Nothing to save. Heard as must differ from the preferred spelling.");
            return;
        }
        ShowFormError(null);
        SetFormOpen(false);
        PreferredBox.Text = "";
        AliasesBox.Text = "";
        CategoryBox.Text = "";
        UpdateTest();
    }

    private void More_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is string word)
            RowMenu.ShowFrom(button, Menu(word, button));
    }

    private void WordList_ContextRequested(UIElement sender, ContextRequestedEventArgs e)
    {
        if (RowMenu.ItemFor(e) is SelectorItem item && item.Content is DictionaryWordRow row)
            RowMenu.ShowAt(item, e, Menu(row.To, item));
    }

    // The one way to correct a row. Edit opens the word the same as clicking it; Remove
    // takes the word and every way it is heard.
    private IReadOnlyList<IReadOnlyList<AppMenuFlyout.Command>> Menu(string to, FrameworkElement from) => new[]
    {
        new[] { new AppMenuFlyout.Command("Edit", "Edit", true, () => { _expanded.Add(to); Refresh(); }) },
        new[] { new AppMenuFlyout.Command("Remove", "Delete", true, () => Delete(to, from), true) },
    };

    // Remove this word and every way it is heard.
    private void Delete(string to, FrameworkElement from)
    {
        if (string.IsNullOrWhiteSpace(to)) return;
        // keep the rows so the undo puts back both the words and the categories they share.
        var removed = DictionaryStore.List()
            .Where(e => e.To.Equals(to.Trim(), System.StringComparison.OrdinalIgnoreCase)).ToArray();
        // The focus spot is taken before the removal, while the control that opened the menu is
        // still in the list.
        var spot = _focus.Find(from);
        if (DictionaryStore.RemoveTo(to) > 0)
        {
            _focus.AfterLeaving(spot);
            _undo.Show(NoticeName.Quote(to, "Word") + " deleted",
                () => { RestoreEntries(removed); _focus.AfterReturning(spot,
                    tile => tile is DictionaryWordRow row && row.To.Equals(to.Trim(), System.StringComparison.OrdinalIgnoreCase)); });
        }
        UpdateTest();
    }

    private void RestoreEntries(IReadOnlyList<DictionaryEntry> entries)
    {
        // Group by word and category together so each group goes back under its own category. For
        // example, "Kubernetes" heard as "cube" (Tools) and "kuber" (no category) is restored as
        // two AddAliases calls, one per category.
        foreach (var group in entries.GroupBy(e => (e.To, e.Category)))
            DictionaryStore.AddAliases(group.Key.To, group.Select(e => e.From), group.Key.Category);
        UpdateTest();
    }

    private void DeleteAlias_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: DictionaryAliasRow row }) return;
        // Snapshot the entries before removing them. The undo has to restore them, and once
        // RemoveFrom runs they can no longer be read back from the store.
        var removed = DictionaryStore.List()
            .Where(entry => entry.From.Equals(row.From.Trim(), System.StringComparison.OrdinalIgnoreCase)).ToArray();
        var spot = _focus.Find(sender as DependencyObject);
        if (DictionaryStore.RemoveFrom(row.From))
        {
            // An empty snapshot means nothing matched case-insensitively, so no undo is offered
            // even though the store reported a removal.
            if (removed.Length > 0)
            {
                var to = removed[0].To;
                // The last way heard leaving a word also drops the word, taking its control
                // with it; once the row is gone the forms still in the tree cannot accept
                // focus, or can belong to another row outright.
                var after = spot is not null && !WordList.Items.Any(tile => tile is DictionaryWordRow w && w.To.Equals(to, System.StringComparison.OrdinalIgnoreCase))
                    ? spot with { Path = System.Array.Empty<int>() }
                    : spot;
                // When the word's row no longer exists after the removal, the spot loses its inner
                // path. Only the list position is kept, so focus lands on a neighbouring row and
                // never on a nested form that is gone or belongs to another word.
                _focus.AfterLeaving(after);
                _undo.Show(NoticeName.Quote(row.From, "Alias") + " deleted",
                    () => { RestoreEntries(removed); _focus.AfterReturning(spot,
                        tile => tile is DictionaryWordRow w && w.To.Equals(to, System.StringComparison.OrdinalIgnoreCase)); });
            }
        }
        // If the removed way heard was open in the inline editor, close it. Otherwise a later Save
        // would rename an entry that no longer exists.
        if (_editingFrom == row.From) { _editingFrom = null; _editDraft = ""; }
        UpdateTest();
    }

    // Chevron click: open or close a word's panel.
    private void Expand_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string to } || string.IsNullOrWhiteSpace(to)) return;
        // HashSet.Add returns false when the word is already open, so a second click closes it.
        if (!_expanded.Add(to)) _expanded.Remove(to);
        Refresh();
    }

    private void EditAlias_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: DictionaryAliasRow row }) return;
        _editingFrom = row.From;
        _editDraft = row.From;
        Refresh();
    }

    private void EditAlias_Changed(object sender, TextChangedEventArgs e)
    {
        if (sender is TextBox box) _editDraft = box.Text ?? "";
    }

    private void EditAlias_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter) { e.Handled = true; SaveAliasEdit(); }
        else if (e.Key == VirtualKey.Escape) { e.Handled = true; CancelAliasEdit(); }
    }

    private void SaveAlias_Click(object sender, RoutedEventArgs e) => SaveAliasEdit();

    private void CancelAlias_Click(object sender, RoutedEventArgs e) => CancelAliasEdit();

    // Saving in place renames this way heard; an unchanged text just closes the editor.
    private void SaveAliasEdit()
    {
        var from = _editingFrom;
        var typed = (_editDraft ?? "").Trim();
        // An empty or blank draft leaves the editor open rather than saving or cancelling.
        if (string.IsNullOrEmpty(from) || typed.Length == 0) return;
        // The comparison is ordinal, so a change in casing alone ("Github" to "GitHub") still
        // renames.
        if (!from.Equals(typed, System.StringComparison.Ordinal))
            DictionaryStore.RenameFrom(from, typed);
        _editingFrom = null;
        _editDraft = "";
        UpdateTest();
        Refresh();
    }

    private void CancelAliasEdit()
    {
        _editingFrom = null;
        _editDraft = "";
        Refresh();
    }

    // Adding another way to hear a word. The word comes from the button's tag and the
    // text from the draft, so a redraw between does not lose either.
    private void AddHeard_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string to } || string.IsNullOrWhiteSpace(to)) return;
        _addingTo = to;
        _addDraft = "";
        // Opening the panel makes sure the add line is visible even when the row was collapsed.
        _expanded.Add(to);
        Refresh();
    }

    private void AddHeard_Changed(object sender, TextChangedEventArgs e)
    {
        if (sender is TextBox box) _addDraft = box.Text ?? "";
    }

    private void SaveHeard_Click(object sender, RoutedEventArgs e)
    {
        var to = _addingTo;
        var typed = (_addDraft ?? "").Trim();
        // An empty draft keeps the add line open. The store is untouched.
        if (string.IsNullOrEmpty(to) || typed.Length == 0) return;
        // A null category is passed, so the new way heard carries no category of its own.
        DictionaryStore.AddAliases(to, new[] { typed }, null);
        _addingTo = null;
        _addDraft = "";
        UpdateTest();
        Refresh();
    }

    private void CancelHeard_Click(object sender, RoutedEventArgs e)
    {
        _addingTo = null;
        _addDraft = "";
        Refresh();
    }

    // Rebuild the list: one row per preferred word, with the ways it is heard,
    // filtered by whatever is in the search box.
    private void Refresh()
    {
        // The search is trimmed, so a query of only spaces shows every word.
        var query = (SearchBox.Text ?? "").Trim();
        var words = DictionaryStore.List();
        var rows = words
            .GroupBy(e => e.To, System.StringComparer.OrdinalIgnoreCase)
            .Select(group => new DictionaryWordRow
            {
                To = group.First().To,
                // one word usually has one category; when several share a spelling the
                // first one set is what the row leads with.
                Category = group.Select(e => e.Category).FirstOrDefault(c => !string.IsNullOrWhiteSpace(c)) ?? "",
                Aliases = string.Join(", ", group.Select(e => e.From)),
                Items = group.Select(entry => new DictionaryAliasRow
                {
                    From = entry.From,
                    To = group.First().To,
                    Editing = _editingFrom is not null && entry.From.Equals(_editingFrom, System.StringComparison.OrdinalIgnoreCase),
                }).ToArray(),
                Expanded = _expanded.Contains(group.First().To),
                Adding = _addingTo is not null && group.First().To.Equals(_addingTo, System.StringComparison.OrdinalIgnoreCase),
                AddDraft = _addingTo is not null && group.First().To.Equals(_addingTo, System.StringComparison.OrdinalIgnoreCase) ? _addDraft : "",
            })
            .Where(row => query.Length == 0
                || row.To.Contains(query, System.StringComparison.CurrentCultureIgnoreCase)
                || row.Aliases.Contains(query, System.StringComparison.CurrentCultureIgnoreCase)
                || row.Category.Contains(query, System.StringComparison.CurrentCultureIgnoreCase))
            .ToArray();
        EmptyState.Text = query.Length == 0 ? "No words yet." : "No matching words.";
        // While loading, the empty state stays hidden so "No words yet." never flashes before the
        // real list arrives.
        EmptyState.Visibility = !_loading && rows.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        WordList.ItemsSource = rows;
        // During a load, SetLoading(false) is what reveals the list, not this line.
        if (!_loading) WordList.Visibility = Visibility.Visible;
        var suggestions = DictionaryReviewStore.List()
            .Select(entry => new DictionaryReviewRow { From = entry.From, To = entry.To })
            .ToArray();
        ReviewCard.Visibility = suggestions.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        ReviewHeading.Text = "Review (" + suggestions.Length + ")";
        ReviewList.ItemsSource = suggestions;
        // Reapplied on each redraw so the chevron and the accessible name keep the toggle state
        // across list rebuilds.
        ApplyReviewChrome();
    }

    // The review heading is the toggle: a down/right chevron shows whether the list
    // under it is open.
    private void ReviewToggle_Click(object sender, RoutedEventArgs e)
    {
        _reviewExpanded = !_reviewExpanded;
        ApplyReviewChrome();
    }

    private void ApplyReviewChrome()
    {
        var open = _reviewExpanded;
        ReviewBody.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        ReviewChevron.Icon = open ? "ChevronDown" : "ChevronRight";
        // The accessible name describes the action the button will take, not the current state.
        AutomationProperties.SetName(ReviewToggle, open ? "Collapse review" : "Expand review");
    }

    // From the list behind the heading: accept a suggested correction into the dictionary.
    private void RememberReview_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: DictionaryReviewRow row }) return;
        DictionaryReviewStore.Accept(row.From, row.To);
        // Accepting can change the dictionary, so the test result is recomputed. The lists redraw
        // through OnDictionaryChanged.
        UpdateTest();
    }

    private void DismissReview_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: DictionaryReviewRow row }) return;
        // Dismissing touches only the review list, so the test result is left as it is.
        DictionaryReviewStore.Dismiss(row.From, row.To);
    }

    // The try-it box: what the dictionary turns a typed phrase into, using the live
    // config.
    private void UpdateTest()
    {
        var phrase = TestBox.Text ?? "";
        if (string.IsNullOrWhiteSpace(phrase))
        {
            TestResult.Text = "Type a phrase to test.";
            return;
        }
        // Config and dictionary are reloaded on every call, so the result reflects the current
        // saved state.
        var post = TranscriptPost.Apply(phrase, VoiceConfig.Load(), DictionaryStore.Load());
        // A phrase that cleanup reduces to nothing shows a placeholder instead of a blank line.
        TestResult.Text = string.IsNullOrEmpty(post.Text) ? "(empty after cleanup)" : post.Text;
    }

    // The add form takes the whole page while open, the list otherwise.
    private void SetFormOpen(bool open)
    {
        AddFormScroll.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        ListCard.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
    }
}
