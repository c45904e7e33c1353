using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using MelveLia.Voice.Core;
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.History;
using MelveLia.Voice.Core.Insert;
using MelveLia.Voice.Core.Text;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.System;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;
using Windows.UI.Core;

namespace MelveLia.Voice.App.Views;

public sealed partial class HistoryPage : Page
{
    // Typing a search filter and stopping for a moment becomes one rebuild,
    // instead of one full rebuild per keystroke.
    private static readonly TimeSpan SearchDebounce = TimeSpan.FromMilliseconds(200);

    private readonly ObservableCollection<ActivityRow> _rows = new();
    private readonly UndoBar _undo;
    private readonly ListFocus _focus;
    private DispatcherQueueTimer? _searchTimer;
    private readonly HashSet<DateTimeOffset> _detailsOpen = [];
    private DateTimeOffset? _editingAt;
    private string? _editingText;
    private string? _draft;
    private DateTimeOffset? _suggestAt;
    private string? _suggestText;
    private string? _suggestFrom;
    private string? _suggestTo;
    private bool _enhancing;
    private DateTimeOffset? _enhancingAt;
    private DateTimeOffset? _showOriginalAt;
    private string _aliasFrom = "";
    private string _aliasTo = "";
    private DateTimeOffset? _aliasAt;
    private DateTimeOffset? _pinAt;
    private double? _pinY;
    private int _pinTries;
    private bool _releasePin;

    public HistoryPage()
    {
        InitializeComponent();
        _undo = new UndoBar(UndoInfoBar, EntryList, "Undo delete");
        _focus = new ListFocus(EntryList, SearchBox);
        EntryList.ItemsSource = _rows;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        HistoryStore.Changed += OnHistoryChanged;
        // The history setting is read only when the page loads, so a change made elsewhere shows
        // on the next visit.
        HistoryOffHint.Visibility = VoiceConfig.Load().HistoryEnabled ? Visibility.Collapsed : Visibility.Visible;
        ClearPin();
        Refresh();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        HistoryStore.Changed -= OnHistoryChanged;
        _searchTimer?.Stop();
        StopEdit();
        ClearAliasForm();
        _undo.Dismiss();
    }

    // A dictation finished while this page is open: bring the list back up to date by itself,
    // so the new entry shows without trailing behind searches or scroll. Jumps to the top only
    // if the list is at the top already; editing is never interrupted.
    private void OnHistoryChanged(object? sender, EventArgs e)
    {
        // While a take is being edited or enhanced, a store change is ignored so a rebuild does
        // not close the editor or drop the spinner row. The next Refresh, from Save, Cancel or the
        // end of the enhance, picks up the change.
        if (_editingAt is not null || _enhancing) return;
        if (DispatcherQueue.HasThreadAccess) RefreshFromStore();
        else UiQueue.Post(DispatcherQueue, RefreshFromStore);
    }

    private void RefreshFromStore()
    {
        // New rows arrive at the top. At the top of the list anchoring is switched off so the
        // newest one appears directly below the date header. Anywhere else it stays on: a card
        // arriving out of sight must not move the list under the hands.
        var atTop = ListScroll() is not { } scroll || scroll.VerticalOffset < 1;
        if (EntryList.ItemsPanelRoot is ItemsStackPanel panel)
            panel.ItemsUpdatingScrollMode = atTop ? ItemsUpdatingScrollMode.KeepScrollOffset : ItemsUpdatingScrollMode.KeepItemsInView;
        // Any anchor from an earlier action is dropped, because the new row at the top shifts
        // every position it recorded.
        ClearPin();
        Refresh();
        if (atTop)
        {
            // Layout must run before ChangeView so the scroller already knows the extent that
            // includes the new rows. Otherwise it would scroll against the old size.
            EntryList.UpdateLayout();
            ListScroll()?.ChangeView(null, 0, null, true);
        }
    }

