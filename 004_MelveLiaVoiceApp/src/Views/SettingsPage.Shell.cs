/*
 * Runs the Settings page shell. It builds the page, subscribes to shared download, rewrite host,
 * update, Enhance log, wake and account events while the page is loaded, and switches between a
 * side-by-side layout and a narrow layout where one section fills the card. Each event handler
 * posts its work onto the page's DispatcherQueue, where a Bind method reads the current state
 * again and rewrites the controls. The _ready flag is false while values are written from code, so
 * handlers that check it, such as the sensitivity slider and the engine download refresh, skip
 * saving or rebuilding during that time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelveLia.Voice.Core;
using MelveLia.Voice.Core.Asr;
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.OAuth;
using MelveLia.Voice.Core.Text;
using MelveLia.Voice.Core.Update;
using MelveLia.Voice.Core.Wake;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace MelveLia.Voice.App.Views;

/// <summary>
/// Settings page. Keeps the page shell: loading, inline notices, navigation,
/// switching between the content and making changes. Sections are in the
/// partial class files SettingsPage.*.cs.
/// </summary>
public sealed partial class SettingsPage
{
    /// <summary>
    /// Starts as an empty array rather than null, so BackToSections can search it safely before the
    /// constructor fills it.
    /// </summary>
    private ToggleButton[] _nav = Array.Empty<ToggleButton>();
    /// <summary>
    /// Engine rows keyed by model id, ignoring case; OnEngineDownloadChanged finds the row of the
    /// active download here by the ModelId in the download status.
    /// </summary>
    private readonly Dictionary<string, EngineRow> _rows = new(StringComparer.OrdinalIgnoreCase);

    public SettingsPage()
    {
        InitializeComponent();
        // SettingsPage.NamedElements binds the named fields and hooks their handlers.
        ConnectNamedElements();
        // The notice bar is dismissed in OnUnloaded, so an inline notice does not outlive the
        // page.
        _notice = new UndoBar(SettingsInfoBar, SettingsScroll, "Clear log");
        // Section buttons in display order; BackToSections focuses whichever of these is checked.
        _nav = new[] { NavGeneral, NavShortcuts, NavVoice, NavCleanup, NavWidget, NavMelveLia, NavAbout };
        ShortcutsHost.Content = PageEmbedding.Embed(new ShortcutsPage(), new Thickness(0));
        ModesHost.Content = PageEmbedding.Embed(new ModesPage(), new Thickness(0));
        // Loaded and Unloaded can fire more than once, so each subscription made in OnLoaded has a
        // matching removal in OnUnloaded.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // Narrow-window form, here and the instant the card width changes too.
        SizeChanged += (_, _) => ApplyForm();
        // Esc and Mouse4 also work on the sections list, with no focus needed.
        KeyDown += OnPageKeyDown;
        // Registered with handledEventsToo so a mouse back press still returns to the list when a
        // child control such as a button has already handled the pointer press.
        AddHandler(PointerPressedEvent, new PointerEventHandler(OnPagePointerPressed), handledEventsToo: true);
    }

    /// <summary>
    /// 1.0 is the unscaled text size; ApplyForm passes this value to DashboardLayout to get the
    /// switch point and the section width.
    /// </summary>
    private double _textScale = 1.0;

    /// <summary>Applies the text scale to Settings' widths.</summary>
    internal void SetTextScale(double textScale)
    {
        // Changes under 0.001 are ignored, so a value like 1.2004 against a stored 1.2 causes no
        // relayout.
        if (Math.Abs(textScale - _textScale) < 0.001) return;
        _textScale = textScale;
        ApplyForm();
    }

    // ---------- Section as page ----------
    //
    // On a narrow window the sections list fills the card. A section opens
    // into the whole card and its back control returns to the list. The
    // switch point and the section column grow with the app text scale.
    private void ApplyForm()
    {
        var width = ActualWidth;
        // Before the first layout pass ActualWidth is 0, and there is nothing to fit yet.
        if (width <= 0) return;

        // Recomputed here: the layout that triggers this can land within the
        // hysteresis gap of the threshold, where trusting the saved value
        // would oscillate.
        var fit = DashboardLayout.SectionAsPage(width, _textScale);
        // The log line is written only when the form changes, not on every size change.
        if (fit != _asPage)
        {
            _asPage = fit;
            VoiceLog.Write("settings section as page " + (fit ? "on" : "off"));
        }

        // Three states follow: wide (_asPage false) gives a fixed section column and a star
        // content column; list gives a star section column and hides the content; open hides the
        // section column and gives the content the full width.
        var list = _asPage && !_sectionOpen;
        var open = _asPage && _sectionOpen;

        SectionColumnDef.Width = open
            ? new GridLength(0)
            : list ? new GridLength(1, GridUnitType.Star) : new GridLength(DashboardLayout.SectionWidth(_textScale));
        ContentColumnDef.Width = list
            ? new GridLength(0)
            : new GridLength(1, GridUnitType.Star);

        // With only one column showing in the narrow form, a 20 pixel gap would be wasted space.
        SettingsRoot.ColumnSpacing = _asPage ? 0 : 20;
        SectionList.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
        SettingsScroll.Visibility = list ? Visibility.Collapsed : Visibility.Visible;
        SectionBackButton.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Shows the sections list on a narrow window.</summary>
    internal void ShowSections()
    {
        _sectionOpen = false;
        ApplyForm();
    }

    private void SectionBack_Click(object sender, RoutedEventArgs e) => BackToSections();

    /// <summary>Leaves an open section for the sections list on a narrow
    /// window and focuses the checked section. Reports whether there was a
    /// section to leave.</summary>
    private bool BackToSections()
    {
        if (!_asPage || !_sectionOpen) return false;
        ShowSections();
        // Focus returns to the checked section button so keyboard users land where they left; if
        // no button is checked, focus is left as it is.
        _nav.FirstOrDefault(b => b.IsChecked == true)?.Focus(FocusState.Programmatic);
        return true;
    }

    /// <summary>Esc anywhere on the page returns from an open section to the
    /// sections list.</summary>
    private void OnPageKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Handled is set only when a section was actually closed, so Esc still reaches other
        // handlers on the wide layout or on the list.
        if (e.Key == VirtualKey.Escape && BackToSections()) e.Handled = true;
    }

    private void OnPagePointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // XButton1 is the first extra mouse button, usually the back button; it is treated like
        // Esc.
        if (e.GetCurrentPoint(this).Properties.IsXButton1Pressed && BackToSections()) e.Handled = true;
    }

    // ---------- Form ----------

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // _ready stays false while LoadFromDisk writes saved values into the controls, so change
        // handlers that check it do not save those values again.
        _ready = false;
        LoadFromDisk();
        AsrDownload.Changed += OnEngineDownloadChanged;
        RewriteDownload.Changed += OnRewriteDownloadChanged;
        // App services can be null; each is skipped then, and OnUnloaded performs the same null
        // checks when unsubscribing.
        if (App.Current.RewriteHost is { } host) host.Changed += OnRewriteHostChanged;
        if (App.Current.Updates is { } updates) updates.Changed += OnUpdatesChanged;
        EnhanceLog.Changed += OnEnhanceLogChanged;
        if (App.Current.Wake is { } wake) wake.StatusChanged += OnWakeStatusChanged;
        MelveLiaAccount.Default.FeaturesChanged += OnMelveLiaFeaturesChanged;
        BindEnhanceLog();
        BindUpdate();
        BindMelveLia();
        // Not awaited: the lists fill in later while the rest of the page is already usable.
        RefreshMelveLiaListsAsync();
        _ready = true;
        // Runs after _ready is true, once every card has been bound.
        BringPendingIntoView();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Set first so that work already queued on the dispatcher, such as the engine refresh,
        // finds the page not ready and does nothing.
        _ready = false;
        _notice.Dismiss();
        AsrDownload.Changed -= OnEngineDownloadChanged;
        RewriteDownload.Changed -= OnRewriteDownloadChanged;
        if (App.Current.RewriteHost is { } host) host.Changed -= OnRewriteHostChanged;
        if (App.Current.Updates is { } updates) updates.Changed -= OnUpdatesChanged;
        EnhanceLog.Changed -= OnEnhanceLogChanged;
        if (App.Current.Wake is { } wake) wake.StatusChanged -= OnWakeStatusChanged;
        MelveLiaAccount.Default.FeaturesChanged -= OnMelveLiaFeaturesChanged;
    }

    // ---------- Hands-free ----------

    private void OnEnhanceLogChanged(object? sender, EventArgs e) =>
        UiQueue.Post(DispatcherQueue, BindEnhanceLog);

    private void OnWakeStatusChanged(object? sender, EventArgs e) =>
        UiQueue.Post(DispatcherQueue, BindWakeStatus);

    /// <summary>
    /// Fills the hands-free card from a config the caller has already loaded: fixed wording first,
    /// then each switch and the slider from the saved values.
    /// </summary>
    private void BindWake(MelveLia.Voice.Core.Config.VoiceConfig cfg)
    {
        WakeGroupTitleText.Text = "Hands-free";

        // "Hey Voice" types into whatever is in front and never presses Enter.
        WakeVoiceTitleText.Text = "Listen for “Hey Voice”";
        WakeVoiceSummaryText.Text = "Say “Hey Voice”, then talk. When you stop speaking, Voice types what you said into the app in front. Off by default.";
        WakeVoiceBeforeText.Text = "Before you say “Hey Voice”, Voice checks the microphone on this PC, about a second at a time, only for the phrase. That audio is never recorded, saved, transcribed or sent anywhere.";
        WakeVoiceAfterText.Text = "After it, what you say is dictation, like holding the key: turned into text on this PC and kept in History if History is on.";
        WakeVoiceEarshotText.Text = "Anyone in earshot, or this PC\u2019s own speakers, can say “Hey Voice” and dictate into the app in front.";
        WakeVoiceNoteText.Text = "Changed your mind? Press Esc, or say “never mind”.";
        WakeVoiceSwitch.IsOn = cfg.WakeVoice;

        // Running commands and pressing Enter are a separate opt-in.
        WakeVoiceActionsTitleText.Text = "Let “Hey Voice” run commands and press Enter";
        WakeVoiceActionsSummaryText.Text = "With this on, a “Hey Voice” take can run your commands, and “send it” or “press enter” presses Enter. Off by default, so a “Hey Voice” take only types.";
        WakeVoiceActionsSwitch.IsOn = cfg.WakeVoiceActions;

        WakeJournalTitleText.Text = "Listen for “Hey Journal”";
        WakeJournalSummaryText.Text = "Say “Hey Journal”, then talk. When you pause for about 3 seconds, Voice adds what you said to today\u2019s note in your MelveLia journal. Off by default.";
        WakeJournalBeforeText.Text = "Before you say “Hey Journal”, Voice checks the microphone on this PC, about a second at a time, only for the phrase. That audio is never recorded, saved, transcribed or sent anywhere.";
        WakeJournalAfterText.Text = "After it, what you say is turned into text on this PC and added to Journal in your MelveLia notes under the time you spoke. The audio isn\u2019t kept, and the entry isn\u2019t saved in History.";
        WakeJournalLeavesText.Text = "Only the text goes to your MelveLia account. If MelveLia can\u2019t be reached, the entry waits on this PC and is added later.";
        WakeJournalNoteText.Text = "Changed your mind? Press Esc, or say “never mind”.";
        WakeJournalReconnectText.Text = "Sign in to MelveLia again in Account so Voice can add to your notes.";
        WakeJournalSwitch.IsOn = cfg.WakeJournal;
        BindJournalReconnect();

        BindTowerGrant(cfg);
        WakeTitleText.Text = "Listen for “Hey Tower”";
        WakeSummaryText.Text = "Say “Hey Tower”, then ask Tower in Harbor Console a question, hands-free. Off by default.";
        WakeBeforeText.Text = "Before you say “Hey Tower”, Voice checks the microphone on this PC, about a second at a time, only for the phrase. That audio is never recorded, saved, transcribed or sent anywhere.";
        WakeAfterText.Text = "After it, what you say next is turned into text on this PC. The audio isn't kept.";
        WakeLeavesText.Text = "Only the text of your question goes to Tower, which sends it to Claude to answer. Nothing leaves this PC until you say “Hey Tower”, and then only your words, never your voice.";
        WakeNoteText.Text = "Changed your mind? Press Esc, or say “never mind”.";
        WakeMicText.Text = "While Voice listens for a phrase, Windows shows the microphone as in use. These settings apply to every phrase.";
        WakeBatteryTitleText.Text = "Pause on battery";
        WakeBatterySummaryText.Text = "Close the microphone while this PC runs on its battery.";
        WakeSensitivityTitleText.Text = "Sensitivity";
        WakeSensitivitySummaryText.Text = "Higher hears each phrase more readily, and may wake by mistake more often.";
        WakeSwitch.IsOn = cfg.WakeTower;
        WakeBatterySwitch.IsOn = cfg.WakeTowerPauseOnBattery;
        // Keeps a saved value outside the slider's range within it, for example 130 becomes 100
        // and -5 becomes 0.
        WakeSensitivitySlider.Value = Math.Clamp(cfg.WakeTowerSensitivity, 0, 100);
        BindWakeStatus();
    }

    /// <summary>Shows the "Hey Tower" card depending on the account's Tower
    /// grant, the setting and whether Tower is installed.</summary>
    private void BindTowerGrant(MelveLia.Voice.Core.Config.VoiceConfig cfg)
    {
        // TowerGrant.ShowsCard decides from three inputs: the account grant, the saved setting and
        // whether Tower is installed.
        RowWakeTower.Visibility = TowerGrant.ShowsCard(TowerGrant.Held(), cfg.WakeTower, TowerPipe.TowerInstalled())
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void BindJournalReconnect() =>
        WakeJournalReconnectText.Visibility = MelveLiaAccount.Default.NotesNeedReconnect()
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>Account features changed: rebinds the Tower card, the
    /// reconnect prompt and the wake status.</summary>
    private void OnMelveLiaFeaturesChanged(object? sender, EventArgs e) =>
        UiQueue.Post(DispatcherQueue, () =>
        {
            // The config is loaded again because the account event carries no settings.
            BindTowerGrant(MelveLia.Voice.Core.Config.VoiceConfig.Load());
            BindJournalReconnect();
            BindWakeStatus();
        });

    private void BindWakeStatus()
    {
        var cfg = MelveLia.Voice.Core.Config.VoiceConfig.Load();
        // Without a wake service the status reads as Off; Tower counts as enabled only while the
        // grant is held, so a setting left on after losing the grant is not reported as listening.
        WakeStatusText.Text = WakeCopy.Status(App.Current.Wake?.Status ?? WakeStatus.Off,
            cfg.WakeVoice, cfg.WakeTower && TowerGrant.Held(), cfg.WakeJournal);
    }

    private void WakeSensitivity_Changed(object sender, RangeBaseValueChangedEventArgs e)
    {
        // Skips writes during binding and when the slider reports NaN; otherwise the value is
        // rounded, so 42.6 is saved as 43.
        if (!_ready || double.IsNaN(WakeSensitivitySlider.Value)) return;
        MelveLia.Voice.Core.Config.VoiceConfig.Update(
            c => c.WakeTowerSensitivity = (int)Math.Round(Math.Clamp(WakeSensitivitySlider.Value, 0, 100)));
    }

    private void BindEnhanceLog()
    {
        var entries = EnhanceLog.Read();
        // With no entries the list is hidden and Clear is disabled, since there is nothing to
        // delete.
        if (entries.Count == 0)
        {
            EnhanceLogSummary.Text =
                "No enhancements yet. Each on-device rewrite is listed here with its engine and time. What you said is not stored.";
            EnhanceLogList.Visibility = Visibility.Collapsed;
            EnhanceLogClearButton.IsEnabled = false;
            return;
        }

        // Only runs with the outcome "ok" count as used; other outcomes still count toward the run
        // total.
        var used = entries.Count(e => e.Outcome == "ok");
        // Runs with no recorded time (Ms of 0 or less) are left out of the typical time.
        var times = entries.Where(e => e.Ms > 0).Select(e => e.Ms).Order().ToList();
        // Takes the middle item, the upper one for an even count: for times 800, 1200, 3000 and
        // 5000 ms, index 2 gives 3000 ms, shown as "typical 3.0 s".
        var typical = times.Count == 0 ? 0 : times[times.Count / 2];
        // For example, four entries with three "ok" read "4 runs, 3 used, typical 3.0 s. What you
        // said is not stored."
        EnhanceLogSummary.Text =
            $"{entries.Count}" + (entries.Count == 1 ? " run" : " runs") +
            $", {used} used" +
            (times.Count == 0 ? "" : $", typical {typical / 1000.0:0.0} s") +
            ". What you said is not stored.";
        // At most 20 entries are listed, in the order EnhanceLog.Read returns them.
        EnhanceLogList.Text = string.Join("\n", entries.Take(20).Select(EnhanceLog.Describe));
        EnhanceLogList.Visibility = Visibility.Visible;
        EnhanceLogClearButton.IsEnabled = true;
    }

    private async void EnhanceLogClear_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // async void lets no exception escape, so a failing prompt is logged and the log is
            // kept; the log is cleared only when the user confirms.
            if (!await DestructiveDialog.AskAsync(
                    XamlRoot,
                    "Clear the Enhance log?",
                    "Deletes the list of past AI rewrite runs on this PC. This cannot be undone.",
                    "Clear log"))
                return;
        }
        catch (Exception ex)
        {
            VoiceLog.Write("enhance log clear prompt", ex);
            return;
        }
        EnhanceLog.Clear();
        VoiceLog.Write("enhance log cleared");
    }

    private void OnRewriteDownloadChanged(object? sender, EventArgs e) =>
        UiQueue.Post(DispatcherQueue, BindRewrite);

    private void OnRewriteHostChanged(object? sender, EventArgs e) =>
        UiQueue.Post(DispatcherQueue, BindRewrite);

    private void BindRewrite()
    {
        // Guards binds that arrive before the rewrite card's controls exist.
        if (RewriteSizeText is null) return;   // no AI rewrite card yet
        var installed = RewriteModels.Installed;
        // Peek only: when nothing is known yet, the probe is warmed and the
        // card rebinds once it lands.
        var peeked = RewriteModels.TryPeekPreferred(out var candidate);
        // The probe is warmed only when the peek found nothing; BindRewrite itself never waits.
        if (!peeked) WarmProbeThenRebind();
        // The candidate is passed only when the peek succeeded, so an unset out value is never
        // used.
        var faster = RewriteCardCopy.FasterBuild(installed, peeked ? candidate : null);
        var status = RewriteDownload.Status;
        var isInstalled = installed is not null;
        var downloading = status.Phase == AsrDownloadPhase.Downloading;

        // Size line priority: the label of a running download, then the faster build, then the
        // installed model's size, then the peeked candidate's size, then a fixed estimate.
        RewriteSizeText.Text = downloading && !string.IsNullOrEmpty(status.SizeLabel)
            ? RewriteCardCopy.SizeLine(status.SizeLabel!)
            : faster is not null ? RewriteCardCopy.FasterBuildLine(faster)
            : isInstalled ? RewriteCardCopy.SizeLine(installed!.SizeLabel)
            : peeked ? RewriteCardCopy.SizeLine(candidate.SizeLabel)
            : "About 3 to 4 GB once. Works offline after that.";

        // Download stays for an install not built for this machine, so the
        // faster build can be taken.
        RewriteDownloadButton.Visibility = (!isInstalled || faster is not null) && !downloading
            ? Visibility.Visible : Visibility.Collapsed;
        RewriteCancelButton.Visibility = downloading ? Visibility.Visible : Visibility.Collapsed;
        // Uninstall depends on any stored model, not only the one detected as installed, and is
        // hidden during a download.
        RewriteUninstallButton.Visibility =
            !downloading && RewriteModelStore.HasAny() ? Visibility.Visible : Visibility.Collapsed;

        RewriteProgress.Visibility = downloading ? Visibility.Visible : Visibility.Collapsed;
        // Progress is set only with a known positive total, which avoids dividing by zero; 512 MB
        // of 2048 MB gives 0.25.
        if (downloading && status.TotalBytes is > 0)
            RewriteProgress.Value = Math.Clamp(status.BytesReceived / (double)status.TotalBytes.Value, 0, 1);

        var host = App.Current.RewriteHost;
        // "Enhancing" means rewrite is switched on and the host is still loading the model.
        var enhancing = VoiceConfig.Load().LocalAiRewrite && (host?.IsLoading ?? false);
        // When not downloading, the phase is passed to RewriteCardCopy.Status only for a download
        // of a model other than the installed one; otherwise Idle is passed, so a finished install
        // shows as installed.
        if (downloading)
        {
            // 1048576 bytes per MB, so 524288000 bytes shows as "500 MB".
            var mb = status.BytesReceived / 1048576.0;
            var total = (status.TotalBytes ?? 0) / 1048576.0;
            RewriteStatusText.Text =
                "Downloading " + mb.ToString("0") + " MB of " + total.ToString("0") + " MB" +
                (string.IsNullOrEmpty(status.FileName) ? "" : " (" + status.FileName + ")");
        }
        else RewriteStatusText.Text = RewriteCardCopy.Status(isInstalled, enhancing,
            status.ModelId is { } modelId && modelId != installed?.Id ? status.Phase : AsrDownloadPhase.Idle,
            status.Error);

        // The host's own device line comes first; the computed line is used when there is no host
        // or it has no line yet.
        RewriteDeviceText.Text = host?.DeviceLine
            ?? RewriteCardCopy.DeviceLine(isInstalled, enhancing, null, null);
        RewriteDeviceText.Visibility =
            RewriteDeviceText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Warn only when the model is installed, not loading, and runs on the
        // CPU.
        var onCpu = VoiceConfig.Load().LocalAiRewriteForceCpu
            || string.Equals(host?.Device, "cpu", StringComparison.OrdinalIgnoreCase);
        // The CPU warning needs three things: an installed model, no loading in progress, and
        // either forced CPU or the host reporting "cpu" in any case.
        RewriteSlowText.Visibility = isInstalled && !enhancing && onCpu
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Off-UI-path probe; rebinds when the mapping lands.</summary>
    private void WarmProbeThenRebind()
    {
        // Once set, later binds on this page skip warming, so repeated binds start at most one
        // probe.
        if (_probeKicked) return;
        _probeKicked = true;
        // The continuation runs on the thread pool (TaskScheduler.Default) even if warming fails,
        // so the rebind is posted to the dispatcher, and only when the probe now has a result.
        RewriteAdapterProbe.WarmAsync().ContinueWith(_ =>
        {
            if (RewriteAdapterProbe.TryPeek(out var _))
                UiQueue.Post(DispatcherQueue, BindRewrite);
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// The download itself belongs to App, so it continues whichever page is showing.
    /// </summary>
    private void RewriteDownload_Click(object sender, RoutedEventArgs e) =>
        App.Current.StartRewriteDownload();

    private void RewriteCancel_Click(object sender, RoutedEventArgs e) =>
        App.Current.CancelRewriteDownload();

    /// <summary>
    /// Keeps the engine rows' progress and Use/Download buttons in step with
    /// the shared download, whichever page and window the user came from.
    /// </summary>
    private void OnEngineDownloadChanged(object? sender, EventArgs e)
    {
        UiQueue.Post(DispatcherQueue, () =>
        {
            // Callbacks that land after unload, or while a rebuild is under way, are dropped.
            if (!_ready) return;

            var s = AsrDownload.Status;
            // Fast path: while a download is running and its model has a row, only that row's
            // progress is updated.
            if (s.Phase == AsrDownloadPhase.Downloading && s.ModelId is { } active
                && _rows.TryGetValue(active, out var downloadRow))
            {
                ApplyDownloadProgress(downloadRow, s);
                return;
            }

            // Nothing live on the engine rows: rebuild them from a download that
            // finished, failed or was cancelled while the page wasn't looking.
            _ready = false;
            FillModels(VoiceConfig.Load().ModelId);
            _ready = true;
        });
    }
}
