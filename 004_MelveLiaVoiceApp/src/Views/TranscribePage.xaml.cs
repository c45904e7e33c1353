/*
 * Lists audio transcription jobs kept by a store and a queue, and opens any finished one in place
 * as a readable, playable transcript. Refresh reloads the jobs, orders them and hands the ids that
 * pass the filter and search to an ItemsRepeater. RowFactory answers the repeater with cached rows
 * from _rows, and each row is rebuilt only when its signature string changes. Queue Changed events
 * are coalesced onto the UI thread into one Refresh. Opening a job swaps the list for a view with
 * one row per transcript line, highlighted by a 200 ms timer as the player moves. Edits go through
 * the queue and report back as notices or undo offers, and the subscriptions made on Loaded are
 * undone on Unloaded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MelveLia.Voice.App.Controls;
using MelveLia.Voice.Core;
using MelveLia.Voice.Core.Capture;
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.OAuth;
using MelveLia.Voice.Core.Text;
using MelveLia.Voice.Core.Transcribe;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace MelveLia.Voice.App.Views;

/// <summary>Transcribe: audio Voice has understood into text, on this PC. Files come in by adding, dragging or the context menu; each shows as it works. Finished ones can be read, played line by line from their words, renamed, and sent to MelveLia as a note. One page; transcripts drill in in place.</summary>
public sealed partial class TranscribePage : Page
{
    /// <summary>
    /// Plays the open job's file from a line's start time; FollowPlayback reads its Position, and
    /// its Stopped event is posted to the UI thread before the play button is reset.
    /// </summary>
    private readonly TranscriptPlayer _player = new();
    /// <summary>
    /// Runs only while audio plays: PlayLine and Resume start it, while Pause, StopPlayback and the
    /// player stopping end it. Each tick moves the highlight to the line being heard.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(200) };
    /// <summary>
    /// Built in the constructor over the list's scroll view; it carries undo offers for removed
    /// jobs and deleted lines, and one-line notices that have no undo.
    /// </summary>
    private readonly UndoBar _undo;
    /// <summary>
    /// Built rows cached by job id, so a row keeps its instance while the repeater scrolls and
    /// reorders. Refresh drops entries whose job has left the store.
    /// </summary>
    private readonly Dictionary<string, QueueRow> _rows = new(StringComparer.Ordinal);
    /// <summary>
    /// Searched on a worker thread from FindAsync and cleared on unload.
    /// </summary>
    private readonly TranscriptSearch _search = new();
    /// <summary>
    /// Kept index for index with _open.Lines: a gap line gets an entry with a null Root, so
    /// Highlight, BeginEditLine and RebuildLines can use a line's index directly. It stays empty
    /// for a transcript with no speech.
    /// </summary>
    private readonly List<LineRow> _lines = new();
    /// <summary>
    /// Null until the first Refresh, so jobs already present when the page opens never count as
    /// newly started.
    /// </summary>
    private HashSet<string> _knownIds;

    // The visible list is one sequence; rows come and go in place rather than the list being built again, so a file that finishes on the other side of the screen doesn't send the reader back to the top. _found is what the words matched, and narrows whatever choice is made behind it, not in place of it.
    private Dictionary<string, TranscribeJob> _byId = new(StringComparer.Ordinal);
    /// <summary>
    /// The jobs in display order; ShowRows walks this and the search runs over it.
    /// </summary>
    private List<TranscribeJob> _jobs = new();
    /// <summary>
    /// Null means no search is active; an empty set means a search that matched nothing.
    /// </summary>
    private HashSet<string> _found;
    /// <summary>
    /// Exactly what the repeater was last given as ItemsSource, so a realized element's index is
    /// also an index here.
    /// </summary>
    private List<string> _shownIds = new();
    /// <summary>
    /// Compared in Filters_SelectionChanged, so choosing the current filter again does nothing.
    /// </summary>
    private TranscribeFilter _filter;
    /// <summary>
    /// Generation counter for searches. FindAsync drops its result when the counter has moved on,
    /// and clearing the search or unloading moves it.
    /// </summary>
    private int _searchRun;
    /// <summary>
    /// Created on the first non-empty search text and reused as a one-shot 200 ms debounce.
    /// </summary>
    private DispatcherQueueTimer _searchTimer;

    /// <summary>
    /// Null while the page is not loaded, and also when the app has no transcribe controller; Queue
    /// follows it.
    /// </summary>
    private TranscribeController _controller;
    /// <summary>
    /// True from posting a refresh until the posted refresh starts, so a burst of queue changes
    /// posts only once.
    /// </summary>
    private bool _refreshQueued;

    // Set while a drag is over the page, so Voice can say it takes the files.
    private bool _dragging;

    // The transcript currently open, and which row of it is playing.
    private TranscribeJob _openJob;
    private Transcript _open;
    /// <summary>
    /// Index into _lines of the highlighted line, or -1 when none is lit.
    /// </summary>
    private int _playing = -1;
    /// <summary>
    /// Where the opened job sat in _shownIds when it was opened, or -1; ShowList falls back to this
    /// slot if the job has gone.
    /// </summary>
    private int _openIndex = -1;
    /// <summary>
    /// False while LoadOptions fills the controls, so the selection it makes there isn't taken as
    /// the user's choice and written back.
    /// </summary>
    private bool _optionsReady;
    /// <summary>
    /// One of the SaveOptions tags. It decides NotSent, whether the Send button shows and whether
    /// the attach switch is enabled.
    /// </summary>
    private string _saveMode = "auto";
    /// <summary>
    /// Id of the row focus last sat on; tabbing back into the list returns there. It is cleared
    /// when the list jumps to the top.
    /// </summary>
    private string _keyRowId;
    /// <summary>
    /// Bumped by every KeepFocusInList call, so only the latest pending focus restore acts.
    /// </summary>
    private int _focusPass;
    /// <summary>
    /// Tags must match the values the config stores; LoadOptions finds the stored mode by tag.
    /// </summary>
    private static readonly ChoiceOption[] SaveOptions =
    {
        new("Automatically", "auto",
            "Each transcript becomes a note in Transcriptions when it’s done."),
        new("After I review", "review",
            "Read and edit it first, then send it with Send to MelveLia."),
        new("Off", "off", "Transcripts stay on this PC."),
    };

    /// <summary>
    /// The item template is RowFactory, so the repeater never makes rows of its own and always gets
    /// the cached ones.
    /// </summary>
    public TranscribePage()
    {
        // Named controls exist only after this call, so everything below depends on it running
        // first.
        InitializeComponent();
        RowsHost.ItemTemplate = new RowFactory(this);

        // Rows come from a virtualised list, so the divider between them has to come from the list too. This reads where a row sits and draws there, never storing the index on the row, whose position changes as files arrive and go away.
        RowsHost.ElementPrepared += (_, e) =>
        {
            // The first shown row gets no top edge and every later one gets 1 px. For example,
            // element 0 gets a thickness of 0 and element 3 gets (0, 1, 0, 0).
            if (e.Element is Border row) row.BorderThickness = new Thickness(0, e.Index == 0 ? 0 : 1, 0, 0);
        };

        // Starts on the first filter, the same item ClearSearchAndFilter returns to.
        Filters.SelectedItem = Filters.Items[0];
        _undo = new UndoBar(UndoInfoBar, ListScroll, "Undo remove");
        _tick.Tick += (_, _) => FollowPlayback();
        // The player's Stopped event is posted onto the page's dispatcher before any control is
        // touched.
        _player.Stopped += (_, _) => UiQueue.Post(DispatcherQueue, OnPlaybackStopped);
        // Loaded and Unloaded pair up the queue subscriptions, so a page that is unloaded doesn't
        // keep refreshing.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Null whenever the page isn't loaded, so every queue action goes through this with a null
    /// check.
    /// </summary>
    private TranscribeQueue Queue => _controller?.Queue;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Taken fresh on each load, because OnUnloaded drops the reference.
        _controller = App.Current.Transcribe;
        if (_controller is not null)
        {
            _controller.Queue.Changed += OnQueueChanged;
            _controller.NoticeReady += OnNotice;
            // A notice raised while the page wasn't listening is taken once here and shown.
            if (_controller.TakePendingNotice() is { } state) ShowNotice(state);
        }
        // Options load before the first Refresh, so the rows' NotSent state is computed against
        // the stored save mode.
        LoadOptions();
        Refresh();

        // The list asks once, on opening, whether its notes still stand in MelveLia.
        Queue?.CheckNotesAsync();
    }

    private void LoadOptions()
    {
        _optionsReady = false;
        // Config is read once; the save mode and the attach switch both come from this snapshot.
        var config = VoiceConfig.Load();
        _saveMode = config.EffectiveTranscribeSave;
        // Preselects the card whose tag equals the stored mode.
        PickOne.Fill(SaveBox, ChoiceKind.Cards, SaveOptions, Array.FindIndex(SaveOptions, o => (string)o.Tag == _saveMode));
        AttachSwitch.IsOn = config.TranscribeAttachRecording;
        // Applied while _optionsReady is still false, so the control changes it makes don't write
        // to config.
        ApplySaveMode();
        _optionsReady = true;
    }

    private void Save_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Returns when options are still loading, when the selection has no string tag, or when
        // the mode hasn't changed.
        if (!_optionsReady || PickOne.SelectedTag(SaveBox) is not string mode || mode == _saveMode) return;
        _saveMode = mode;
        VoiceLog.Write("transcribe save to melvelia=" + mode);
        // Stored before ApplySaveMode and Refresh, so those and later loads see the new mode.
        VoiceConfig.Update(c => c.TranscribeSaveToMelveLia = mode);
        ApplySaveMode();
        // Refresh rebuilds any row whose Not sent label depends on the mode, because NotSent is
        // part of each row's signature.
        Refresh();
    }

    private void ApplySaveMode()
    {
        // With saving off, the attach switch is disabled and its labels greyed, but its stored
        // value is left as it was.
        var off = _saveMode == "off";
        AttachSwitch.IsEnabled = !off;
        AttachTitle.Foreground = Brush(off ? "TextTertiaryBrush" : "FirInkBrush");
        AttachLine.Foreground = Brush(off ? "TextTertiaryBrush" : "TextSecondaryBrush");
        // Built from the account state and whether saving is automatic; an empty line is collapsed
        // rather than leaving a blank gap.
        WhereLine.Text = AccountWords.TranscribeWhere(MelveLiaAccount.Default.Snapshot().State, _saveMode == "auto");
        WhereLine.Visibility = WhereLine.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    // A finished transcript in review mode that hasn't gone to MelveLia and has nothing else said about it yet.
    private bool NotSent(TranscribeJob job) => _saveMode == "review" && job.State == TranscribeState.Done && job.NoteId is null && job.NoteState == NoteState.None && job.Title is not null;

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Handlers are removed from the same controller they were added to, before the reference
        // is dropped.
        if (_controller is not null)
        {
            _controller.Queue.Changed -= OnQueueChanged;
            _controller.NoticeReady -= OnNotice;
        }
        _controller = null;
        // Playback ends with the page, and so does any undo offer still up.
        StopPlayback();
        _undo.Dismiss(false);
        _searchTimer?.Stop();
        // Bumping the counter makes a search still running on the worker thread discard its
        // result.
        _searchRun++;
        _search.Clear();
    }

    // The queue raises this as it works. The page coalesces the burst onto the UI thread and refreshes the list at most once.
    private void OnQueueChanged(object sender, EventArgs e)
    {
        // One refresh is already posted, and it will read the store as it stands when it runs, so
        // this change needs no post of its own.
        if (_refreshQueued) return;
        _refreshQueued = true;
        UiQueue.Post(DispatcherQueue, () =>
        {
            // The flag is reset before Refresh runs, so a change raised during the refresh queues
            // another one.
            _refreshQueued = false;
            Refresh();
        });
    }

    /// <summary>
    /// Whether the account state counts as having no account at all; the notice wording for sends,
    /// titles and dates depends on it.
    /// </summary>
    private static bool NoAccount() => AccountWords.NoAccount(MelveLiaAccount.Default.Snapshot().State);

    // ---- List ------------------------------------------------------------

    private void Refresh()
    {
        List<TranscribeJob> jobs;
        // A store that fails to load is logged and shown as empty, which brings up the empty zone
        // instead of a broken list.
        try { jobs = TranscribeStore.Load(); }
        catch (Exception ex) { VoiceLog.Write("transcribe page load", ex); jobs = new List<TranscribeJob>(); }
        // Ordered for display, while the lookup below keeps every loaded job by id for RowFactory
        // and for reopening.
        _jobs = TranscribeList.Ordered(jobs);
        _byId = jobs.ToDictionary(j => j.Id, StringComparer.Ordinal);

        // A file Voice has only just begun gets the list to itself, so a search or a choice of other recordings left up from before shouldn't hide it. Only a file new to the page; nothing else is touched.
        if (_knownIds is not null && jobs.Any(j => j.State is TranscribeState.Waiting or TranscribeState.Transcribing && !_knownIds.Contains(j.Id))) ClearSearchAndFilter();
        _knownIds = _byId.Keys.ToHashSet(StringComparer.Ordinal);

        // With no jobs at all, the empty drop zone replaces the list band and the header's choose
        // button.
        var empty = jobs.Count == 0;
        EmptyZone.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        ListBand.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        HeaderChooseButton.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        // The drop zone's text and borders depend on _dragging, and the zone may have just come
        // into view.
        ApplyDragLook();

        // ToList takes the stale keys first, so the dictionary isn't changed while it is being
        // enumerated.
        foreach (var key in _rows.Keys.Where(k => !_byId.ContainsKey(k)).ToList()) _rows.Remove(key);
        // An active search is run again against the new jobs in the background, without jumping to
        // the top. ShowRows below uses the previous matches until it returns.
        if (!string.IsNullOrWhiteSpace(SearchBox.Text)) _ = FindAsync();
        ShowRows();

        // The open transcript's date, who sent it, and what became of it read from the job as it stands.
        if (_openJob is not null && _byId.TryGetValue(_openJob.Id, out var job))
        {
            // The store hands back new job instances, so the open view takes the current one
            // before reading its title, meta line and send state.
            _openJob = job;
            TranscriptTitle.Text = job.DisplayTitle;
            TranscriptMeta.Text = MetaLine(job, _open);
            ApplySendButton();
        }
    }

    /// <summary>Show the rows that pass the filter and the search, reusing each row rather than building it again. What's in view stands still when something comes or goes behind it. <paramref name="top"/> is for the search and filter, where the list is new: it goes to the top and says how many were found.</summary>
    private void ShowRows(bool top = false)
    {
        // A job is shown only when it passes the filter and, during a search, is among the
        // matches.
        var ids = new List<string>();
        foreach (var job in _jobs)
        {
            if (!TranscribeList.Passes(job, _filter)) continue;
            if (_found is not null && !_found.Contains(job.Id)) continue;
            ids.Add(job.Id);
            // Rows attached to the repeater are brought up to date in place. Detached ones wait
            // until RowFactory asks for them, since that also goes through RowFor.
            if (_rows.TryGetValue(job.Id, out var row) && row.Host.Parent is not null) RowFor(job);
        }

        // ItemsSource is replaced only when the sequence of ids differs, so progress ticks and
        // in-place changes don't disturb the repeater.
        if (!ids.SequenceEqual(_shownIds))
        {
            // Focus is noted only while the list is visible, since a hidden list has nothing to
            // keep.
            var focused = ListScroll.Visibility == Visibility.Visible && XamlRoot is not null
                ? FocusManager.GetFocusedElement(XamlRoot) as DependencyObject
                : null;
            // The id and old position of the row holding focus, or null when focus is elsewhere.
            var spot = focused is not null && RowOf(focused) is (_, var was) ? (_shownIds[was], was) : ((string, int)?)null;
            _shownIds = ids;
            RowsHost.ItemsSource = ids;
            // A new list from the search or filter starts from the top, so the remembered row no
            // longer applies.
            if (top) _keyRowId = null;
            if (spot is (var id, var index)) KeepFocusInList(id, index, top);
        }

        var none = ids.Count == 0;
        ListCard.Visibility = none ? Visibility.Collapsed : Visibility.Visible;
        // The no-match line shows only when jobs exist but none pass; with no jobs, the empty zone
        // shows instead.
        NoMatchLine.Visibility = none && _jobs.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // A search takes precedence over the filter in choosing the wording.
        NoMatchLine.Text = _found is not null ? "No matching recordings."
                         : _filter == TranscribeFilter.New ? "No new recordings."
                         : "Nothing waiting to send.";
        if (top)
        {
            // Jumps to the top without animation.
            ListScroll.ChangeView(null, 0, null, true);
            // The count is announced only when there are jobs to count.
            if (_jobs.Count > 0) Announce(TranscribeList.ResultsLine(ids.Count, NoMatchLine.Text));
        }
    }

    /// <summary>Tell a screen reader what the search came back with, without waiting for the reader to go looking.</summary>
    private void Announce(string text)
    {
        try
        {
            // Reuses the search box's automation peer, or makes one if none exists yet. Failures
            // are logged, since an announcement isn't worth an error.
            var peer = FrameworkElementAutomationPeer.FromElement(SearchBox)
                       ?? FrameworkElementAutomationPeer.CreatePeerForElement(SearchBox);
            peer?.RaiseNotificationEvent(AutomationNotificationKind.ActionCompleted,
                AutomationNotificationProcessing.ImportantMostRecent, text, "TranscribeResults");
        }
        catch (Exception ex) { VoiceLog.Write("transcribe announce", ex); }
    }

    /// <summary>Which row a piece of focus sits on, and where that row is in the list.</summary>
    private (Border Row, int Index)? RowOf(DependencyObject d)
    {
        // Walks up from the focused element and stops at the first ItemsRepeater, since a row is a
        // direct Border child of RowsHost.
        while (d is not null && d is not ItemsRepeater)
        {
            var parent = VisualTreeHelper.GetParent(d);
            if (ReferenceEquals(parent, RowsHost) && d is Border border)
            {
                var index = RowsHost.GetElementIndex(border);
                // An element the repeater has no index for, or an index past _shownIds, gives null
                // rather than a wrong row.
                return index >= 0 && index < _shownIds.Count ? (border, index) : null;
            }
            d = parent;
        }
        return null;
    }

    /// <summary>
    /// Null when the index is out of range or the row for that id isn't cached.
    /// </summary>
    private QueueRow RowAt(int index) =>
        index >= 0 && index < _shownIds.Count && _rows.TryGetValue(_shownIds[index], out var row) ? row : null;

    private void Rows_GotFocus(object sender, RoutedEventArgs e)
    {
        // Remembered so Tab can return to this row later.
        if (RowOf(e.OriginalSource as DependencyObject) is (_, var index)) _keyRowId = _shownIds[index];
    }

    /// <summary>Focus arriving by Tab into the list, rather than from one of its rows, lands on the row Up and Down were last on while that row is still shown, or else on the first row in view.</summary>
    private void Rows_GettingFocus(UIElement sender, GettingFocusEventArgs args)
    {
        // Only Tab or Shift+Tab arriving from outside the list is redirected; moves between rows
        // are left alone.
        if (args.Direction is not (FocusNavigationDirection.Next or FocusNavigationDirection.Previous)
            || RowOf(args.OldFocusedElement) is not null) return;
        Control target = null;
        // The remembered row counts only while it is cached, attached to RowsHost and still inside
        // the shown range.
        if (_keyRowId is { } id && _rows.TryGetValue(id, out var row)
            && ReferenceEquals(row.Host.Parent, RowsHost) && RowOf(row.Host) is not null)
            target = row.Stops.FirstOrDefault();
        target ??= FirstRowInView()?.Stops.FirstOrDefault();
        // When the focus change can't be redirected in place, the target is focused on the next
        // dispatcher turn with the same focus state.
        if (target is not null && !ReferenceEquals(target, args.NewFocusedElement)
            && !args.TrySetNewFocusedElement(target))
        {
            var how = args.FocusState;
            UiQueue.Post(DispatcherQueue, () => target.Focus(how));
        }
    }

    /// <summary>The topmost row that's at least partly in view.</summary>
    private QueueRow FirstRowInView()
    {
        QueueRow best = null;
        var bestIndex = int.MaxValue;
        var top = ListScroll.VerticalOffset;
        var bottom = top + ListScroll.ViewportHeight;
        // Only realized elements are children of RowsHost, so this checks the rows the repeater
        // has made, not every shown id.
        for (var i = VisualTreeHelper.GetChildrenCount(RowsHost) - 1; i >= 0; i--)
        {
            if (VisualTreeHelper.GetChild(RowsHost, i) is not Border border) continue;
            var index = RowsHost.GetElementIndex(border);
            // Skips elements not in the list, and any at or after the best index found so far.
            if (index < 0 || index >= bestIndex) continue;
            // The row's top in the scroll content's coordinates, comparable to VerticalOffset.
            var position = border.TransformToVisual(ListScroll.Content as UIElement ?? ListScroll).TransformPoint(default).Y;
            // A row counts if any part is in view. With offset 300 and viewport 400, the bottom is
            // 700, so a row at 280 with height 40 ends at 320 and counts.
            if (position + border.ActualHeight <= top || position >= bottom) continue;
            if (RowAt(index) is { } row)
            {
                best = row;
                bestIndex = index;
            }
        }

        return best;
    }

    /// <summary>Left and Right between a row's controls; Up, Down, Page Up, Page Down, Home and End between rows. Nothing happens while a modifier is held.</summary>
    private void Rows_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Only keys pressed inside a cached, shown row are handled here.
        if (RowOf(e.OriginalSource as DependencyObject) is not (var border, var index) || RowAt(index) is not { } row) return;
        var modifiers = InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control)
                   | InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Menu)
                   | InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift);
        // The three states are ORed, so Ctrl, Alt or Shift held down leaves the key to other
        // handlers.
        if (modifiers.HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down)) return;
        // A focus not on any stop is treated as the first stop.
        var current = Math.Max(0, IndexOfStop(row, e.OriginalSource as DependencyObject));

        if (e.Key is Windows.System.VirtualKey.Left or Windows.System.VirtualKey.Right)
        {
            // Moving past either end does nothing, but the key is still handled so focus can't
            // leave the row sideways.
            var stop = current + (e.Key == Windows.System.VirtualKey.Right ? 1 : -1);
            if (stop >= 0 && stop < row.Stops.Count) row.Stops[stop].Focus(FocusState.Keyboard);
            e.Handled = true;
            return;
        }

        ListKey? key = e.Key switch
        {
            Windows.System.VirtualKey.Up => ListKey.Up,
            Windows.System.VirtualKey.Down => ListKey.Down,
            Windows.System.VirtualKey.PageUp => ListKey.PageUp,
            Windows.System.VirtualKey.PageDown => ListKey.PageDown,
            Windows.System.VirtualKey.Home => ListKey.Home,
            Windows.System.VirtualKey.End => ListKey.End,
            _ => null,
        };
        if (key is not { } listKey) return;
        e.Handled = true;

        // Rows per page is the number of row heights that fit, less one. With a 600 px viewport
        // and 64 px rows, 600 / 64 truncates to 9, so a page moves 8 rows; a row with no height
        // yet gives 1.
        var rows = border.ActualHeight > 0 ? (int)(ListScroll.ViewportHeight / border.ActualHeight) - 1 : 1;
        // A page is the rows that fit in view, less one; focus lands on the row's menu again if it was there.
        if (TranscribeList.KeyTarget(listKey, index, _shownIds.Count, rows) is int target)
            FocusRow(target, current == row.Stops.Count - 1 && current > 0, FocusState.Keyboard);
    }

    private static int IndexOfStop(QueueRow row, DependencyObject d)
    {
        // Walks up from the focused element, so a child inside a stop maps to that stop; -1 when
        // none matches.
        for (; d is not null; d = VisualTreeHelper.GetParent(d))
            for (var i = 0; i < row.Stops.Count; i++)
                if (ReferenceEquals(row.Stops[i], d)) return i;
        return -1;
    }

    private bool FocusRow(int index, bool onMore, FocusState how)
    {
        if (index < 0 || index >= _shownIds.Count) return false;
        // GetOrCreateElement realizes the row even when it is scrolled out of view, which Page Up,
        // Page Down, Home and End need.
        if (RowsHost.GetOrCreateElement(index) is not FrameworkElement element) return false;
        // Layout runs first, so the row has a size to bring into view.
        element.UpdateLayout();
        element.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = false });
        var row = RowAt(index);
        if (row?.Stops is not { Count: > 0 }) return false;
        // The last stop is always the row's menu button.
        return (onMore ? row.Stops[^1] : row.Stops[0]).Focus(how);
    }

    /// <summary>After the shown rows change, put focus back where the reader was reading, once the layout pass the change causes has run. Only the latest change counts; where there's no row to put it on, focus goes to the search box.</summary>
    private void KeepFocusInList(string id, int index, bool top)
    {
        // The pass number is captured, and the posted work acts only if no later call has bumped
        // it.
        var pass = ++_focusPass;
        void Keep(object sender, object e)
        {
            // Runs once, on the first layout pass after the new ItemsSource.
            RowsHost.LayoutUpdated -= Keep;
            // Posted at low priority, so the remaining layout work settles before rows are looked
            // up.
            UiQueue.Post(DispatcherQueue, DispatcherQueuePriority.Low, () =>
            {
                // Does nothing if superseded, detached, or if the list has since been hidden by
                // opening a transcript.
                if (pass != _focusPass || XamlRoot is null || ListScroll.Visibility != Visibility.Visible) return;
                // TranscribeList decides which index should take focus from the old id and
                // position.
                if (TranscribeList.FocusAfterChange(id, index, _shownIds, top) is { } target)
                {
                    // Focus already on the target row is left where it is.
                    if (FocusManager.GetFocusedElement(XamlRoot) is DependencyObject focused
                        && RowOf(focused) is (_, var was) && was == target) return;
                    if (FocusShownRow(target, FocusState.Programmatic)) return;
                    if (FirstRowInView()?.Stops.FirstOrDefault() is { } first && first.Focus(FocusState.Programmatic)) return;
                }
                // With no row to take it, focus goes to the search box rather than being lost.
                SearchBox.Focus(FocusState.Programmatic);
            });
        }
        RowsHost.LayoutUpdated += Keep;
    }

    /// <summary>Put focus on a row that's already made, ready to read.</summary>
    private bool FocusShownRow(int index, FocusState how)
    {
        // Unlike FocusRow, this never realizes a row, and it refuses an element that isn't the
        // cached row's own host.
        if (RowsHost.TryGetElement(index) is not FrameworkElement element || RowAt(index) is not { Stops.Count: > 0 } row
            || !ReferenceEquals(row.Host, element)) return false;
        element.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = false });
        return row.Stops[0].Focus(how);
    }

    // ---- Rows -------------------------------------------------------------

    private QueueRow RowFor(TranscribeJob job)
    {
        // A new id gets an empty row whose signature is "", which differs from any real signature,
        // so it is built at once.
        if (!_rows.TryGetValue(job.Id, out var row)) _rows[job.Id] = row = new QueueRow();
        // With no queue, the progress is the default value.
        var progress = Queue?.ProgressOf(job.Id) ?? default;
        var signature = Signature(job, progress);
        // Only a change in what the row shows rebuilds it. Progress moving from 0.3 to 0.4 keeps
        // the determinate mark, so only the bar moves; a fraction appearing or vanishing rebuilds
        // the row.
        if (row.Signature != signature) BuildRow(row, job, progress, signature);
        else row.UpdateProgress(progress);
        return row;
    }

    private void Search_Changed(object sender, TextChangedEventArgs e)
    {
        // Emptying the box cancels any pending search, and if results were showing, it restores
        // the full list at the top.
        if (string.IsNullOrWhiteSpace(SearchBox.Text))
        {
            _searchTimer?.Stop();
            if (_found is not null)
            {
                _searchRun++;
                _found = null;
                ShowRows(top: true);
            }
            return;
        }

        // One timer is reused for the life of the page.
        _searchTimer ??= DispatcherQueue.CreateTimer();
        _searchTimer.Interval = TimeSpan.FromMilliseconds(200);
        _searchTimer.IsRepeating = false;
        // The handler is removed before it is added, so it is attached once however many keys are
        // typed.
        _searchTimer.Tick -= OnSearchTick;
        _searchTimer.Tick += OnSearchTick;
        // Restarting on each keystroke means typing three letters quickly runs one search, 200 ms
        // after the last key.
        _searchTimer.Stop();
        _searchTimer.Start();
    }

    /// <summary>
    /// Debounced searches jump to the top and announce the count; a refresh-driven search keeps the
    /// list's position.
    /// </summary>
    private void OnSearchTick(DispatcherQueueTimer sender, object args) => _ = FindAsync(true);

    private async Task FindAsync(bool top = false)
    {
        // The run number, the job list and the query are all taken on the UI thread before the
        // work leaves it.
        var run = ++_searchRun;
        var jobs = _jobs;
        var query = SearchBox.Text;
        try
        {
            var ids = await Task.Run(() => _search.Find(jobs, query));
            // A result older than the latest search, clear or unload is thrown away.
            if (run != _searchRun) return;
            _found = ids;
            ShowRows(top);
        }
        catch (Exception ex) { VoiceLog.Write("transcribe search", ex); }
    }

    private void Filters_SelectionChanged(SelectorBar sender, SelectorBarSelectionChangedEventArgs args)
    {
        // The selected item's tag is parsed as a filter name; an item without a parsable tag
        // changes nothing.
        if (!Enum.TryParse<TranscribeFilter>(sender.SelectedItem?.Tag as string, out var filter)) return;
        if (filter == _filter) return;
        _filter = filter;
        ShowRows(top: true);
    }

    private void ClearSearchAndFilter()
    {
        _searchTimer?.Stop();
        _searchRun++;
        _found = null;
        // Clearing the text raises Search_Changed, which finds _found already null and does
        // nothing further.
        SearchBox.Text = "";
        _filter = TranscribeFilter.All;
        // The selection change this raises matches _filter and returns early, so the list isn't
        // redrawn at the top.
        Filters.SelectedItem = Filters.Items[0];
    }

    private string Signature(TranscribeJob job, TranscribeProgress progress)
    {
        // Everything the row draws is joined, but progress adds only whether it is determinate and
        // paused, so bar movement alone never forces a rebuild.
        const string sep = "|";
        return string.Join(sep,
            job.State, job.Failure, job.Name, job.Title, job.IsNew,
            job.RecordedAt.Ticks, job.TimeUnknown, Math.Round(job.DurationSeconds), job.SizeBytes,
            progress.Fraction.HasValue ? "d" : "i", progress.Paused, NotSent(job));
    }

    /// <summary>Fill a row's root with this job's shape and remember its live pieces. Called once per change; the tick after only moves the bar.</summary>
    private void BuildRow(QueueRow row, TranscribeJob job, TranscribeProgress progress, string signature)
    {
        // A transparent brush rather than none, so the whole row is hit-testable for the context
        // menu. The three columns are text, state, and menu.
        var root = new Grid
        {
            Padding = new Thickness(16, 12, 8, 12),
            ColumnSpacing = 12,
            Background = new SolidColorBrush(Colors.Transparent),
        };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel { Spacing = 2 };
        text.Children.Add(new TextBlock { Text = job.DisplayTitle, Foreground = Brush("FirInkBrush"), TextTrimming = TextTrimming.CharacterEllipsis });
        text.Children.Add(new TextBlock { Text = TranscribeQueue.RowLine(job), FontSize = 12, Foreground = Brush("TextSecondaryBrush"), TextWrapping = TextWrapping.Wrap });
        // Only a transcribing row has a bar; UpdateProgress later reads it.
        ProgressBar bar = null;
        if (job.State == TranscribeState.Failed)
        {
            text.Children.Add(new TextBlock { Text = FailureLine(job), FontSize = 12, Foreground = Brush("DangerBrush"), TextWrapping = TextWrapping.Wrap });
        }
        else if (job.State == TranscribeState.Transcribing)
        {
            // The range 0 to 1 matches TranscribeProgress.Fraction, which is copied straight into
            // Value.
            bar = new ProgressBar { Margin = new Thickness(0, 8, 0, 0) };
            bar.Minimum = 0;
            bar.Maximum = 1;
            AutomationProperties.SetName(bar, "Transcribing " + job.Name);
            text.Children.Add(bar);
        }

        if (job.State == TranscribeState.Done)
        {
            // The body is a button, so a finished row opens its transcript by click or from the keyboard.
            var bodyButton = new Button { Style = (Style)Application.Current.Resources["HitButtonStyle"], Background = new SolidColorBrush(Colors.Transparent), BorderThickness = new Thickness(0), Padding = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Content = text };
            AutomationProperties.SetName(bodyButton, "Open the transcript of " + job.DisplayTitle + (job.IsNew ? ", new" : ""));
            // The id is captured rather than the job, so clicking opens what the store holds then.
            var bodyJob = job.Id;
            bodyButton.Click += (_, _) => OpenTranscript(bodyJob);
            root.Children.Add(bodyButton);
        }
        else
        {
            root.Children.Add(text);
        }

        // Null when the state has nothing to show, leaving the middle column empty.
        FrameworkElement area = StateArea(job);
        if (area is not null)
        {
            Grid.SetColumn(area, 1);
            root.Children.Add(area);
        }

        var more = MoreButton("More for " + job.DisplayTitle);
        Grid.SetColumn(more, 2);
        var jobId = job.Id;
        // The menu is built at click time from the store, so it reflects the job as it stands.
        more.Click += (_, _) => RowMenu.ShowFrom(more, JobMenu(jobId, more));
        root.Children.Add(more);

        // Right-click or the keyboard's context key on any part of the row opens the same menu.
        root.ContextRequested += (_, e) => RowMenu.ShowAt(root, e, JobMenu(jobId, more));

        // Stops run left to right: the body button, the Retry button, then the menu button, which
        // is always last.
        var stops = new List<Control>(3);
        // Only a finished row's first child is a button.
        if (root.Children[0] is Button body) stops.Add(body);
        // Only Retry is a Button among the state areas; text, pill and panel areas take no focus.
        if (area is Button control) stops.Add(control);
        stops.Add(more);
        // The state text is kept only as a TextBlock, and UpdateProgress rewrites it only when
        // there is also a bar, so only a transcribing row's words change.
        row.Show(root, bar, area as TextBlock, signature, stops);
        row.UpdateProgress(progress);
    }

    private FrameworkElement StateArea(TranscribeJob job)
    {
        switch (job.State)
        {
            case TranscribeState.Waiting: return StateText("Waiting");
            case TranscribeState.Transcribing:
                // Starts with the words for no progress; its minimum width is the widest phrase,
                // so the column holds still.
                var working = StateText(default(TranscribeProgress).Words());
                working.MinWidth = WidestWords();
                return working;
            case TranscribeState.Failed:
                // A failure that can't be retried shows no button.
                if (!job.CanRetry) return null;
                var retry = new Button { Style = (Style)Application.Current.Resources["HitButtonStyle"], Content = "Retry", VerticalAlignment = VerticalAlignment.Center };
                AutomationProperties.SetName(retry, "Retry " + job.Name);
                var id = job.Id;
                retry.Click += (_, _) => Queue?.Retry(id);
                return retry;
            case TranscribeState.Done:
                if (job.IsNew)
                {
                    // A new finished row shows the New pill, with Not sent in front of it when
                    // review mode is holding it back.
                    if (!NotSent(job)) return NewPill();
                    return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { StateText("Not sent"), NewPill() } };
                }
                return NotSent(job) ? StateText("Not sent") : null;
            default: return null;
        }
    }

    private static Border NewPill() => new()
    {
        Background = Brush("PineSoftBrush"),
        CornerRadius = new CornerRadius(999),
        Padding = new Thickness(8, 2, 8, 2),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = "New", FontSize = 12, Foreground = Brush("PineBrush") },
    };

    private TextBlock StateText(string text) => new()
    {
        Text = text,
        Foreground = Brush("TextSecondaryBrush"),
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>The width of the widest progress phrase, so the column doesn't jump as the words change.</summary>
    private double WidestWords()
    {
        // Each phrase is measured with unbounded space, giving its natural one-line width.
        var measure = new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity);
        var widest = 0.0;
        foreach (var shape in TranscribeProgress.Shapes)
        {
            var probe = StateText(shape);
            probe.Measure(measure);
            widest = Math.Max(widest, probe.DesiredSize.Width);
        }
        // Rounded up so a fractional width doesn't clip the last letter.
        return Math.Ceiling(widest);
    }

    private IReadOnlyList<IReadOnlyList<AppMenuFlyout.Command>> JobMenu(string id, FrameworkElement more)
    {
        // Read from the store when the menu opens, so a job removed meanwhile gives an empty menu.
        var job = TranscribeStore.Load().FirstOrDefault(j => j.Id == id);
        if (job is null) return Array.Empty<IReadOnlyList<AppMenuFlyout.Command>>();
        var menu = new List<AppMenuFlyout.Command>();
        if (job.State == TranscribeState.Done) menu.Add(new AppMenuFlyout.Command("Open transcript", "Document", true, () => OpenTranscript(id), false));
        if (job is not null && job.State == TranscribeState.Done && job.Title is not null) menu.Add(new AppMenuFlyout.Command("Rename", "Rename", true, () => { OpenTranscript(id); BeginTitleEdit(); }, false));
        if (job.CanRetry) menu.Add(new AppMenuFlyout.Command("Retry", "Refresh", true, () => Queue?.Retry(id), false));
        if (job.NoteId is { } note) menu.Add(new AppMenuFlyout.Command("Open in MelveLia", "OpenExternal", true, () => OpenNote(note), false));
        // Show in File Explorer stays listed but is disabled when the file is missing.
        menu.Add(new AppMenuFlyout.Command("Show in File Explorer", "FolderOpen", File.Exists(job.Path), () => ShowInExplorer(job.Path), false));
        menu.Add(new AppMenuFlyout.Command("Edit date…", "Edit", true, () => EditDate(id, more), false));
        // Two groups, with removal set apart from the other actions.
        return new[] { menu, RemoveCommands(job) };
    }

    /// <summary>
    /// Deleting the file is offered only where the Recycle Bin can take it.
    /// </summary>
    private List<AppMenuFlyout.Command> RemoveCommands(TranscribeJob job) => new(2)
    {
        new AppMenuFlyout.Command("Remove", "Delete", true, () => RemoveJob(job.Id), true),
        new AppMenuFlyout.Command("Remove and delete the file", "Delete", RecycleBin.CanTake(job.Path), () => RemoveJob(job.Id, true), true),
    };

    /// <summary>Fire-and-forget over an async body; a failure is logged rather than lost.</summary>
    private async void RemoveJob(string id, bool deleteFile = false)
    {
        try { await RemoveJobAsync(id, deleteFile).ConfigureAwait(true); }
        catch (Exception ex) { VoiceLog.Write("transcribe remove deleteFile=" + deleteFile, ex); }
    }

    private async Task RemoveJobAsync(string id, bool deleteFile)
    {
        // The queue is captured, so the undo closures below restore through it even if the page
        // unloads.
        var queue = Queue;
        if (queue is null) return;
        (TranscribeJob job, int at) removed;
        bool fileDeleted = false;
        if (deleteFile)
        {
            // Playback of this job stops before its file goes to the Recycle Bin.
            if (_openJob?.Id == id) StopPlayback();
            // A null result means nothing was removed, and no undo is offered.
            if (await queue.RemoveAndDeleteAsync(id) is not (var restored, var index, var deleted)) return;
            removed = (restored, index);
            fileDeleted = deleted;
        }
        else
        {
            // Remove gives back the job and its position, which Restore uses to put it back in
            // place.
            if (queue.Remove(id) is not { } forgotten) return;
            removed = forgotten;
        }

        // The row being read doesn't survive its own removal, so the page comes back to the list it came from.
        if (_openJob?.Id == id) ShowList();
        // A deleted file gets an undo that also brings the file back; if it can't, the job returns
        // and a notice explains.
        if (fileDeleted)
            _undo.Show(removed.job.DisplayTitle.Quote("Recording") + " deleted", () =>
            {
                if (!queue.Restore(removed.job, removed.at)) _undo.ShowNotice(removed.job.DisplayTitle.Quote("Recording") + " is back, but its file couldn’t be restored from the Recycle Bin.");
            }, "Undo delete", "Undo");
        else
            _undo.Show(removed.job.DisplayTitle.Quote("Recording") + " removed", () => queue.Restore(removed.job, removed.at), null, "Undo");
    }

    internal static string DateLine(TranscribeJob job) => TranscribeQueue.DateLine(job);

    // Why a file couldn't be turned into words, in a line that says what to do next.
    internal static string FailureLine(TranscribeJob job) => job.Failure switch
    {
        TranscribeFailure.Missing => "The file has moved or been deleted. Add it again from where it is now.",
        TranscribeFailure.Unsupported => AudioFile.KnownUnsupported.Contains(Path.GetExtension(job.Path), StringComparer.OrdinalIgnoreCase)
            ? "Voice can’t open " + Path.GetExtension(job.Path).ToLowerInvariant() + " files yet. Save it as M4A, MP3 or WAV and add it again."
            : "Windows can’t open this kind of file. Save it as M4A, MP3 or WAV and add it again.",
        TranscribeFailure.Unreadable => "Voice couldn’t read this file. It may be damaged.",
        TranscribeFailure.NoSpeechModel => "The speech model isn’t ready. Download it in Settings, then retry.",
        _ => "Something went wrong. Retry may get past it.",
    };

    // ---- Adding files ------------------------------------------------------

    private void Choose_Click(object sender, RoutedEventArgs e) => ChooseFiles();

    internal async void ChooseFiles()
    {
        try
        {
            // Pickers need the owning window's handle; without the dashboard window nothing opens.
            var window = App.Current.Dashboard;
            if (window is null) return;
            var picker = new FileOpenPicker();
            // A desktop app must tie the picker to a window handle before showing it.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(window));
            picker.ViewMode = PickerViewMode.List;
            picker.SuggestedStartLocation = PickerLocationId.MusicLibrary;
            // Only the app's known audio extensions are offered.
            foreach (var extension in AudioFile.Extensions) picker.FileTypeFilter.Add(extension);
            var files = await picker.PickMultipleFilesAsync();
            // Cancelling gives no files, and nothing is added.
            if (files is not null && files.Count > 0) Add(files.Select(f => f.Path).ToList());
        }
        catch (Exception ex) { VoiceLog.Write("transcribe picker", ex); }
    }

    // ---- Dragging files here ------------------------------------------------

    private void Add(List<string> paths)
    {
        // Adding runs on the thread pool. The queue's Changed event then refreshes the list, and
        // an error is logged.
        var queue = Queue;
        if (queue is null || paths.Count == 0) return;
        _ = Task.Run(() =>
        {
            try { queue.Add(paths); }
            catch (Exception ex) { VoiceLog.Write("transcribe add", ex); }
        });
    }

    /// <summary>
    /// Entering is treated as the first drag-over.
    /// </summary>
    private void Page_DragEnter(object sender, DragEventArgs e) => Page_DragOver(sender, e);

    private void Page_DragOver(object sender, DragEventArgs e)
    {
        // Only drags carrying files or folders are accepted, and they are copied, never moved.
        if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
        e.AcceptedOperation = DataPackageOperation.Copy;
        e.DragUIOverride.Caption = "Transcribe";
        // The look is redrawn only on the first drag-over, not on every mouse move.
        if (_dragging) return;
        _dragging = true;
        ApplyDragLook();
    }

    private void Page_DragLeave(object sender, DragEventArgs e)
    {
        _dragging = false;
        ApplyDragLook();
    }

    private async void Page_Drop(object sender, DragEventArgs e)
    {
        _dragging = false;
        ApplyDragLook();
        // The look is reset before the check, so a rejected drop still ends the highlighted state.
        if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
        try
        {
            var items = await e.DataView.GetStorageItemsAsync();
            // Items without a file system path are skipped.
            Add(items.Select(i => i.Path).Where(p => !string.IsNullOrEmpty(p)).ToList());
            // Dropping while reading a transcript returns to the list, where the new rows appear.
            if (_openJob is not null) ShowList();
        }
        catch (Exception ex) { VoiceLog.Write("transcribe drop", ex); }
    }

    /// <summary>The drop look while files are dragged over the page, and the plain look the rest of the time.</summary>
    private void ApplyDragLook()
    {
        var edge = Brush(_dragging ? "PineBrush" : "HairlineBrush");
        var weight = new Thickness(_dragging ? 2 : 1);
        EmptyZone.BorderBrush = edge;
        EmptyZone.BorderThickness = weight;
        // Padding shrinks by one as the border grows by one, from 24 and 1 to 23 and 2, so the
        // content doesn't shift.
        EmptyZone.Padding = _dragging ? new Thickness(23, 39, 23, 39) : new Thickness(24, 40, 24, 40);
        ListCard.BorderBrush = edge;
        ListCard.BorderThickness = weight;
        EmptyLine.Text = _dragging ? "Drop to transcribe" : "Drop audio files or a folder here, or right-click one in File Explorer.";
    }

    // ---- Attaching the recording --------------------------------------------

    private void Attach_Toggled(object sender, RoutedEventArgs e)
    {
        var on = AttachSwitch.IsOn;
        // Nothing is written when the stored value already matches, as when LoadOptions sets the
        // switch.
        if (VoiceConfig.Load().TranscribeAttachRecording == on) return;
        VoiceLog.Write("transcribe attach recording=" + on);
        VoiceConfig.Update(c => c.TranscribeAttachRecording = on);
    }

    // ---- Opening a transcript -------------------------------------------------

    private void OpenTranscript(string id)
    {
        // Both the job and its transcript must exist in the store; otherwise nothing opens.
        var job = TranscribeStore.Load().FirstOrDefault(j => j.Id == id);
        var transcript = TranscribeStore.Transcript(id);
        if (job is null || transcript is null) return;

        // The job is marked viewed before anything is shown.
        TranscribeStore.MarkViewed(id);
        // Any earlier playback and title edit end before the new transcript takes over.
        StopPlayback();
        ShowTitleBox(false);

        // Nothing to rename when no speech was heard.
        TitleButton.IsEnabled = !transcript.IsEmpty;
        _openJob = job;
        _open = transcript;
        TranscriptTitle.Text = job.DisplayTitle;
        TranscriptMeta.Text = MetaLine(job, transcript);
        ApplySendButton();
        BuildLines();
        // -1 when the job isn't among the shown rows, for example when it was opened from a
        // context menu while filtered out.
        _openIndex = _shownIds.IndexOf(id);
        _keyRowId = id;

        // The transcript view is shown and laid out before BackLink takes focus, and the list is
        // hidden only afterwards, so focus never sits in a collapsed list.
        TranscriptView.Visibility = Visibility.Visible;
        LinesScroll.ChangeView(null, 0, null, true);
        TranscriptView.UpdateLayout();
        BackLink.Focus(FocusState.Programmatic);
        ListScroll.Visibility = Visibility.Collapsed;

        // Refresh: the note may have been edited or deleted in MelveLia while you were away. A failed fetch is quiet.
        Queue?.CheckNotesAsync();
    }

    private void Back_Click(object sender, RoutedEventArgs e) => ShowList();

    private void ShowList()
    {
        // The id is kept before the open state is cleared, so focus can return to that row.
        var opened = _openJob?.Id;
        StopPlayback();
        _openJob = null;
        _open = null;
        _lines.Clear();
        LinesHost.Children.Clear();
        ListScroll.Visibility = Visibility.Visible;
        // Refresh rebuilds _shownIds, which the index lookups below rely on.
        Refresh();

        // Where the reader was reading: the file they opened if it's still on the list, otherwise the row it sat on and then the one that took its place.
        ListScroll.UpdateLayout();
        var index = opened is null ? -1 : _shownIds.IndexOf(opened);
        // If the job has gone, the same slot is used, clamped to the end. Opened at index 5 with
        // four rows left, focus goes to index 3.
        if (index < 0 && _openIndex >= 0 && _shownIds.Count > 0) index = Math.Min(_openIndex, _shownIds.Count - 1);
        _openIndex = -1;
        if (index < 0 || !FocusRow(index, false, FocusState.Programmatic)) SearchBox.Focus(FocusState.Programmatic);
        // The transcript view is collapsed only after focus is placed on the list.
        TranscriptView.Visibility = Visibility.Collapsed;
    }

    /// <summary>The speaker count is in the meta line only once two were heard, since with one voice there's nothing to say about them.</summary>
    private static string MetaLine(TranscribeJob job, Transcript transcript)
    {
        // Parts that come out empty are dropped at the join, so a job with no note state shows
        // just its date and speaker count.
        var keepingState = new List<string> { DateLine(job) };
        if (transcript is not null && transcript.SpeakerCount >= 2) keepingState.Add(transcript.SpeakerCount.ToString(CultureInfo.InvariantCulture) + " speakers");
        keepingState.Add(job.NoteState switch
        {
            NoteState.Saved => "In your MelveLia notes",
            NoteState.SavedWithoutRecording => "In your MelveLia notes, without the recording",
            NoteState.NotesLimit => "Not in MelveLia: your plan holds 50 notes",
            NoteState.NoNotes => "Not in MelveLia: your plan doesn’t include notes",
            _ => "",
        });
        return string.Join(" · ", keepingState.Where(p => p.Length > 0));
    }

    // ---- Transcript lines ---------------------------------------------------
    //
    // One row per line; an hour-long recording is a few hundred rows, which the page builds without virtualising.

    private sealed record LineRow(FrameworkElement Root, TranscriptLine Line);

    private void BuildLines()
    {
        // _playing is reset to -1 here, so callers that want the lit line back save and reapply
        // it.
        _lines.Clear();
        LinesHost.Children.Clear();
        _playing = -1;
        if (_open is null) return;

        // An empty transcript shows one message and leaves _lines empty, so every line index is
        // out of range.
        if (_open.IsEmpty)
        {
            LinesHost.Children.Add(new TextBlock { Text = "Voice heard no speech in this recording.", Foreground = Brush("TextSecondaryBrush"), Margin = new Thickness(16, 10, 16, 10), TextWrapping = TextWrapping.Wrap });
            return;
        }

        // Names appear only when two or more speakers were heard.
        var labelled = _open.SpeakerCount >= 2;
        for (var i = 0; i < _open.Lines.Count; i++)
        {
            var line = _open.Lines[i];
            if (line.IsGap)
            {
                // Gaps are shown as text with no buttons, and their entry in _lines has a null
                // Root.
                LinesHost.Children.Add(new TextBlock { Text = TranscriptText.Gap(line.GapSeconds.Value), Foreground = Brush("TextTertiaryBrush"), Margin = new Thickness(16, 8, 16, 8) });
                _lines.Add(new LineRow(null, line));
                continue;
            }
            // ShowsSpeaker decides whether this line starts a new speaker's run.
            var row = BuildLine(i, line, labelled && _open.ShowsSpeaker(i));
            LinesHost.Children.Add(row);
            _lines.Add(new LineRow(row, line));
        }
    }

    private Grid BuildLine(int index, TranscriptLine line, bool showSpeaker)
    {
        // Row 0 holds the speaker name and row 1 the line. Other code finds a line's buttons by
        // this layout, with the name at row 0 and play at row 1, column 0.
        var row = new Grid { Padding = new Thickness(8, 2, 8, 2), ColumnSpacing = 4 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // The speaker's name on the first line of each run of theirs.
        if (showSpeaker && line.Speaker is { } speaker) row.Children.Add(SpeakerButton(speaker));

        var body = new Grid { ColumnSpacing = 12 };
        // The time column is 64 px. With 8 px button padding and 12 px spacing, the words start 84
        // px in, which matches the speaker button's 76 px margin plus 8 px padding.
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var when = new TextBlock { Text = TranscriptText.Time(line.At), Foreground = Brush("TextSecondaryBrush") };
        // Tabular figures keep the times the same width, so the words line up.
        Typography.SetNumeralAlignment(when, FontNumeralAlignment.Tabular);
        body.Children.Add(when);
        var words = new TextBlock { Text = line.Text, Foreground = Brush("FirInkBrush"), TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(words, 1);
        body.Children.Add(words);

        var button = new Button
        {
            Style = (Style)Application.Current.Resources["HitButtonStyle"],
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(8, 6, 8, 6),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = body,
        };
        AutomationProperties.SetName(button, "Play from " + TranscriptText.Time(line.At) + ": " + line.Text);
        // The index is captured, so the line plays from its start in _open.Lines.
        button.Click += (_, _) => PlayLine(index);
        Grid.SetRow(button, 1);
        row.Children.Add(button);

        var more = MoreButton("More for the line at " + TranscriptText.Time(line.At));
        Grid.SetRow(more, 1);
        Grid.SetColumn(more, 1);
        more.VerticalAlignment = VerticalAlignment.Top;
        more.Click += (_, _) => RowMenu.ShowFrom(more, LineMenu(index));
        row.Children.Add(more);
        // The context menu matches the line's More menu.
        row.ContextRequested += (_, e) => RowMenu.ShowAt(row, e, LineMenu(index));
        return row;
    }

    /// <summary>The speaker's name, as a button that renames them.</summary>
    private Button SpeakerButton(int speaker)
    {
        // The name comes from the open transcript, so a rename shows after BuildLines runs again.
        var name = _open.SpeakerName(speaker);
        var button = new Button
        {
            Style = (Style)Application.Current.Resources["HitButtonStyle"],
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Margin = new Thickness(76, 0, 0, 0),
            Padding = new Thickness(8, 6, 8, 0),
            Content = new TextBlock { Text = name, FontWeight = FontWeights.SemiBold, Foreground = Brush("FirInkBrush") },
        };
        AutomationProperties.SetName(button, "Rename " + name);
        ToolTipService.SetToolTip(button, "Rename");
        button.Click += (_, _) => BeginRename(button, speaker);
        return button;
    }

    /// <summary>Putting the name box where the button was, so nothing else moves, and putting the name back whichever way it ends. Enter keeps the new name; Escape or losing focus leaves it as it was.</summary>
    private void BeginRename(Button button, int speaker)
    {
        // The button must still sit in a line's grid; otherwise there is nothing to swap.
        if (_open is null || button.Parent is not Grid row) return;
        // The line's position is found before the swap, so the rebuilt name button can take focus
        // afterwards.
        var rowIndex = _lines.FindIndex(l => ReferenceEquals(l.Root, row));
        var box = new TextBox { Text = _open.SpeakerName(speaker), Margin = new Thickness(76, 4, 8, 0), MaxLength = 40, MinWidth = 160, HorizontalAlignment = HorizontalAlignment.Left };
        AutomationProperties.SetName(box, "Speaker name");
        // Enter, Escape and losing focus can all end the edit; only the first counts.
        var done = false;
        void End(bool keep)
        {
            if (done) return;
            done = true;
            // A successful rename returns the updated transcript, which replaces the open one.
            if (keep && _openJob is not null && Queue?.RenameSpeaker(_openJob.Id, speaker, box.Text) is { } t) { _open = t; VoiceLog.Write("transcript speaker renamed"); }
            var playing = _playing;
            // Every line is rebuilt, since the name shows on each run by this speaker, and the
            // playing line is lit again.
            BuildLines();
            Highlight(playing);
            // Focus returns to the name button on the rebuilt row once that button has loaded.
            if (rowIndex >= 0 && rowIndex < _lines.Count && _lines[rowIndex].Root is Grid refreshed && refreshed.Children.OfType<Button>().FirstOrDefault(b => Grid.GetRow(b) == 0) is { } name) name.Loaded += (_, _) => name.Focus(FocusState.Keyboard);
        }
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Windows.System.VirtualKey.Enter) { e.Handled = true; End(true); }
            else if (e.Key == Windows.System.VirtualKey.Escape) { e.Handled = true; End(false); }
        };
        box.LostFocus += (_, _) => End(false);
        // The box takes the button's slot in the grid, so nothing else moves.
        row.Children[row.Children.IndexOf(button)] = box;
        box.Loaded += (_, _) => { box.Focus(FocusState.Programmatic); box.SelectAll(); };
    }

    private IReadOnlyList<IReadOnlyList<AppMenuFlyout.Command>> LineMenu(int index)
    {
        // An index outside the transcript gives an empty menu.
        if (_open is null || index < 0 || index >= _open.Lines.Count) return Array.Empty<IReadOnlyList<AppMenuFlyout.Command>>();
        var line = _open.Lines[index];
        var menu = new List<AppMenuFlyout.Command>
        {
            new("Play from here", "Play", true, () => PlayLine(index), false),
            new("Copy line", "Copy", true, () => Copy(line.Text), false),
        };
        // Renaming is offered only when speakers are labelled and the line has a speaker.
        if (_open.SpeakerCount >= 2 && line.Speaker is { } speaker)
            menu.Add(new("Rename " + _open.SpeakerName(speaker).Quote("Speaker"), "Rename", true, () =>
            {
                var shown = index;
                while (shown > 0 && !_open.ShowsSpeaker(shown)) shown--;
                if (shown < _lines.Count && _lines[shown].Root is Grid row && row.Children.OfType<Button>().FirstOrDefault(b => Grid.GetRow(b) == 0) is { } name) BeginRename(name, speaker);
            }, false));
        menu.Add(new("Edit line", "Edit", true, () => BeginEditLine(index), false));
        return new IReadOnlyList<AppMenuFlyout.Command>[]
        {
            menu,
            new[] { new AppMenuFlyout.Command("Delete line", "Delete", true, () => DeleteLineAt(index), true) },
        };
    }

    private void TranscriptMore_Click(object sender, RoutedEventArgs e)
    {
        // The menu needs an open job and transcript, and opens from the button that was clicked.
        if (sender is not FrameworkElement more || _openJob is not { } job || _open is not { } transcript) return;
        var menu = new List<AppMenuFlyout.Command>
        {
            new("Copy transcript", "Copy", !transcript.IsEmpty, () => Copy(TranscriptText.Plain(transcript)), false),
            new("Save as text…", "Download", !transcript.IsEmpty, () => _ = SaveAsTextAsync(job, transcript), false),
        };
        // An existing note is opened; otherwise Send is listed only when the header's Send button
        // isn't already showing it.
        if (job.NoteId is { } note) menu.Add(new("Open in MelveLia", "OpenExternal", true, () => OpenNote(note), false));
        else if (!transcript.IsEmpty && SendButton.Visibility != Visibility.Visible) menu.Add(new("Send to MelveLia", "Send", true, () => _ = SendOpenAsync(), false));
        menu.Add(new("Show in File Explorer", "FolderOpen", File.Exists(job.Path), () => ShowInExplorer(job.Path), false));
        menu.Add(new("Rename", "Rename", !transcript.IsEmpty, BeginTitleEdit, false));
        menu.Add(new("Edit date…", "Edit", true, () => EditDate(job.Id, more), false));
        RowMenu.ShowFrom(more, new[] { menu, RemoveCommands(job) });
    }

    // ---- Title and date ---------------------------------------------------
    //
    // The name of what was recorded is a guess, so a wrong one shouldn't strand the user. Renaming puts it into the MelveLia note too.

    private void TitleButton_Click(object sender, RoutedEventArgs e) => BeginTitleEdit();

    private void BeginTitleEdit()
    {
        // A transcript with no speech can't be renamed.
        if (_openJob is not { } job || _open is not { IsEmpty: false }) return;
        TitleBox.Text = job.DisplayTitle;
        ShowTitleBox(true);
        // Focus is posted at low priority, so the box is visible and laid out before it is
        // focused.
        UiQueue.Post(DispatcherQueue, DispatcherQueuePriority.Low, () =>
        {
            TitleBox.Focus(FocusState.Programmatic);
            TitleBox.SelectAll();
        });
    }

    private void ShowTitleBox(bool editing)
    {
        TitleBox.Visibility = editing ? Visibility.Visible : Visibility.Collapsed;
        TitleEditActions.Visibility = editing ? Visibility.Visible : Visibility.Collapsed;
        TitleButton.Visibility = editing ? Visibility.Collapsed : Visibility.Visible;
        // The header actions hide while the title is edited, leaving only the box and its save and
        // cancel buttons.
        HeaderActions.Visibility = editing ? Visibility.Collapsed : Visibility.Visible;
    }

    private void TitleBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Enter)
        {
            e.Handled = true;
            SaveTitle();
        }
        else if (e.Key == Windows.System.VirtualKey.Escape)
        {
            e.Handled = true;
            ShowTitleBox(false);
            // Escape drops the edit and returns focus to the title.
            TitleButton.Focus(FocusState.Keyboard);
        }
    }

    private void TitleSave_Click(object sender, RoutedEventArgs e) => SaveTitle();

    private void TitleCancel_Click(object sender, RoutedEventArgs e) => ShowTitleBox(false);

    private async void SaveTitle()
    {
        // The box is hidden first, but its text is still read below.
        ShowTitleBox(false);
        TitleButton.Focus(FocusState.Keyboard);
        if (Queue is not { } queue || _openJob is not { } job) return;
        NoteDateResult result;
        try { result = await queue.RenameAsync(job.Id, TitleBox.Text); }
        catch (Exception ex) { VoiceLog.Write("transcript title", ex); result = NoteDateResult.Offline; }
        VoiceLog.Write("transcript title note=" + result);
        // Results other than these four show no notice.
        var notice = result switch
        {
            NoteDateResult.Offline => "Title changed in Voice. MelveLia couldn’t be reached, so Voice will update the note when it can.",
            NoteDateResult.SignedOut => AccountWords.TitleNotUpdated(NoAccount()),
            NoteDateResult.NoNote => AccountWords.TitleNotUpdated(true),
            NoteDateResult.Refused => "Title changed in Voice. MelveLia didn’t take the change to the note.",
            _ => null,
        };
        if (notice is not null) _undo.ShowNotice(notice);
        Refresh();
    }

    /// <summary>When the recording happened, which also decides where the note sits in Transcriptions. A date, and a time where one is known or added.</summary>
    private void EditDate(string id, FrameworkElement anchor)
    {
        var job = TranscribeStore.Load().FirstOrDefault(j => j.Id == id);
        if (job is null || Queue is not { } queue) return;
        // Local time, since the calendar and the time field work in local time.
        var was = job.RecordedAt.ToLocalTime().DateTime;
        // A recorded date in the future is clamped to today, because the calendar offers only
        // dates up to today.
        var picked = was.Date > DateTime.Today ? DateTime.Today : was.Date;
        // A job whose time is unknown starts with no time, and shows Add time.
        var at = job.TimeUnknown ? null : (TimeSpan?)was.TimeOfDay;
        var timeOk = true;

        Flyout flyout = null;
        Button ok = null;
        var calendar = new CalendarView
        {
            SelectionMode = CalendarViewSelectionMode.Single,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        AutomationProperties.SetName(calendar, "Recorded");
        DueCalendarLook.Apply(calendar);
        DueCalendarLook.UpToToday(calendar);
        calendar.SelectedDates.Add(new DateTimeOffset(picked));
        calendar.SetDisplayDate(new DateTimeOffset(picked));
        // Clearing the only selected date puts the previous one back, so exactly one date stays
        // selected.
        calendar.SelectedDatesChanged += (_, e) =>
        {
            if (e.AddedDates.Count > 0) picked = e.AddedDates[0].Date;
            else if (calendar.SelectedDates.Count == 0) calendar.SelectedDates.Add(new DateTimeOffset(picked));
        };

        var culture = CultureInfo.CurrentCulture;
        HyperlinkButton addTime = null, shown = null;
        FrameworkElement entry = null;
        TextBox box = null;
        var (field, input) = PickerParts.TimeEntry(Resources, at, "Recorded time", (value, valid) =>
        {
            // An invalid time disables OK and blocks the confirm below.
            timeOk = valid;
            if (valid && value is { } set)
            {
                // The value changes only when the hour or minute differs. For 14:05:37, entering
                // 14:05 keeps 14:05:37, so the date counts as unchanged.
                if (at is not { } current || set != new TimeSpan(current.Hours, current.Minutes, 0)) at = set;
            }
            ok.IsEnabled = valid;
        });
        entry = field;
        box = input;
        // The time field stays hidden until Add time or the shown time is clicked.
        entry.Visibility = Visibility.Collapsed;
        shown = new HyperlinkButton { Style = (Style)Application.Current.Resources["HitHyperlinkButtonStyle"] };
        if (at is { } time)
        {
            var line = CaptureTime.Show(time, culture);
            shown.Content = line;
            AutomationProperties.SetName(shown, "Recorded time, " + line);
        }
        addTime = new HyperlinkButton { Content = "Add time", Style = (Style)Application.Current.Resources["HitHyperlinkButtonStyle"] };
        addTime.Visibility = at is null ? Visibility.Visible : Visibility.Collapsed;
        shown.Visibility = at is null ? Visibility.Collapsed : Visibility.Visible;

        void AddTime()
        {
            addTime.Visibility = shown.Visibility = Visibility.Collapsed;
            entry.Visibility = Visibility.Visible;
            box.Focus(FocusState.Programmatic);
        }
        addTime.Click += (_, _) => AddTime();
        shown.Click += (_, _) => AddTime();

        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(addTime);
        stack.Children.Add(shown);
        stack.Children.Add(entry);
        flyout = PickerParts.Picker(Resources, "Recorded", () =>
        {
            if (!timeOk) return;
            flyout.Hide();
            // With no time, the date is set to midnight.
            var when = picked.Date + (at ?? TimeSpan.Zero);
            // Nothing is sent when both the moment and whether a time is known are unchanged.
            if (when == was && !at.HasValue == job.TimeUnknown) return;
            // The time is marked as local before conversion, so the offset is this PC's.
            _ = ApplyDateAsync(queue, id, new DateTimeOffset(DateTime.SpecifyKind(when, DateTimeKind.Local)), at.HasValue);
        }, null, out ok, new UIElement[] { calendar, stack });
        flyout.ShowAt(anchor, new FlyoutShowOptions { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight });
    }

    private async Task ApplyDateAsync(TranscribeQueue queue, string id, DateTimeOffset at, bool timeKnown)
    {
        NoteDateResult result;
        // A change that throws is reported as offline.
        try { result = await queue.SetRecordedAtAsync(id, at, timeKnown); }
        catch (Exception ex) { VoiceLog.Write("transcript date", ex); result = NoteDateResult.Offline; }
        VoiceLog.Write("transcript date note=" + result);
        // Results other than these five show no notice.
        var notice = result switch
        {
            NoteDateResult.Offline => "Date changed in Voice. MelveLia couldn’t be reached, so Voice will update the note when it can.",
            NoteDateResult.SignedOut => AccountWords.DateNotUpdated(NoAccount()),
            NoteDateResult.NoNote => AccountWords.DateNotUpdated(true),
            NoteDateResult.Refused => "Date changed in Voice. MelveLia didn’t take the change to the note.",
            NoteDateResult.LeftAlone => "Date changed in Voice. The note’s first line was edited in MelveLia, so it stays as you wrote it.",
            _ => null,
        };
        if (notice is not null) _undo.ShowNotice(notice);
        Refresh();
    }

    private void ApplySendButton()
    {
        // Shown only in review mode, for a transcript with speech that has no note yet.
        SendButton.Visibility = _saveMode == "review" && _openJob is { NoteId: null } && _open is { IsEmpty: false }
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Send_Click(object sender, RoutedEventArgs e) => _ = SendOpenAsync();

    private async Task SendOpenAsync()
    {
        if (_openJob is not { } job || Queue is not { } queue) return;
        // Without sign-in, nothing is sent, and a notice says the send is waiting.
        if (!queue.SignedIn)
        {
            _undo.ShowNotice(AccountWords.SendWaits(NoAccount()));
            return;
        }
        // The button is disabled during the send, so it can't be pressed twice; finally turns it
        // back on whatever happens.
        SendButton.IsEnabled = false;
        NoteState state;
        // A send that throws is treated as offline.
        try { state = await queue.SendAsync(job.Id); }
        catch (Exception ex) { VoiceLog.Write("transcript send", ex); state = NoteState.Offline; }
        finally { SendButton.IsEnabled = true; }
        VoiceLog.Write("transcript sent state=" + state);
        var notice = state switch
        {
            NoteState.Offline => "MelveLia couldn’t be reached. Voice will send it when it can.",
            NoteState.Reconnect => AccountWords.SendWaits(NoAccount()),
            NoteState.Refused => "MelveLia didn’t take this note.",
            _ => null,
        };
        if (notice is not null) _undo.ShowNotice(notice);
        Refresh();
    }

    /// <summary>Swap the line for a box to edit it in. Enter keeps the change, Escape or leaving the box drops it, and a line emptied and kept is deleted.</summary>
    private void BeginEditLine(int index)
    {
        // The index is a _lines index, which equals the line's index in the transcript.
        if (_open is null || index < 0 || index >= _lines.Count) return;
        // The play button at row 1, column 0 is what the edit box replaces; a gap line has no row
        // and can't be edited.
        if (_lines[index].Root is not Grid row || row.Children.OfType<Button>().FirstOrDefault(b => Grid.GetRow(b) == 1 && Grid.GetColumn(b) == 0) is not { } body) return;
        // The edit grid uses the same time column width, so the text stays where it was.
        var edit = new Grid { ColumnSpacing = 12, Padding = new Thickness(8, 2, 0, 2) };
        edit.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
        edit.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var when = new TextBlock { Text = TranscriptText.Time(_open.Lines[index].At), Foreground = Brush("TextSecondaryBrush"), Margin = new Thickness(0, 4, 0, 0) };
        Typography.SetNumeralAlignment(when, FontNumeralAlignment.Tabular);
        edit.Children.Add(when);
        var box = new TextBox { Text = _open.Lines[index].Text, TextWrapping = TextWrapping.Wrap, AcceptsReturn = false };
        Grid.SetColumn(box, 1);
        edit.Children.Add(box);
        Grid.SetRow(edit, 1);
        AutomationProperties.SetName(box, "Line at " + TranscriptText.Time(_open.Lines[index].At));
        var done = false;
        void End(bool keep)
        {
            if (done) return;
            done = true;
            // Keeping an emptied line deletes it, with the usual undo.
            if (keep && string.IsNullOrWhiteSpace(box.Text)) { DeleteLineAt(index); return; }
            if (keep && _openJob is not null && Queue?.EditLine(_openJob.Id, index, box.Text) is { } t) { _open = t; VoiceLog.Write("transcript line edited"); }
            // The lines are rebuilt even on cancel, which puts the play button back in place of
            // the box.
            RebuildLines(index);
        }
        box.KeyDown += (_, ke) =>
        {
            if (ke.Key == Windows.System.VirtualKey.Enter) { ke.Handled = true; End(true); }
            else if (ke.Key == Windows.System.VirtualKey.Escape) { ke.Handled = true; End(false); }
        };
        box.LostFocus += (_, _) => End(false);
        // The editor takes the button's slot in the grid.
        row.Children[row.Children.IndexOf(body)] = edit;
        box.Loaded += (_, _) => { box.Focus(FocusState.Programmatic); box.SelectionStart = box.Text.Length; };
    }

    private void DeleteLineAt(int index)
    {
        var job = _openJob;
        // A failed delete gives null, and nothing changes.
        if (job is null || Queue is not { } queue || queue.DeleteLine(job.Id, index) is not { } removed) return;
        VoiceLog.Write("transcript line deleted");
        // The transcript is read back from the store after the delete.
        _open = TranscribeStore.Transcript(job.Id);
        // Focus goes to the line now at the same index, or to the last one. Deleting index 9 of 10
        // lines focuses index 8.
        RebuildLines(Math.Min(index, (_open?.Lines.Count ?? 1) - 1));
        _undo.Show(removed.Item1.Text.Quote("Line") + " deleted", () =>
        {
            // Undo always restores the line, but redraws only if the same transcript is still
            // open.
            if (queue.RestoreLine(job.Id, removed.Item1, removed.Item2) is { } t && _openJob?.Id == job.Id)
            {
                _open = t;
                RebuildLines(removed.Item2);
            }
        }, "Undo delete", "Undo");
    }

    /// <summary>Rebuild the lines, keep the playing one lit, and put focus back on the given line once it's shown.</summary>
    private void RebuildLines(int focus)
    {
        // The playing index is kept across the rebuild, which resets it.
        var playing = _playing;
        BuildLines();
        Highlight(playing);
        // The Send button is rechecked, since an edit can empty the transcript or leave it with
        // speech.
        ApplySendButton();
        if (focus >= 0 && focus < _lines.Count && _lines[focus].Root is Grid row
            && row.Children.OfType<Button>().FirstOrDefault(b => Grid.GetRow(b) == 1 && Grid.GetColumn(b) == 0) is { } play)
            play.Loaded += (_, _) => play.Focus(FocusState.Keyboard);
    }

    private async Task SaveAsTextAsync(TranscribeJob job, Transcript transcript)
    {
        var window = App.Current.Dashboard;
        if (window is null) return;
        try
        {
            var picker = new FileSavePicker();
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(window));
            picker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
            // The suggested name is the title with unusable characters removed.
            picker.SuggestedFileName = SafeName(job.DisplayTitle);
            picker.FileTypeChoices.Add("Text", new List<string> { ".txt" });
            var file = await picker.PickSaveFileAsync();
            // Cancelling the picker writes nothing.
            if (file is null) return;
            await FileIO.WriteTextAsync(file, TranscriptText.Plain(transcript));
            VoiceLog.Write("transcript saved as text");
        }
        catch (Exception ex) { VoiceLog.Write("transcript save as text", ex); }
    }

    private static string SafeName(string title)
    {
        var bad = Path.GetInvalidFileNameChars();
        // Invalid file name characters become spaces, then surrounding space and trailing ellipses
        // and dots go. For example, "Q3: plan…" becomes "Q3  plan".
        var name = new string(title.Select(c => bad.Contains(c) ? ' ' : c).ToArray()).Trim().TrimEnd('…', '.');
        // A title with nothing left falls back to a fixed name.
        return name.Length == 0 ? "Transcript" : name;
    }

    // ---- Playback -----------------------------------------------------

    private void PlayLine(int index)
    {
        if (_openJob is null || _open is null || index < 0 || index >= _open.Lines.Count) return;
        // A file that won't play shows a notice, and nothing is lit.
        if (!_player.PlayFrom(_openJob.Path, _open.Lines[index].At))
        {
            _undo.ShowNotice("Voice can’t play the recording. It may have moved.");
            return;
        }
        // The line is lit at once, without waiting for the first tick.
        Highlight(index);
        ApplyPlayButton();
        _tick.Start();
    }

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        // Pausing keeps the position, so Play resumes from there.
        if (_player.IsPlaying)
        {
            _player.Pause();
            _tick.Stop();
        }
        else if (_player.Position is not null)
        {
            _player.Resume();
            _tick.Start();
        }
        else
        {
            // With no position yet, playback starts at the first line that isn't a gap, or at 0 if
            // every line is a gap.
            PlayLine(Math.Max(0, _open?.Lines.FindIndex(l => !l.IsGap) ?? 0));
            return;
        }
        ApplyPlayButton();
    }

    private void ApplyPlayButton()
    {
        var playing = _player.IsPlaying;
        PlayLabel.Text = playing ? "Pause" : "Play";
        PlayIcon.Icon = playing ? "Pause" : "Play";
        AutomationProperties.SetName(PlayButton, playing ? "Pause" : "Play");
    }

    /// <summary>The line being heard, from the player's position.</summary>
    private void FollowPlayback()
    {
        // Nothing is lit until the player has a position.
        if (_open is null || _player.Position is not { } position) return;
        var index = -1;
        // Picks the last non-gap line starting at or before the position, and the loop ends at the
        // first later one. Lines at 0, 4.2 and 9.0 s with the position at 4.17 s light the second
        // line, because 4.17 + 0.05 ≥ 4.2.
        for (var i = 0; i < _open.Lines.Count; i++)
        {
            if (_open.Lines[i].IsGap) continue;
            if (_open.Lines[i].At <= position + 0.05) index = i;
            else break;
        }
        // The highlight is redrawn only when the line changes, not on every tick.
        if (index != _playing) Highlight(index);
    }

    /// <summary>Highlight the playing line and keep it in view. The scroll doesn't animate, because a page that swims along with the voice is distracting and the change happens a dozen times a minute.</summary>
    private void Highlight(int index)
    {
        // The previous line's background is cleared before a new one is lit.
        if (_playing >= 0 && _playing < _lines.Count && _lines[_playing].Root is Grid old)
            old.Background = null;
        _playing = index;
        // An index out of range or on a gap leaves nothing lit, with _playing still set.
        if (index < 0 || index >= _lines.Count) return;
        if (_lines[index].Root is not Grid now) return;
        now.Background = Brush("ActiveBrush");
        // The lit line sits 40% down the view.
        now.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = false, VerticalAlignmentRatio = 0.4 });
    }

    private void OnPlaybackStopped()
    {
        _tick.Stop();
        ApplyPlayButton();
    }

    private void StopPlayback()
    {
        _tick.Stop();
        // Closing the player clears its position, so the next Play starts from the first line.
        _player.Close();
        Highlight(-1);
        ApplyPlayButton();
    }

    // ---- One-shots quietly arriving ----------------------------------

    private void OnNotice(object sender, NoteState state) => UiQueue.Post(DispatcherQueue, () => ShowNotice(state));

    private void ShowNotice(NoteState state)
    {
        // Only the two plan-limit states have a notice; other states pass silently.
        var notice = state switch
        {
            NoteState.NotesLimit => "Saved in Voice. MelveLia didn’t save it as a note, because your plan holds 50 notes.",
            NoteState.NoNotes => "Saved in Voice. Your MelveLia plan doesn’t include notes.",
            _ => null,
        };
        if (notice is not null) _undo.ShowNotice(notice);
    }

    // ---- Actions ------------------------------------------------------

    private static void Copy(string text)
    {
        try
        {
            // Clipboard errors are logged and ignored.
            var data = new DataPackage();
            data.SetText(text);
            Clipboard.SetContent(data);
        }
        catch (Exception ex) { VoiceLog.Write("transcript copy", ex); }
    }

    private void OpenNote(long noteId)
    {
        try
        {
            // Builds the note's address from its id and opens it with the shell's default handler.
            var psi = new System.Diagnostics.ProcessStartInfo(new TranscriptNotes((MelveLiaAccount)null).OpenUrl(noteId)) { UseShellExecute = true };
            System.Diagnostics.Process.Start(psi)?.Dispose();
        }
        catch (Exception ex) { VoiceLog.Write("transcript open note", ex); }
    }

    private static void ShowInExplorer(string path)
    {
        try
        {
            // The /select switch opens the file's folder with the file selected; the path is
            // quoted so spaces survive.
            var psi = new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = false };
            System.Diagnostics.Process.Start(psi)?.Dispose();
        }
        catch (Exception ex) { VoiceLog.Write("transcript show in explorer", ex); }
    }

    private Button MoreButton(string name)
    {
        var button = new Button
        {
            Style = (Style)Application.Current.Resources["HitButtonStyle"],
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(8, 4, 8, 4),
            VerticalAlignment = VerticalAlignment.Center,
            Content = new DkIcon { Icon = "More", Foreground = Brush("TextTertiaryBrush") },
        };
        ToolTipService.SetToolTip(button, "More");
        // Each menu button is named for its row or line, so screen readers can tell them apart.
        AutomationProperties.SetName(button, name);
        return button;
    }

    /// <summary>
    /// Looks up an app resource by key; a missing key or a resource that isn't a Brush fails the
    /// cast.
    /// </summary>
    private static Brush Brush(string key) => (Brush)Application.Current.Resources[key];

    // ---- One row of the queue, rebuilt in place when something changes --

    /// <summary>A row whose progress bar can change without the rest of it having to be remade.</summary>
    private sealed class QueueRow
    {
        /// <summary>
        /// Present only while the job is transcribing.
        /// </summary>
        private ProgressBar _bar;
        /// <summary>
        /// Set only for a text state area; it is rewritten only when there is also a bar.
        /// </summary>
        private TextBlock _state;

        /// <summary>The row itself, kept as the same instance for as long as it's cached, since the repeater only needs a new one when it has to.</summary>
        public Border Host { get; } = new() { BorderBrush = Brush("HairlineBrush") };

        /// <summary>
        /// Starts empty, which no built row's signature is, so a new row is always built.
        /// </summary>
        public string Signature { get; private set; } = "";

        /// <summary>What focus can land on, in tab order: what the row opens, its status where there is one, and then its menu.</summary>
        public IReadOnlyList<Control> Stops { get; private set; } = Array.Empty<Control>();

        public void Show(Grid root, ProgressBar bar, TextBlock state, string signature, IReadOnlyList<Control> stops)
        {
            // Replacing the child keeps the Host instance the repeater already holds.
            Host.Child = root;
            _bar = bar;
            _state = state;
            Signature = signature;
            Stops = stops;
        }

        public void UpdateProgress(TranscribeProgress progress)
        {
            if (_bar is not null)
            {
                // Indeterminate when no fraction is known; otherwise the bar shows the fraction
                // from 0 to 1.
                _bar.IsIndeterminate = progress.Fraction is null;
                if (progress.Fraction is { } fraction) _bar.Value = fraction;
            }
            if (_state is not null && _bar is not null) _state.Text = progress.Words();
        }
    }

    /// <summary>Hands the repeater the cached row for each shown id, and lets go of a row when the repeater is done with it.</summary>
    private sealed class RowFactory : IElementFactory
    {
        private readonly TranscribePage _page;

        public RowFactory(TranscribePage page)
        {
            _page = page;
        }

        public UIElement GetElement(ElementFactoryGetArgs args)
        {
            // An id no longer in the store gets an empty border, so the repeater still has an
            // element.
            if (args.Data is not string id || !_page._byId.TryGetValue(id, out var job)) return new Border();
            // The cached host is returned, so the row keeps its instance.
            return _page.RowFor(job).Host;
        }

        public void RecycleElement(ElementFactoryRecycleArgs args)
        {
            if (args.Parent is Panel panel)
            {
                // The element is taken out of the repeater's panel, leaving the cached Host
                // without a parent, so it can be handed out again; ShowRows treats a row with no
                // parent as not shown.
                var index = panel.Children.IndexOf(args.Element);
                if (index >= 0) panel.Children.RemoveAt(index);
            }
        }
    }
}