    // What the Capture column shows for one row. Rows without a capture status
    // fall back to the delivery status.
    private static string? CaptureLabelFor(HistoryEntry e)
    {
        if (string.Equals(e.CaptureStatus, "ok", StringComparison.OrdinalIgnoreCase))
            return string.IsNullOrEmpty(e.CaptureList) ? "Task" : "Task · " + e.CaptureList;
        if (string.Equals(e.CaptureStatus, "queued", StringComparison.OrdinalIgnoreCase))
            return "Queued for MelveLia";
        if (string.Equals(e.CaptureStatus, "not_added", StringComparison.OrdinalIgnoreCase))
            return string.IsNullOrEmpty(e.CaptureReason) ? "Not added" : "Not added · " + e.CaptureReason;
        return HistoryStore.InsertLabel(e);
    }

    private void Refresh(bool resetScroll = false)
    {
        // Stopping the timer here keeps a pending search tick from running a second rebuild right
        // after this one.
        _searchTimer?.Stop();
        var rows = HistoryStore.Search(SearchBox.Text).Select(e =>
        {
            var enhancing = _enhancingAt == e.Timestamp;
            var enhanced = e.EnhancedAt is not null;
            // A trimmed empty raw text counts as having no original, so no original line or badge
            // hint is shown.
            var raw = (e.RawText ?? "").Trim();
            var display = HistoryStore.DisplayText(e);
            return new ActivityRow
            {
                Snippet = display,
                Timestamp = e.Timestamp,
                Editing = _editingAt == e.Timestamp && _editingText == display,
                Enhancing = enhancing,
                ShowOriginal = enhanced && _showOriginalAt == e.Timestamp && raw.Length > 0,
                OriginalText = raw.Length > 0 ? "Original: " + raw : "",
                EnhancedLabel = TakeDetails.BadgeLabel(e)!,
                EnhancedTip = (string.IsNullOrEmpty(e.EnhanceEngine)
                    ? "Rewritten on this PC."
                    : $"Rewritten on this PC ({e.EnhanceEngine}).")
                    + (raw.Length > 0 ? " Click to show the original transcript." : ""),
                SuggestFrom = _suggestAt == e.Timestamp && _suggestText == display ? _suggestFrom ?? "" : "",
                SuggestTo = _suggestAt == e.Timestamp && _suggestText == display ? _suggestTo ?? "" : "",
                CaptureLabel = CaptureLabelFor(e)!,
                RawText = string.IsNullOrEmpty(e.RawText) ? e.Text : e.RawText!,
                AliasForm = _aliasAt == e.Timestamp,
                AliasFrom = _aliasAt == e.Timestamp ? _aliasFrom : "",
                AliasTo = _aliasAt == e.Timestamp ? _aliasTo : "",
                DetailsText = string.Join("\n", TakeDetails.Lines(e)),
                DetailsOpen = _detailsOpen.Contains(e.Timestamp),
                Meta = $"{HistoryStore.FormatWhen(e.Timestamp)} · {HistoryStore.FormatWordCount(e.WordCount)} · {HistoryStore.FormatModel(e.Model)}"
                       + (HistoryStore.AppLabel(e) is { } app ? " · " + app : "")
                       + (e.DictionaryHits.Count > 0 ? " · dict " + e.DictionaryHits.Count : "")
                       + (enhancing ? " · Enhancing…" : "")
            };
        }).ToArray();
        // The empty message depends on whether a filter is active, and it is shown only when no
        // rows match.
        EmptyState.Text = string.IsNullOrWhiteSpace(SearchBox.Text) ? "No recordings yet." : "No matching transcripts.";
        EmptyState.Visibility = rows.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Rows are matched by Timestamp, so the timestamp acts as the row identity. Rows whose
        // content is unchanged keep their existing containers, and that keeps pinning and focus
        // steady.
        ListSync.Apply(_rows, rows, r => r.Timestamp, (a, b) => a.SameContent(b));
        if (resetScroll)
        {
            ClearPin();
            ListScroll()?.ChangeView(null, 0, null, true);
        }
        else if (_pinAt is not null)
        {
            // An action just anchored a row. After the rebuild and after another moment, once the
            // list has laid itself out again, bring that row back to the exact spot it held.
            UiQueue.Post(DispatcherQueue, RestorePin);
        }
    }

