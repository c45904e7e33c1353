/*
 * Lists, searches, adds, edits and deletes snippets that pair a spoken cue with literal expansion
 * text, and previews how a test phrase comes out of transcript post-processing. SnippetRow wraps
 * each stored entry for the list and gives it a one-line preview. The page listens to
 * SnippetStore.Changed only while it is loaded, and it moves list refreshes onto the UI thread.
 * Adding and editing share one form: _editingCue tells Save whether it is creating a snippet or
 * renaming one. Save and Delete both rerun the test phrase through TranscriptPost.Apply.
 */
using MelveLia.Voice.Core;
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelveLia.Voice.App.Views;

/// <summary>
/// One snippet row for the list. Carries the raw Expansion and a one-line Preview
/// for display — a multi-line expansion collapses to its first line so the row
/// stays single-height.
/// </summary>
public sealed class SnippetRow
{
    public string Cue { get; init; } = "";
    public string Expansion { get; init; } = "";
    public string Preview
    {
        get
        {
            // CRLF and lone CR are turned into LF first, so one IndexOf finds the first line break
            // whatever style the text uses.
            string p = (Expansion ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
            int nl = p.IndexOf('\n');
            string first = nl < 0 ? p : p.Substring(0, nl);
            // The 80-character cap wins over the line-break marker. A 100-character first line
            // becomes 80 characters plus "…". "Hi\nthere" becomes "Hi …". A single short line
            // comes back unchanged.
            return first.Length > 80 ? first.Substring(0, 80) + "…" : (nl >= 0 ? first + " …" : first);
        }
    }
}

/// <summary>
/// Snippets page: spoken cue + literal expansion. Saving updates SnippetStore and
/// refreshes the list and the test result.
/// </summary>
public sealed partial class SnippetsPage : Page
{
    private readonly UndoBar _undo;
    private readonly ListFocus _focus;
    /// <summary>
    /// Holds the stored cue of the snippet loaded by Edit; null means the form creates a new
    /// snippet. Save uses it to drop the old entry after a rename, and Delete closes the form when
    /// it matches.
    /// </summary>
    private string? _editingCue;

    public SnippetsPage()
    {
        InitializeComponent();
        _undo = new UndoBar(UndoInfoBar, SnippetList, "Undo delete");
        _focus = new ListFocus(SnippetList, AddButton);
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The page is subscribed between Loaded and Unloaded, so it receives change notifications
        // only while it is shown.
        SnippetStore.Changed += OnSnippetsChanged;
        Refresh();
        UpdateTest();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        SnippetStore.Changed -= OnSnippetsChanged;
        _undo.Dismiss(false);
    }

    private void OnSnippetsChanged(object? sender, EventArgs e)
    {
        // Changed may be raised off the UI thread. Refresh touches controls, so it runs directly
        // only when this thread has dispatcher access; otherwise it is posted to the page's queue.
        if (DispatcherQueue.HasThreadAccess) Refresh();
        else UiQueue.Post(DispatcherQueue, Refresh);
    }

    private void Search_Changed(object sender, TextChangedEventArgs e) => Refresh();
    private void Test_Changed(object sender, TextChangedEventArgs e) => UpdateTest();

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        _editingCue = null;
        FormTitle.Text = "New snippet";
        CueBox.Text = "";
        ExpansionBox.Text = "";
        ShowFormError(null);
        SetFormOpen(true);
        CueBox.Focus(FocusState.Programmatic);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        _editingCue = null;
        CueBox.Text = "";
        ExpansionBox.Text = "";
        ShowFormError(null);
        FormTitle.Text = "New snippet";
        SetFormOpen(false);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // A cue that normalizes to an empty string is rejected below, and the form stays open.
        string cue = SnippetStore.NormalizeCue(CueBox.Text);
        // Expansion is kept as typed, including its newlines.
        string expansion = ExpansionBox.Text ?? "";
        if (cue.Length == 0)
        {
            ShowFormError("Spoken cue is required.");
            CueBox.Focus(FocusState.Programmatic);
            return;
        }
        try
        {
            // A false result keeps the form open with the error and skips the refresh, and a
            // renamed snippet keeps its old cue.
            if (!SnippetStore.Upsert(cue, expansion))
            {
                ShowFormError("Could not save that cue.");
                return;
            }
            // The old entry is removed only when the cue was renamed and the new one is saved. A
            // change in case alone compares equal here, so Upsert alone overwrites that entry and
            // no second copy is left behind.
            if (_editingCue is not null && _editingCue.Length > 0 &&
                !string.Equals(_editingCue, cue, StringComparison.OrdinalIgnoreCase))
                SnippetStore.Remove(_editingCue);
            // Only the cue and the expansion length are logged, not the expansion text.
            VoiceLog.Write($"snippet save cue={cue} chars={expansion.Length}");
            _editingCue = null;
            FormTitle.Text = "New snippet";
            CueBox.Text = "";
            ExpansionBox.Text = "";
            ShowFormError(null);
            SetFormOpen(false);
            Refresh();
            UpdateTest();
        }
        catch (Exception ex)
        {
            VoiceLog.Write("snippet save failed", ex);
            ShowFormError("Save failed: " + ex.Message);
        }
    }

