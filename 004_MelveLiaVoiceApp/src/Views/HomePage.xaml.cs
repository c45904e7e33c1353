/*
 * Drives the dashboard page: a status panel for the voice session's state, hotkey, model and any
 * hook or model-download problem, plus totals and recent activity read from the history store.
 * Loading attaches handlers to session, history and model-download events, and unloading removes
 * the same ones. Each event goes through Enqueue, so either the status part or the stats part is
 * redrawn on the UI thread. The four stat cards are put back on the grid whenever its width or the
 * text scale changes the column count.
 */
using MelveLia.Voice.Core.Asr;
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.History;
using MelveLia.Voice.Core.Hook;
using MelveLia.Voice.Core.Session;
using MelveLia.Voice.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;

namespace MelveLia.Voice.App.Views;

public sealed partial class HomePage : Page
{
    // The stat cards are named in the XAML and laid out here, so the value
    // rows are built to the available width and text scale.
    private double _textScale = 1;
    /// <summary>
    /// Starts at 4, so no rebuild happens while the computed count stays 4; ApplyStatColumns
    /// rebuilds only when the count differs from this value.
    /// </summary>
    private int _statColumns = 4;

    public HomePage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // Every resize re-checks the column count, and the grid is only rebuilt when that count
        // changes.
        StatsGrid.SizeChanged += (_, _) => ApplyStatColumns();
    }

    internal void SetTextScale(double textScale)
    {
        // Changes under 0.001 count as equal, so repeating the same scale doesn't trigger a
        // re-layout.
        if (Math.Abs(textScale - _textScale) < 0.001) return;
        _textScale = textScale;
        ApplyStatColumns();
    }

    private void ApplyStatColumns()
    {
        var width = StatsGrid.ActualWidth;
        // Before the first layout the width is 0; returning here leaves _statColumns alone, so the
        // next SizeChanged still compares against the old count.
        if (width <= 0) return;
        var columns = DashboardLayout.StatColumns(width, _textScale);
        if (columns == _statColumns) return;
        _statColumns = columns;

        StatsGrid.ColumnDefinitions.Clear();
        StatsGrid.RowDefinitions.Clear();
        for (var i = 0; i < columns; i++)
            StatsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Integer division: with 2 columns this gives 2 rows.
        var rows = 4 / columns;
        for (var r = 0; r < rows; r++)
            StatsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // The order here fixes placement: card i goes to column i % columns and row i / columns.
        Border[] cards = [StatWords, StatTime, StatRecordings, StatPace];
        for (var i = 0; i < cards.Length; i++)
        {
            int col = i % columns, row = i / columns;
            Grid.SetColumn(cards[i], col);
            Grid.SetRow(cards[i], row);
            // A card gets a right divider unless it is in the last column, and a bottom divider
            // unless it is in the last row. With 2 columns, StatWords (col 0, row 0) gets both and
            // StatPace (col 1, row 1) gets neither.
            cards[i].BorderThickness = new Thickness(0, 0, col < columns - 1 ? 1 : 0, row < rows - 1 ? 1 : 0);
        }
    }

    void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The session can be null, so its events are attached only when one exists at load time.
        var session = App.Current.Session;
        if (session is not null)
        {
            session.StateChanged += OnSessionChanged;
            session.PartialChanged += OnSessionChanged;
        }
        HistoryStore.Changed += OnHistoryChanged;
        App.Current.ModelDownloadChanged += OnSessionChanged;
        Refresh();
    }

    void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Mirrors OnLoaded so that no handler, including the one on the static
        // HistoryStore.Changed, keeps this page referenced after it leaves.
        var session = App.Current.Session;
        if (session is not null)
        {
            session.StateChanged -= OnSessionChanged;
            session.PartialChanged -= OnSessionChanged;
        }
        HistoryStore.Changed -= OnHistoryChanged;
        App.Current.ModelDownloadChanged -= OnSessionChanged;
    }

    /// <summary>
    /// Session state, partial text and download progress only touch the status panel; history
    /// changes only touch the stat cards and the activity list.
    /// </summary>
    void OnSessionChanged(object? sender, EventArgs e) => Enqueue(RefreshStatus);
    void OnHistoryChanged(object? sender, EventArgs e) => Enqueue(RefreshStats);

    void Refresh()
    {
        RefreshStatus();
        RefreshStats();
    }

    void RefreshStatus()
    {
        var session = App.Current.Session;
        // With no session, the title and detail fall back to fixed text and the chip to the
        // default push-to-talk chord. The model chip always comes from the saved config.
        StatusTitle.Text = session?.DashboardStatusTitle ?? "MelveLia Voice";
        StatusDetail.Text = session?.DashboardStatusDetail
                            ?? "Hold the key in any app and speak, or click the microphone on the overlay.";
        ChordChip.Text = session?.Chord.Display
                         ?? HotkeyChord.Parse(VoiceConfig.DefaultPushToTalk).Display;

        var model = VoiceConfig.Load().ModelId;
        ModelChip.Text = ModelLabel(model);

        // With no session the state counts as still loading, which also keeps the download prompt
        // hidden.
        var state = session?.State ?? VoiceSessionState.LoadingEngine;
        // The key must never fail silently: keyboard-protection style apps
        // block the hook and hotkeys go dead. Say so, once, up top.
        HookCard.Visibility = session is { HookFailed: true } ? Visibility.Visible : Visibility.Collapsed;
        // A state-specific brush key from OverlayStatus wins. When it gives none, Error falls back
        // to the warning brush and any other state to the pine brush.
        StatusDot.Fill = ThemeBrushes.Get(
            OverlayStatus.StateBrushKey(state)
            ?? (state == VoiceSessionState.Error ? "WarningBrush" : "PineBrush"));

        // A missing model is a first-run blocker, not a footnote: the session
        // reports NeedsModel. Say so where it cannot be missed,
        // with a button that fixes it.
        var needsDownload = state == VoiceSessionState.NeedsModel && !AsrModelStore.IsReady(model);
        // The button shows only when the session reports NeedsModel and the configured model is
        // also not ready in the store.
        DownloadButton.Visibility = needsDownload ? Visibility.Visible : Visibility.Collapsed;
        if (needsDownload)
        {
            // The button tracks the app's one real download, so Retry brings
            // the panel back instead of starting a second copy.
            var phase = App.Current.ModelPhase;
            DownloadButton.Content = ModelDownloadView.HomeButton(phase);
            // Heading and detail override the session's text only when they yield something: a
            // null phase keeps the session title, and a null detail keeps its detail line.
            if (phase is { } p)
            {
                StatusTitle.Text = ModelDownloadView.Heading(p);
            }
            var detail = ModelDownloadView.HomeDetail(
                phase, App.Current.ModelPercent,
                AsrModels.Resolve(model).SizeLabel, App.Current.ModelError);
            if (detail is not null) StatusDetail.Text = detail;
        }
    }

    void Download_Click(object sender, RoutedEventArgs e)
    {
        // When the call reports false, the status is redrawn at once so the button and text match
        // the current model state.
        if (!App.Current.OpenModelDownloadIfMissing()) RefreshStatus();
    }

    void RefreshStats()
    {
        // Totals and the latest 20 entries are re-read from HistoryStore on each call. Counts use
        // the current culture's N0 format, so 12345 words shows as 12,345 under an English
        // culture.
        var totals = HistoryStore.Totals();
        WordsValue.Text = totals.Words.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
        TimeValue.Text = HistoryStore.FormatSpeakingTime(totals.SpeakingSeconds);
        RecordingsValue.Text = totals.Recordings.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
        PaceValue.Text = HistoryStore.FormatPace(totals.AverageWpm);

        var recent = HistoryStore.Recent(20);
        if (recent.Count == 0)
        {
            // With no session, the chord comes from the saved push-to-talk setting.
            var chord = App.Current.Session?.Chord
                ?? HotkeyChord.Parse(VoiceConfig.Load().PushToTalk);
            // Say the key once, not twice; the button sits right below.
            EmptyState.Text = $"Nothing yet. Hold {chord.InText} in any app and speak.";
            EmptyState.Visibility = Visibility.Visible;
            // An empty array replaces the source, so rows from an earlier refresh don't stay
            // visible.
            ActivityList.ItemsSource = Array.Empty<ActivityRow>();
        }
        else
        {
            EmptyState.Visibility = Visibility.Collapsed;
            // Meta joins the time, word count and model with middle dots. The insert label is
            // added only when it is non-empty, so a missing label leaves no trailing separator.
            ActivityList.ItemsSource = recent.Select(e => new ActivityRow
            {
                Snippet = HistoryStore.DisplayText(e),
                Meta = $"{HistoryStore.FormatWhen(e.Timestamp)} · {HistoryStore.FormatWordCount(e.WordCount)} · {HistoryStore.FormatModel(e.Model)}"
                       + (string.IsNullOrEmpty(HistoryStore.InsertLabel(e))
                           ? "" : $" · {HistoryStore.InsertLabel(e)}")
            }).ToArray();
        }
    }

    void HookRetry_Click(object sender, RoutedEventArgs e)
    {
        // Disable the button while the hook is reinstalled so a second click
        // is not silent.
        HookRetryButton.IsEnabled = false;
        try
        {
            var ok = App.Current.RetryHook();
            HookCardDetail.Text = ok
                ? "Hotkeys are back on."
                : "Still blocked. Another app may be holding the keyboard. Restart MelveLia Voice or your PC.";
        }
        finally
        {
            // The finally block re-enables the button and redraws the status even if RetryHook
            // throws, so the hook card follows the session's HookFailed flag.
            HookRetryButton.IsEnabled = true;
            RefreshStatus();
        }
    }

    void Enqueue(Action action)
    {
        // On the UI thread the action runs at once. From any other thread it is posted to this
        // page's dispatcher queue, because controls may only be touched on the thread that owns
        // them.
        if (DispatcherQueue.HasThreadAccess)
        {
            action();
            return;
        }
        UiQueue.Post(DispatcherQueue, () => action());
    }

    static string ModelLabel(string modelId) => AsrModels.Resolve(modelId).Chip;
}