    // Toggles the original transcript for an enhanced entry.
    private void EnhancedBadge_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: ActivityRow row }) return;
        PinRow(sender as FrameworkElement);
        _releasePin = true;
        // Only one entry can show its original at a time. Clicking the same badge again hides it.
        _showOriginalAt = _showOriginalAt == row.Timestamp ? null : row.Timestamp;
        Refresh();
    }

    // Shows or hides the details row for one entry.
    private void Details_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: ActivityRow row }) return;
        // The expander moves the rows below by the height of the panel; the clicked one is
        // remembered and held on the spot until the list (and the scroll above it) have caught up.
        PinRow(sender as FrameworkElement);
        _releasePin = true;
        // Remove returns false when the entry was not open, so this one line toggles the details.
        if (!_detailsOpen.Remove(row.Timestamp)) _detailsOpen.Add(row.Timestamp);
        Refresh();
    }

    // Clears the anchor when the list is rebuilt from scratch (a new entry, an emptied search).
    private void ClearPin()
    {
        _pinAt = null;
        _pinY = null;
        _releasePin = false;
    }

    // Anchors the history row that holds `start`: where it sits on screen right now. Called when
    // a row changes height in place (expanding details, marking it enhanced), so the same take
    // keeps its place instead of the whole list reflowing. Finds the item container by walking up.
    private void PinRow(FrameworkElement? start)
    {
        _pinTries = 0;
        _releasePin = false;
        var border = RowBorder(start);
        var scroll = ListScroll();
        if (border?.DataContext is not ActivityRow row || scroll is null)
        {
            _pinAt = null;
            _pinY = null;
            return;
        }
        _pinAt = row.Timestamp;
        // The position is taken relative to the ScrollViewer, not the window. RestorePin measures
        // the same way, so the two values can be compared directly.
        _pinY = border.TransformToVisual(scroll).TransformPoint(new Point(0, 0)).Y;
    }

    // Puts the pinned row back where it was. Runs after the rebuild; if the list has not laid the
    // container out yet, retries a few times before giving up, so a slow render cannot strand the view.
    private void RestorePin()
    {
        if (_pinAt is not { } at) return;
        if (EntryList.ItemsSource is not IReadOnlyList<ActivityRow> rows) return;
        var row = rows.FirstOrDefault(r => r.Timestamp == at);
        if (row is null) { ReleasePinIfDone(); return; }
        EntryList.UpdateLayout();
        if (EntryList.ContainerFromItem(row) is not FrameworkElement border)
        {
            // In a virtualized list an off-screen row has no container. ScrollIntoView realizes
            // it, and the restore is posted again. The counter allows four retries; on the fifth
            // miss the pin is given up.
            if (_pinTries++ < 4) { EntryList.ScrollIntoView(row); UiQueue.Post(DispatcherQueue, RestorePin); }
            else ReleasePinIfDone();
            return;
        }
        if (ListScroll() is not { } scroll || _pinY is not { } y) { ReleasePinIfDone(); return; }
        var nowY = border.TransformToVisual(scroll).TransformPoint(new Point(0, 0)).Y;
        // The scroll moves by however far the row drifted. For example, a row pinned at y=120 that
        // now sits at y=180 adds 60 to the offset, which puts it back at 120.
        var wanted = scroll.VerticalOffset + (nowY - y);
        // A row that drifted up near the top of the content would ask for a negative offset, so
        // the offset is held at zero.
        if (wanted < 0) wanted = 0;
        scroll.ChangeView(null, wanted, null, true);
        ReleasePinIfDone();
    }

    // The pin is dropped once its job is done, so a later refresh (the next search, say) does not
    // scroll back to a row that is no longer relevant.
    private void ReleasePinIfDone()
    {
        // PinRow clears _releasePin, and callers set it again only when the pin is single-use.
        // During an enhance the flag stays false until the finally block, so the pin survives both
        // rebuilds.
        if (_releasePin) ClearPin();
    }

    private static TextBox? FindSnippetBox(DependencyObject? start)
    {
        var border = RowBorder(start);
        return border is null ? null : FindTaggedTextBox(border, "snippet");
    }

    private static TextBox? FindTaggedTextBox(DependencyObject parent, string tag)
    {
        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is TextBox { Tag: string t } box && t == tag) return box;
            if (FindTaggedTextBox(child, tag) is { } found) return found;
        }
        return null;
    }

    private static Border? RowBorder(DependencyObject? start)
    {
        var node = start;
        while (node is not null)
        {
            if (node is Border { DataContext: ActivityRow } border) return border;
            node = VisualTreeHelper.GetParent(node);
        }
        return null;
    }

    private ScrollViewer? ListScroll() => FindScroll(EntryList);

    private static ScrollViewer? FindScroll(DependencyObject parent)
    {
        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is ScrollViewer scroll) return scroll;
            if (FindScroll(child) is { } found) return found;
        }
        return null;
    }

    // Status line for the Enhance action.
    private void ShowEnhanceHint(string text)
    {
        EnhanceHint.Text = text;
        EnhanceHint.Visibility = Visibility.Visible;
        EnhanceDownloadButton.Visibility = Visibility.Collapsed;
    }

    private void ShowEnhanceDownloadOffer()
    {
        ShowEnhanceHint("Enhance runs on this PC with a small AI model: about 3 to 4 GB, downloaded once, works offline after that.");
        EnhanceDownloadButton.Visibility = Visibility.Visible;
    }

    // Starts the on-device model download; the hint points to where its progress is shown.
    private void EnhanceDownload_Click(object sender, RoutedEventArgs e)
    {
        VoiceLog.Write("history enhance download");
        App.Current.StartRewriteDownload();
        ShowEnhanceHint("Downloading the on-device model. Progress is in Settings → Cleanup & AI, under On-device AI rewrite.");
    }

    // The overflow button on a row; keyboard context menu and right click reach
    // the same menu through ContextRequested.
    private void More_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement el && el.DataContext is ActivityRow row)
            RowMenu.ShowFrom(el, TakeMenu(el, row));
    }

    private void EntryList_ContextRequested(UIElement sender, ContextRequestedEventArgs e)
    {
        var item = RowMenu.ItemFor(e);
        // A row in edit mode gets no context menu, so commands cannot act on a take that is
        // mid-edit.
        if (item?.ContentTemplateRoot is not FrameworkElement el || el.DataContext is not ActivityRow row || row.Editing) return;
        RowMenu.ShowAt(item, e, TakeMenu(el, row));
    }

    // The row actions, grouped. The menu commands carry no parameter, so the clicked row is
    // read from the source the menu was anchored to, exactly like the button handlers.
    private IReadOnlyList<IReadOnlyList<AppMenuFlyout.Command>> TakeMenu(FrameworkElement source, ActivityRow row)
    {
        // One RoutedEventArgs instance is shared by all commands. The handlers read only the
        // sender.
        var args = new RoutedEventArgs();
        return new[]
        {
            (IReadOnlyList<AppMenuFlyout.Command>)new[]
            {
                new AppMenuFlyout.Command("Copy", "Copy", row.Snippet.Length > 0,
                    () => Copy_Click(source, args), false),
                new AppMenuFlyout.Command("Edit", "Edit", !row.Enhancing,
                    () => Edit_Click(source, args), false),
                new AppMenuFlyout.Command("Enhance", "Enhance", !_enhancing,
                    () => Enhance_Click(source, args), false),
                new AppMenuFlyout.Command("Send to MelveLia", "Send", true,
                    () => SendMelveLia_Click(source, args), false)
            },
            new[] { new AppMenuFlyout.Command("Add alias", "Dictionary", true,
                () => AddAlias_Click(source, args), false) },
            new[] { new AppMenuFlyout.Command("Delete", "Delete", true,
                () => Delete_Click(source, args), true) }
        };
    }

    private void SendMelveLia_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: ActivityRow row }) return;
        // Sending prefers the raw transcript over the displayed text and falls back to the snippet
        // only when there is no raw text.
        App.Current.Capture?.SendHistory(string.IsNullOrEmpty(row.RawText) ? row.Snippet : row.RawText);
    }

    private void AddAlias_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: ActivityRow row }) return;
        // Text selected in the snippet box, if any, is passed along to choose the trigger. A null
        // result means there is nothing to alias, and no form opens.
        var selected = FindSnippetBox(sender as DependencyObject)?.SelectedText;
        var from = HistoryAlias.Trigger(row.Snippet, selected);
        if (from is null) return;
        _aliasAt = row.Timestamp;
        _aliasFrom = from;
        _aliasTo = "";
        Refresh();
    }

    private void AliasFrom_Changed(object sender, TextChangedEventArgs e)
    {
        if (sender is TextBox box) _aliasFrom = box.Text ?? "";
    }

    private void AliasTo_Changed(object sender, TextChangedEventArgs e)
    {
        if (sender is TextBox box) _aliasTo = box.Text ?? "";
    }

    private void AliasSave_Click(object sender, RoutedEventArgs e)
    {
        var from = (_aliasFrom ?? "").Trim();
        var to = (_aliasTo ?? "").Trim();
        if (from.Length == 0 || to.Length == 0) return;
        // The alias maps the spoken form (from) to the written form (to). Both values are trimmed
        // and must not be empty.
        var added = DictionaryStore.AddAliases(to, [from], null);
        VoiceLog.Write("history alias added=" + added);
        ClearAliasForm();
        Refresh();
    }

    private void AliasCancel_Click(object sender, RoutedEventArgs e)
    {
        ClearAliasForm();
        Refresh();
    }

    private void ClearAliasForm()
    {
        _aliasAt = null;
        _aliasFrom = "";
        _aliasTo = "";
    }

    private void Search_Changed(object sender, TextChangedEventArgs e)
    {
        StopEdit();
        ClearAliasForm();
        // A new search invalidates any anchored row, since the list it pointed into is being
        // replaced.
        ClearPin();
        if (_searchTimer is null)
        {
            _searchTimer = DispatcherQueue.CreateTimer();
            _searchTimer.Interval = SearchDebounce;
            _searchTimer.IsRepeating = false;
            // The timer is created once, does not repeat, and each tick resets the list to the top
            // because the filtered set is new.
            _searchTimer.Tick += (_, _) => Refresh(resetScroll: true);
        }
        // Restart on every keystroke: the filter applies SearchDebounce after typing pauses.
        _searchTimer.Stop();
        _searchTimer.Start();
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: ActivityRow row }) return;
        _editingAt = row.Timestamp;
        _editingText = row.Snippet;
        _draft = row.Snippet;
        ClearSuggest();
        Refresh();
        // The call runs at low priority so the rebuilt row, and its now-visible editor, exist
        // before focus is attempted.
        UiQueue.Post(DispatcherQueue, DispatcherQueuePriority.Low, FocusEditor);
    }

    private void FocusEditor()
    {
        if (VisibleEditor(EntryList) is not { } box) return;
        // Editor_Loaded may already have focused the editor. Focusing it again would call
        // SelectAll a second time and undo any caret move the user made in between.
        if (box.FocusState != FocusState.Unfocused) return;
        box.Focus(FocusState.Programmatic);
        box.SelectAll();
    }

    private static TextBox? VisibleEditor(DependencyObject parent)
    {
        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is TextBox { Tag: "editor" } box && box.Visibility == Visibility.Visible) return box;
            if (VisibleEditor(child) is { } found) return found;
        }
        return null;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: ActivityRow row }) return;
        CommitEdit(row);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => CancelEdit();

    private void Editor_Loaded(object sender, RoutedEventArgs e)
    {
        // Every row template holds an editor, and most of them are collapsed. Only the visible one
        // takes focus.
        if (sender is not TextBox box || box.Visibility != Visibility.Visible) return;
        box.Focus(FocusState.Programmatic);
        box.SelectAll();
    }

    private void Editor_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is TextBox box) _draft = box.Text;
    }

    private void Editor_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Escape)
        {
            // Escape is marked handled so it cancels only the edit and does not reach anything
            // outside the editor.
            e.Handled = true;
            CancelEdit();
        }
        else if (e.Key == VirtualKey.Enter && sender is TextBox
                 && InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control)
                    .HasFlag(CoreVirtualKeyStates.Down))
        {
            e.Handled = true;
            if (sender is FrameworkElement { DataContext: ActivityRow row })
                CommitEdit(row);
        }
    }

    // Rewrites one history entry with the on-device model: fillers, repeats, punctuation.
    private async void Enhance_Click(object sender, RoutedEventArgs e)
    {
        // Only one enhance runs at a time. _enhancing also makes OnHistoryChanged skip its refresh
        // until the enhance ends.
        if (_enhancing || sender is not FrameworkElement { DataContext: ActivityRow row } || string.IsNullOrEmpty(row.Snippet)) return;
        var cfg = VoiceConfig.Load();
        var mode = ContextMode.Default;
        var effective = mode.Overlay(cfg);
        var rewriter = App.Current.Rewriter;
        if (!RewriteModelStore.IsReady() || rewriter is null)
        {
            VoiceLog.Write("history enhance skipped, no-model");
            if (RewriteDownload.IsDownloading)
                ShowEnhanceHint("The on-device model is still downloading. Try Enhance again when it finishes.");
            else
                ShowEnhanceDownloadOffer();
            return;
        }
        // Lists are not rewritten here, and neither are takes that are too short or carry
        // URLs, emails, addresses or paths.
        if (!LocalRewritePolicy.CanRewrite(row.Snippet, false))
        {
            VoiceLog.Write("history enhance skipped, not-rewritable");
            ShowEnhanceHint("Enhance works on a single paragraph of at least four words, not on paths, emails or multi-line takes.");
            return;
        }
        if (!LocalRewriteGate.NeedsRewrite(row.Snippet))
        {
            VoiceLog.Write("history enhance skipped, looks clean");
            ShowEnhanceHint("This take already looks clean. Enhance fixes fillers, repeats and punctuation and leaves your wording alone.");
            return;
        }
        // The row, its timestamp and its text are copied out before the await, because Refresh
        // replaces the ActivityRow instances while the model is running.
        var originalChars = row.Snippet.Length;
        var at = row.Timestamp;
        var snippet = row.Snippet;
        // Anchor this exact card on screen before the in-place rebuild, so marking it
        // enhanced does not jump the whole list away.
        PinRow(sender as FrameworkElement);
        _enhancingAt = at;
        _enhancing = true;
        ShowEnhanceHint("Enhancing…");
        Refresh();
        try
        {
            VoiceLog.Write($"history enhance start chars={originalChars}");
            var outcome = await LocalRewritePipeline.ApplyWithOutcomeAsync(
                snippet, effective, mode, false, rewriter, CancellationToken.None, true, "history");
            var raw = outcome.Text;
            if (string.IsNullOrWhiteSpace(raw))
            {
                VoiceLog.Write("history enhance empty, keeping original");
                ShowEnhanceHint("Enhance returned empty. Original kept.");
                return;
            }
            var enhanced = raw.Trim();
            if (string.Equals(enhanced, snippet, StringComparison.Ordinal))
            {
                VoiceLog.Write("history enhance unchanged");
                ShowEnhanceHint("Enhance did not change the take. Original kept.");
                return;
            }
            // Keeps the row in place, marks it enhanced and records the engine that rewrote it.
            if (!HistoryStore.Update(at, snippet, enhanced, true, outcome.EngineLabel))
            {
                VoiceLog.Write("history enhance failed, row changed");
                ShowEnhanceHint("That row changed. Original kept.");
                return;
            }
            // Clipboard failures are only logged. The entry has already been saved, so the enhance
            // still counts as done.
            try
            {
                var pkg = new DataPackage();
                pkg.SetText(enhanced);
                Clipboard.SetContent(pkg);
            }
            catch (Exception clip) { VoiceLog.Write("history enhance copy", clip); }
            VoiceLog.Write($"history enhance ok {originalChars}→{enhanced.Length}");
            ShowEnhanceHint($"Enhanced and copied ({originalChars} → {enhanced.Length} characters).");
        }
        catch (OperationCanceledException)
        {
            VoiceLog.Write("history enhance timeout");
            ShowEnhanceHint("Enhance timed out. Original kept. Try again.");
        }
        catch (Exception ex)
        {
            VoiceLog.Write("history enhance failed", ex);
            ShowEnhanceHint("Enhance failed. Original kept.");
        }
        finally
        {
            // The finally block also runs on the early returns for empty or unchanged output, so
            // the spinner is always cleared and the list always rebuilt.
            _enhancingAt = null;
            _enhancing = false;
            // The spinner row returns to its text height, so release the pin once the
            // list has laid itself out again.
            _releasePin = true;
            Refresh();
        }
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: ActivityRow row } || string.IsNullOrEmpty(row.Snippet)) return;
        try
        {
            var pkg = new DataPackage();
            pkg.SetText(row.Snippet);
            Clipboard.SetContent(pkg);
            VoiceLog.Write($"history copied chars={row.Snippet.Length}");
        }
        catch (Exception ex) { VoiceLog.Write("history copy", ex); }
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: ActivityRow row }) return;
        if (_suggestAt == row.Timestamp) ClearSuggest();
        if (_aliasAt == row.Timestamp) ClearAliasForm();
        // The full entry is fetched before removal, because undo needs the whole record to restore
        // it.
        var removed = HistoryStore.Find(row.Timestamp, row.Snippet);
        // The focus spot is found while the row still exists in the tree, since afterwards there
        // is nothing left to walk from.
        var spot = _focus.Find(sender as DependencyObject);
        // If the remove fails, no undo bar is shown and focus stays where it was.
        if (!HistoryStore.Remove(row.Timestamp, row.Snippet) || removed is null) return;
        _focus.AfterLeaving(spot);
        var title = NoticeName.Quote(removed.Text, "Transcript") + " deleted";
        _undo.Show(title, () =>
            {
                HistoryStore.Restore(removed);
                // History is newest first, so the restored entry lands exactly where it
                // was and its row comes back focused.
                _focus.AfterReturning(spot, r => r is ActivityRow a && a.Timestamp == removed.Timestamp);
            }, null, "Undo");
    }

    // Dictionary add from the transcript review: the clicked take's suggestion was
    // cached when the edit was saved, so accepting uses it as it was offered.
    private void Remember_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: ActivityRow row }) return;
        if (string.IsNullOrEmpty(row.SuggestFrom) || string.IsNullOrEmpty(row.SuggestTo)) return;
        var added = DictionaryReviewStore.Accept(row.SuggestFrom, row.SuggestTo);
        VoiceLog.Write($"dictionary from history {row.SuggestFrom}→{row.SuggestTo} added={added}");
        ClearSuggest();
        Refresh();
    }

    private void DismissSuggest_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: ActivityRow row }
            && !string.IsNullOrEmpty(row.SuggestFrom) && !string.IsNullOrEmpty(row.SuggestTo))
        {
            // The no is remembered, so the same correction is not offered again.
            DictionaryReviewStore.Dismiss(row.SuggestFrom, row.SuggestTo);
        }
        ClearSuggest();
        Refresh();
    }

    private void CommitEdit(ActivityRow row)
    {
        // _draft is null when nothing was typed, and then the unchanged snippet is saved.
        var current = _draft ?? row.Snippet;
        // Saving empty or whitespace-only text is refused, and the editor stays open.
        if (string.IsNullOrWhiteSpace(current)) return;
        var at = row.Timestamp;
        // The comparison text is the snippet as it was when editing began, so Update can detect a
        // concurrent change.
        var before = _editingText ?? row.Snippet;
        // Edit state is cleared before the store update so that whichever Refresh follows shows
        // the row in display mode.
        StopEdit();
        if (!HistoryStore.Update(at, before, current, false, null))
        {
            Refresh();
            return;
        }
        VoiceLog.Write($"history edited chars={current.Length}");
        // Offer the correction for the dictionary.
        DictionarySuggestion? suggestion = before.Equals(current, StringComparison.Ordinal)
            ? null
            : DictionarySuggest.FromEdit(before, current, DictionaryStore.Load());
        if (suggestion is { } s)
        {
            DictionaryReviewStore.Enqueue(s);
            _suggestAt = at;
            _suggestText = current;
            _suggestFrom = s.From;
            _suggestTo = s.To;
        }
        else ClearSuggest();
        Refresh();
    }

    private void ClearSuggest()
    {
        _suggestAt = null;
        _suggestText = null;
        _suggestFrom = null;
        _suggestTo = null;
    }

    private void CancelEdit()
    {
        StopEdit();
        Refresh();
    }

    private void StopEdit()
    {
        _editingAt = null;
        _editingText = null;
        _draft = null;
    }

    // A row pulses while it is being enhanced. Containers the list recycles get a new
    // item without being reloaded, so the row re-checks whenever its DataContext changes.
    private void HistoryRow_Loaded(object? sender, RoutedEventArgs e)
    {
        if (sender is not Border border) return;
        // Loaded can fire more than once for the same container. Removing the handler before
        // adding it keeps exactly one subscription.
        border.DataContextChanged -= HistoryRow_ContextChanged;
        border.DataContextChanged += HistoryRow_ContextChanged;
        TryStartPulse(border);
    }

    private void HistoryRow_ContextChanged(FrameworkElement sender, DataContextChangedEventArgs args)
    {
        if (sender is Border border) TryStartPulse(border);
    }

    // The border pulses only on the row the enhance is running for.
    private static void TryStartPulse(Border border)
    {
        // A recycled container may still run the pulse from its previous item. It is stopped and
        // the opacity reset before the new item is checked.
        if (border.Tag is Storyboard old)
        {
            old.Stop();
            border.Tag = null;
            border.Opacity = 1;
        }
        if (border.DataContext is ActivityRow { Enhancing: true })
        {
            border.BorderBrush = ThemeBrushes.Get("PineBrush");
            border.BorderThickness = new Thickness(2);
            border.CornerRadius = new CornerRadius(10);
            border.Background = ThemeBrushes.Get("ActiveBrush");
            var sb = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };
            var anim = new DoubleAnimation
            {
                From = 1,
                To = 0.62,
                Duration = new Duration(TimeSpan.FromMilliseconds(780)),
                AutoReverse = true,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            Storyboard.SetTarget(anim, border);
            Storyboard.SetTargetProperty(anim, "Opacity");
            sb.Children.Add(anim);
            // Tag holds the running storyboard, so the next check and Unloaded can stop it.
            border.Tag = sb;
            sb.Begin();
        }
        else
        {
            border.BorderBrush = ThemeBrushes.Get("HairlineBrush");
            border.BorderThickness = new Thickness(0, 0, 0, 1);
            border.CornerRadius = new CornerRadius(0);
            border.Background = null;
        }
    }

    private void HistoryRow_Unloaded(object? sender, RoutedEventArgs e)
    {
        if (sender is not Border border) return;
        border.DataContextChanged -= HistoryRow_ContextChanged;
        // The animation is stopped on unload so it does not keep running on a border that is no
        // longer in the tree.
        if (border.Tag is Storyboard sb) sb.Stop();
        border.Tag = null;
        border.Opacity = 1;
    }
}