    private void ShowFormError(string? message)
    {
        // A null or empty message collapses the error line so it takes no space in the form.
        if (string.IsNullOrEmpty(message)) { FormError.Text = ""; FormError.Visibility = Visibility.Collapsed; return; }
        FormError.Text = message;
        FormError.Visibility = Visibility.Visible;
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        // Each row's button carries its cue in Tag; a sender without a string Tag is ignored.
        if (sender is Button b && b.Tag is string cue) Edit(cue);
    }

    private void More_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not string cue) return;
        RowMenu.ShowFrom(b, Menu(cue, b));
    }

    private void SnippetList_ContextRequested(UIElement sender, ContextRequestedEventArgs e)
    {
        var item = RowMenu.ItemFor(e);
        if (item?.Content is not SnippetRow row) return;
        RowMenu.ShowAt(item, e, Menu(row.Cue, item));
    }

    /// <summary>
    /// The More button and the row context menu share these two groups of one command each. The
    /// closures capture the cue and the anchor element, so Delete can restore focus near that row.
    /// </summary>
    private IReadOnlyList<IReadOnlyList<AppMenuFlyout.Command>> Menu(string cue, FrameworkElement from) =>
    [
        [new("Edit", "Edit", true, () => Edit(cue))],
        [new("Remove", "Delete", true, () => Delete(cue, from), IsDanger: true)],
    ];

    private void Edit(string cue)
    {
        if (string.IsNullOrWhiteSpace(cue)) return;
        // The stored entry is looked up case-insensitively, so the form shows the stored spelling
        // and current expansion. A cue that no longer exists does nothing.
        SnippetEntry? snippet = SnippetStore.List().FirstOrDefault(s => s.Cue.Equals(cue, StringComparison.OrdinalIgnoreCase));
        if (snippet is null) return;
        _editingCue = snippet.Cue;
        FormTitle.Text = "Edit snippet";
        CueBox.Text = snippet.Cue;
        ExpansionBox.Text = snippet.Expansion;
        SetFormOpen(true);
        ExpansionBox.Focus(FocusState.Programmatic);
    }

    private void Delete(string cue, FrameworkElement? from)
    {
        if (string.IsNullOrWhiteSpace(cue)) return;
        string key = SnippetStore.NormalizeCue(cue);
        // The entry is captured before removal, matched on its normalized cue, so undo can re-add
        // it with its exact cue and expansion.
        SnippetEntry? removed = SnippetStore.List().FirstOrDefault(s =>
            SnippetStore.NormalizeCue(s.Cue).Equals(key, StringComparison.OrdinalIgnoreCase));
        // The focus spot is recorded while the row still exists in the list.
        ListFocus.Spot spot = _focus.Find(from);
        // Undo is offered only when Remove reports success and the entry was found beforehand.
        if (SnippetStore.Remove(cue) && removed is not null)
        {
            _focus.AfterLeaving(spot);
            _undo.Show(NoticeName.Quote(removed.Cue, "Snippet") + " deleted",
                () =>
                {
                    // Undo re-adds the entry through Upsert, then moves focus back to the row
                    // whose cue matches, ignoring case.
                    SnippetStore.Upsert(removed.Cue, removed.Expansion);
                    _focus.AfterReturning(spot, r => r is SnippetRow row &&
                        row.Cue.Equals(removed.Cue, StringComparison.OrdinalIgnoreCase));
                },
                null, "Undo");
        }
        // Deleting the snippet that is open in the form also closes the form and clears its rename
        // target.
        if (string.Equals(_editingCue, cue, StringComparison.OrdinalIgnoreCase))
        {
            _editingCue = null;
            SetFormOpen(false);
        }
        UpdateTest();
    }

    private void Refresh()
    {
        // An empty query shows every snippet. Otherwise a row matches when its cue or expansion
        // contains the query, ignoring case under the current culture; for example, "addr" matches
        // the cue "Address".
        string q = (SearchBox.Text ?? "").Trim();
        var rows = SnippetStore.List()
            .Select(e => new SnippetRow { Cue = e.Cue, Expansion = e.Expansion })
            .Where(row => q.Length == 0
                          || row.Cue.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                          || row.Expansion.Contains(q, StringComparison.CurrentCultureIgnoreCase))
            .ToArray();
        // The empty-state text tells apart having no snippets at all from having no matches for
        // the search.
        EmptyState.Text = q.Length == 0 ? "No snippets yet." : "No matching snippets.";
        EmptyState.Visibility = rows.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        SnippetList.ItemsSource = rows;
    }

    private void UpdateTest()
    {
        string input = TestBox.Text ?? "";
        if (string.IsNullOrWhiteSpace(input))
        {
            TestResult.Text = "Type a phrase to test.";
            return;
        }
        // Config, dictionary and snippets are loaded again on every call, so the preview reflects
        // changes that were just saved. The call runs on each keystroke in the test box.
        VoiceConfig cfg = VoiceConfig.Load();
        IReadOnlyList<DictionaryEntry> dictionary = DictionaryStore.Load();
        IReadOnlyList<SnippetEntry> snippets = SnippetStore.Load();
        var result = TranscriptPost.Apply(input, cfg, dictionary, snippets);
        // An empty result gets a placeholder, so it is visible that cleanup removed all of the
        // text.
        TestResult.Text = string.IsNullOrEmpty(result.Text) ? "(empty after cleanup)" : result.Text;
    }

    private void SetFormOpen(bool open)
    {
        // The form and the list card are never shown together; opening one hides the other.
        AddFormScroll.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        ListCard.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
    }
}
