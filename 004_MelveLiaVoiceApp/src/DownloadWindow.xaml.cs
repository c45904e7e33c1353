using System;
using MelveLia.Voice.App.Controls;
using MelveLia.Voice.App.Win32;
using MelveLia.Voice.Core;
using MelveLia.Voice.Core.Asr;
using MelveLia.Voice.Core.Audio;
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.Insert;
using MelveLia.Voice.Core.OAuth;
using MelveLia.Voice.Core.Session;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.System;
using WinRT.Interop;

namespace MelveLia.Voice.App;

/// <summary>
/// A small client surface: the first-run setup and every later model download. It lives in
/// the tray and hides there when closed.
/// </summary>
public sealed partial class DownloadWindow : Window
{
    const int WidthDips = 400;
    const int HeightDips = 404;
    const string MicListening = "Listening. Nothing is recorded or saved.";

    bool _quit;
    ModelDownloadPhase _phase;
    ModelDownloadProgress? _lastProgress;
    string? _error;

    FirstRunFlow? _flow;
    MicLevelMeter? _meter;
    DispatcherQueueTimer? _meterTimer;
    bool _micErrorShown;
    bool _fillingMics;
    // Re-entrancy guard for the MelveLia connect step.
    bool _connecting;
    // Extended window styles toggled by SetNoActivate.
    const int GwlExstyle = -20;
    const int WsExNoactivate = 0x08000000;
    const int WsExToolwindow = 0x80;
    const int WsExAppwindow = 0x00040000;

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    static extern nint GetWindowLongPtr(nint hWnd, int nIndex);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    static extern nint SetWindowLongPtr(nint hWnd, int nIndex, nint dwNewLong);

    public DownloadWindow()
    {
        InitializeComponent();
        VoiceDialogChrome.Attach(this, AppTitleBar, WidthDips, HeightDips, false);
        // The height follows the content, so HeightDips acts only as the starting size.
        VoiceDialogChrome.FitHeightToContent(this, Root);
        // Dictated insertion must not land in this window.
        InsertGuard.BlockWindow(WindowNative.GetWindowHandle(this));
        AppWindow.Closing += OnClosing;
    }

    internal bool IsShowingReady => _flow == null && _phase == ModelDownloadPhase.Ready;
    internal bool IsInSetup => _flow != null;

    /// <summary>True while the window is visible, not retreated and not minimized.</summary>
    internal bool IsOnScreen
    {
        get
        {
            try
            {
                var w = AppWindow;
                // A retreated or hidden window counts as off screen even if the AppWindow still
                // exists.
                if (w == null || !w.IsVisible || XamlLifetime.IsRetreated(w)) return false;
                return !(w.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized });
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>Quit's exit for the window: tear the setup down, dispose the level meter and
    /// let the close through.</summary>
    internal void DestroyForQuit()
    {
        // Set before anything else so OnClosing lets the Close below through and a pending
        // Connect_Click stops before touching the UI.
        _quit = true;
        EndSetup();
        _meter?.Dispose();
        _meter = null;
        // Balances the block added in the constructor; the practice step also blocks and unblocks
        // this same handle.
        InsertGuard.UnblockWindow(WindowNative.GetWindowHandle(this));
        Close();
    }

    /// <summary>Ends any setup and hides the window to the tray.</summary>
    internal void HideToTray()
    {
        // Capture this before EndSetup, which clears _flow and would otherwise hide that setup was
        // open.
        bool wasSetup = _flow != null;
        EndSetup();
        if (wasSetup) App.Current.FirstRunSetupClosed();
        // No DWM transitions while hiding.
        WindowTransitions.Set(WindowNative.GetWindowHandle(this), false);
        XamlLifetime.HideOrRetreat(this, "download", withTaskbarFlags: true);
    }

    /// <summary>Restores, shows and activates the window, with DWM transitions back on.</summary>
    internal void BringToFront()
    {
        try
        {
            XamlLifetime.Restore(this);
            SetNoActivate(false);
            AppWindow.IsShownInSwitchers = true;
            AppWindow.Show();
            if (AppWindow.Presenter is OverlappedPresenter overlapped)
                overlapped.Restore();
            WindowTransitions.Set(WindowNative.GetWindowHandle(this), true);
        }
        catch (Exception)
        {
        }
        // Called outside the try so the window is still activated if one of the restore steps
        // throws.
        Activate();
    }

    internal void ShowDownloading(string? detail = null)
    {
        // Any running setup is torn down first; every non-setup view assumes _flow is null.
        EndSetup();
        _lastProgress = null;
        _error = null;
        SetPhase(ModelDownloadPhase.Downloading);
        Progress.ShowError = false;
        Progress.ShowPaused = false;
        Progress.IsIndeterminate = true;
        Progress.Value = 0;
        StatusLabel.Foreground = ThemeBrushes.Get("TextTertiaryBrush");
        StatusLabel.Text = "Starting download…";
        if (!string.IsNullOrWhiteSpace(detail))
            DetailLabel.Text = detail;
    }

    internal void ShowFailure(string message)
    {
        EndSetup();
        SetPhase(ModelDownloadPhase.Failed);
        Progress.IsIndeterminate = false;
        Progress.ShowPaused = false;
        Progress.ShowError = true;
        StatusLabel.Foreground = ThemeBrushes.Get("DangerBrush");
        StatusLabel.Text = string.IsNullOrWhiteSpace(message)
            ? ModelDownloadError.Message(ModelDownloadErrorKind.Other)
            : message;
    }

    internal void ShowStopped()
    {
        EndSetup();
        SetPhase(ModelDownloadPhase.Stopped);
        Progress.IsIndeterminate = false;
        Progress.ShowError = false;
        Progress.ShowPaused = true;
        StatusLabel.Foreground = ThemeBrushes.Get("TextTertiaryBrush");
        StatusLabel.Text = ModelDownloadView.StoppedStatus;
    }

    internal void ShowReady(string chord)
    {
        EndSetup();
        SetPhase(ModelDownloadPhase.Ready);
        ShowReadyProgress(chord);
        DetailLabel.Text = "The voice model is on this PC. You can close this window.";
    }

    // --- first-run setup ---

    /// <summary>Begins the first-run setup on this window at the flow's current step.</summary>
    internal void StartSetup(FirstRunFlow flow)
    {
        EndSetup();
        _flow = flow;
        // Setup assumes a download is running unless the flow says the model is ready.
        // SetSetupDownload later reports the real phase.
        _phase = flow.ModelReady ? ModelDownloadPhase.Ready : ModelDownloadPhase.Downloading;
        _error = null;
        VoiceLog.Write("first-run setup start modelReady=" + flow.ModelReady);
        EnterStep();
    }

    /// <summary>Updates the setup's download row; ignored outside setup.</summary>
    internal void SetSetupDownload(ModelDownloadPhase phase, string? error = null)
    {
        if (_flow is null) return;
        _phase = phase;
        _error = error;
        RenderSetupDownload();
    }

    /// <summary>The model finished during setup: re-enter the current step where it shows the
    /// model state, otherwise refresh the download row.</summary>
    internal void SetupModelReady()
    {
        var flow = _flow;
        // Returns when setup is over or the model is already marked ready, so a repeat call does
        // nothing.
        if (flow == null || flow.ModelReady) return;
        var wasWaiting = flow.WaitingForModel;
        flow.ModelReady = true;
        _phase = ModelDownloadPhase.Ready;
        _error = null;
        VoiceLog.Write("first-run model ready step=" + flow.Step + " waited=" + wasWaiting);
        // Only Welcome and Model show model-dependent content in the step body. Other steps
        // refresh just the download row.
        if (flow.Step == FirstRunStep.Welcome || flow.Step == FirstRunStep.Model) EnterStep();
        else RenderSetupDownload();
    }

    // --- progress reporting ---

    internal void Report(ModelDownloadProgress progress)
    {
        _lastProgress = progress;
        if (_flow != null)
        {
            // During setup, progress updates the setup row only while downloading. _lastProgress
            // is still stored above for later renders.
            if (_phase == ModelDownloadPhase.Downloading) RenderSetupDownload();
            return;
        }
        // After a stop, failure or ready, a late progress report must not overwrite that final
        // state.
        if (_phase != ModelDownloadPhase.Downloading) return;
        Progress.ShowError = false;
        if (string.Equals(progress.Status, "loading engine", StringComparison.OrdinalIgnoreCase))
        {
            // The files are in place; the engine is loading.
            Progress.IsIndeterminate = false;
            Progress.Value = 100;
            StatusLabel.Foreground = ThemeBrushes.Get("TextTertiaryBrush");
            StatusLabel.Text = AsrProgress.FormatLine(progress);
            DetailLabel.Text = "Files are on disk. Loading the speech engine…";
            return;
        }
        // With no known percent the bar stays indeterminate rather than showing a stale value.
        if (AsrProgress.Percent(progress) is double pct)
        {
            Progress.IsIndeterminate = false;
            Progress.Value = pct;
        }
        else
        {
            Progress.IsIndeterminate = true;
        }
        var line = AsrProgress.FormatLine(progress);
        // An empty line keeps the previous status text.
        if (line.Length > 0)
        {
            StatusLabel.Foreground = ThemeBrushes.Get("TextTertiaryBrush");
            StatusLabel.Text = line;
        }
    }

    void ShowReadyProgress(string chord)
    {
        Progress.ShowError = false;
        Progress.ShowPaused = false;
        Progress.IsIndeterminate = false;
        Progress.Value = 100;
        StatusLabel.Foreground = ThemeBrushes.Get("PineBrush");
        StatusLabel.Text = "Ready. Hold " + chord + " to dictate.";
    }

    // --- internals ---

    void SetPhase(ModelDownloadPhase phase)
    {
        _phase = phase;
        StepLabel.Visibility = Visibility.Collapsed;
        Heading.Text = ModelDownloadView.Heading(phase);
        ShowPanel(DownloadPanel);
        SecondaryButton.IsEnabled = true;
        PrimaryButton.IsEnabled = true;
        // The link text always comes from the Downloading label. The phase only decides whether
        // the link is visible.
        DownloadAction.Content = ModelDownloadView.ActionLink(ModelDownloadPhase.Downloading);
        DownloadAction.Visibility = ModelDownloadView.CanCancel(phase) ? Visibility.Visible : Visibility.Collapsed;
        DownloadAction.IsEnabled = true;
        if (ModelDownloadView.CanCancel(phase))
        {
            SecondaryButton.Visibility = Visibility.Collapsed; // cancel is the only exit
            PrimaryButton.Content = "Close";
            PrimaryButton.Visibility = Visibility.Visible;
        }
        else if (ModelDownloadView.CanRetry(phase))
        {
            SecondaryButton.Content = "Close";
            SecondaryButton.Visibility = Visibility.Visible;
            PrimaryButton.Content = "Retry";
            PrimaryButton.Visibility = Visibility.Visible;
        }
        else
        {
            SecondaryButton.Visibility = Visibility.Collapsed;
            PrimaryButton.Content = "Close";
            PrimaryButton.Visibility = Visibility.Visible;
        }
    }

    void ShowPanel(FrameworkElement? panel)
    {
        DownloadPanel.Visibility = panel == DownloadPanel ? Visibility.Visible : Visibility.Collapsed;
        MicPanel.Visibility = panel == MicPanel ? Visibility.Visible : Visibility.Collapsed;
        PracticePanel.Visibility = panel == PracticePanel ? Visibility.Visible : Visibility.Collapsed;
        ConnectPanel.Visibility = panel == ConnectPanel ? Visibility.Visible : Visibility.Collapsed;
    }

    void Primary_Click(object sender, RoutedEventArgs e)
    {
        if (_flow is { } flow)
        {
            LeaveStep(flow.Step);
            // LeaveStep runs first so the mic meter and practice target of the old step are
            // released before the flow advances.
            if (flow.Next() == FirstRunStep.Done)
            {
                VoiceLog.Write("first-run setup done");
                HideToTray();
                return;
            }
            EnterStep();
            return;
        }
        if (ModelDownloadView.CanRetry(_phase)) App.Current.RetryModelDownload();
        else HideToTray();
    }

    void Secondary_Click(object sender, RoutedEventArgs e)
    {
        if (_flow is { } flow)
        {
            VoiceLog.Write("first-run setup skipped at " + flow.Step);
            HideToTray();
            return;
        }
        HideToTray();
    }

    void Root_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Escape acts only when the secondary button is shown and enabled. While a download can be
        // cancelled it is hidden, so Escape does nothing then.
        if (e.Key != VirtualKey.Escape || SecondaryButton == null || SecondaryButton.Visibility != Visibility.Visible || !SecondaryButton.IsEnabled)
            return;
        e.Handled = true;
        Secondary_Click(SecondaryButton, new RoutedEventArgs());
    }

    void DownloadAction_Click(object sender, RoutedEventArgs e)
    {
        if (ModelDownloadView.CanCancel(_phase))
        {
            // Both links are disabled so a second click cannot cancel again before the phase
            // change re-enables them.
            DownloadAction.IsEnabled = false;
            SetupAction.IsEnabled = false;
            App.Current.CancelModelDownload();
        }
        else if (ModelDownloadView.CanRetry(_phase))
        {
            App.Current.RetryModelDownload();
        }
    }

    // --- step machine ---

    void EnterStep()
    {
        var flow = _flow;
        if (flow == null) return;
        Heading.Text = flow.Heading;
        DetailLabel.Text = flow.Detail;
        StepLabel.Text = flow.StepLabel;
        // Steps with number 0 show no step caption.
        StepLabel.Visibility = flow.StepNumber > 0 ? Visibility.Visible : Visibility.Collapsed;
        PrimaryButton.Content = flow.PrimaryLabel;
        PrimaryButton.Visibility = Visibility.Visible;
        PrimaryButton.IsEnabled = true;
        SecondaryButton.Content = flow.SkipLabel;
        SecondaryButton.Visibility = flow.CanSkip ? Visibility.Visible : Visibility.Collapsed;
        SecondaryButton.IsEnabled = true;
        switch (flow.Step)
        {
            case FirstRunStep.Mic:
                ShowPanel(MicPanel);
                OpenMicCheck();
                break;
            case FirstRunStep.Model:
                if (flow.WaitingForModel)
                {
                    ShowPanel(DownloadPanel); // the install still running, showing its real phase
                }
                else
                {
                    ShowPanel(PracticePanel);
                    // The practice box is where words ARE wanted.
                    InsertGuard.UnblockWindow(WindowNative.GetWindowHandle(this));
                    PracticeTarget.Show(WindowNative.GetWindowHandle(this));
                    PracticeBox.Text = "";
                    PracticeStatus.Text = "";
                    PracticeBox.Focus(FocusState.Programmatic);
                }
                break;
            case FirstRunStep.Connect:
                ShowPanel(ConnectPanel);
                BindConnect(null);
                break;
            default:
                ShowPanel(null);
                break;
        }
        RenderSetupDownload();
    }

    void RenderSetupDownload()
    {
        // Outside setup the compact row is never shown. The main download panel covers progress.
        if (_flow is not { } flow)
        {
            SetupDownload.Visibility = Visibility.Collapsed;
            return;
        }
        var pct = _lastProgress == null ? null : AsrProgress.Percent(_lastProgress);
        var action = ModelDownloadView.ActionLink(_phase);
        var error = _phase == ModelDownloadPhase.Failed;
        var status = ModelDownloadView.SetupStatus(_phase, pct, _error);
        var brush = ThemeBrushes.Get(error ? "DangerBrush" : "TextTertiaryBrush");
        // While waiting on the Model step, the full download panel is used and the compact row
        // stays hidden so progress is not shown twice.
        if (flow.WaitingForModel)
        {
            SetupDownload.Visibility = Visibility.Collapsed;
            ApplyBar(Progress, pct);
            StatusLabel.Foreground = brush;
            // The per-file line is shown only while downloading. Other phases use the summarized
            // setup status.
            StatusLabel.Text = _phase != ModelDownloadPhase.Downloading
                ? status
                : _lastProgress is { } latest ? AsrProgress.FormatLine(latest) : "Starting download…";
            DownloadAction.Content = action;
            DownloadAction.Visibility = action == null ? Visibility.Collapsed : Visibility.Visible;
            DownloadAction.IsEnabled = true;
            return;
        }
        SetupDownload.Visibility = flow.ModelReady ? Visibility.Collapsed : Visibility.Visible;
        ApplyBar(SetupProgress, pct);
        SetupStatus.Foreground = brush;
        SetupStatus.Text = status;
        SetupAction.Content = action;
        SetupAction.Visibility = action == null ? Visibility.Collapsed : Visibility.Visible;
        SetupAction.IsEnabled = true;
    }

    void ApplyBar(ProgressBar bar, double? percent)
    {
        bar.ShowError = _phase == ModelDownloadPhase.Failed;
        bar.ShowPaused = _phase == ModelDownloadPhase.Stopped;
        if (percent.HasValue)
        {
            bar.IsIndeterminate = false;
            bar.Value = percent.Value;
        }
        else
        {
            // Without a percent the bar animates only while downloading. Stopped and failed bars
            // keep their last value.
            bar.IsIndeterminate = _phase == ModelDownloadPhase.Downloading;
        }
    }

    void LeaveStep(FirstRunStep step)
    {
        switch (step)
        {
            case FirstRunStep.Mic: CloseMicCheck(); break;
            case FirstRunStep.Model:
                // Restores the constructor's block that EnterStep lifted for the practice box.
                InsertGuard.BlockWindow(WindowNative.GetWindowHandle(this));
                PracticeTarget.Hide(WindowNative.GetWindowHandle(this));
                break;
        }
    }

    void EndSetup()
    {
        var flow = _flow;
        if (flow == null) return;
        LeaveStep(flow.Step);
        _flow = null;
        ShowPanel(DownloadPanel);
        StepLabel.Visibility = Visibility.Collapsed;
        SetupDownload.Visibility = Visibility.Collapsed;
    }

    void OpenMicCheck()
    {
        FillMics();
        LevelBar.Value = 0;
        ShowMicStatus(null);
        // One meter is created and reused across visits to the mic step; only DestroyForQuit
        // disposes it.
        _meter ??= new MicLevelMeter(() => new MicCapture(true));
        _meter.StartAsync();
        // The timer is created once, so later visits do not add a second Tick handler.
        if (_meterTimer == null)
        {
            _meterTimer = DispatcherQueue.CreateTimer();
            // Polls the level about 20 times a second.
            _meterTimer.Interval = TimeSpan.FromMilliseconds(50);
            _meterTimer.Tick += (_, _) => OnMeterTick();
        }
        _meterTimer.Start();
    }

    void CloseMicCheck()
    {
        try
        {
            _meterTimer?.Stop();
        }
        catch (Exception)
        {
        }
        _meter?.StopAsync();
        LevelBar.Value = 0;
    }

    void OnMeterTick()
    {
        if (_meter == null) return;
        // Poll's value is scaled by 100 for the 0–100 bar, so a poll of 0.374 shows as 37.
        LevelBar.Value = Math.Round((double)(_meter.Poll() * 100f));
        var error = _meter.Error;
        // The status is rewritten only when an error appears or clears, not on every tick.
        if ((error != null) != _micErrorShown) ShowMicStatus(error);
    }

    void ShowMicStatus(string? error)
    {
        _micErrorShown = error != null;
        MicStatus.Foreground = ThemeBrushes.Get(error == null ? "TextTertiaryBrush" : "DangerBrush");
        MicStatus.Text = error ?? MicListening;
    }

    void FillMics()
    {
        _fillingMics = true;
        try
        {
            var preferred = VoiceConfig.Load().PreferredInputDevice;
            var choices = new System.Collections.Generic.List<ChoiceOption> { new("Windows default", "") };
            int selected = 0;
            foreach (var mic in MicCapture.ListDevices())
            {
                // Index 0 is "Windows default". choices.Count taken before the Add is the index
                // this mic will get, so a matching preferred id selects it.
                if (MicCapture.SameDeviceId(preferred, mic.Id)) selected = choices.Count;
                choices.Add(new ChoiceOption(mic.Name, mic.Id));
            }
            PickOne.Fill(MicBox, ChoiceKind.CheckList, choices, selected);
        }
        finally
        {
            _fillingMics = false;
        }
    }

    void MicBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes count only during a setup step that opens the mic, and never while the
        // list is being filled.
        if (_fillingMics || _flow is not { OpensMic: true }) return;
        var id = PickOne.SelectedTag(MicBox) as string;
        var current = VoiceConfig.Load().PreferredInputDevice;
        // An empty id stands for "Windows default", so an empty current value is treated as the
        // same choice. No write and no meter restart happen when nothing changed.
        if (string.IsNullOrWhiteSpace(id) ? string.IsNullOrWhiteSpace(current) : MicCapture.SameDeviceId(id, current))
            return;
        var cfg = VoiceConfig.Update(c =>
        {
            c.PreferredInputDevice = string.IsNullOrEmpty(id) ? null : id;
            // A fallback equal to the new preferred device would add nothing, so it is cleared.
            if (MicCapture.SameDeviceId(c.PreferredInputDevice, c.FallbackInputDevice)) c.FallbackInputDevice = null;
        });
        VoiceLog.Write("first-run mic " + (cfg.PreferredInputDevice == null ? "default" : "preferred"));
        // The meter must reopen capture on the newly chosen device.
        _meter?.RestartAsync();
    }

    void PracticeBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_flow is not { AcceptsDictation: true }) return;
        if (string.IsNullOrWhiteSpace(PracticeBox.Text))
        {
            PracticeStatus.Text = "";
            return;
        }
        PracticeStatus.Foreground = ThemeBrushes.Get("PineBrush");
        PracticeStatus.Text = "It works. Your words go wherever the cursor is.";
    }

    void BindConnect(string? error)
    {
        ConnectButton.IsEnabled = !_connecting;
        if (error != null)
        {
            ConnectStatus.Foreground = ThemeBrushes.Get("DangerBrush");
            ConnectStatus.Text = error;
            ConnectButton.Visibility = Visibility.Visible;
            return;
        }
        var snapshot = MelveLiaAccount.Default.Snapshot();
        if (snapshot.State == MelveLiaSignInState.SignedIn)
        {
            ConnectStatus.Foreground = ThemeBrushes.Get("PineBrush");
            ConnectStatus.Text = string.IsNullOrEmpty(snapshot.Email) ? "Connected." : "Connected as " + snapshot.Email + ".";
            ConnectButton.Visibility = Visibility.Collapsed;
            return;
        }
        ConnectStatus.Foreground = ThemeBrushes.Get("TextTertiaryBrush");
        ConnectStatus.Text = _connecting ? "Waiting for MelveLia in the browser…" : "";
        ConnectButton.Visibility = Visibility.Visible;
    }

    async void Connect_Click(object sender, RoutedEventArgs e)
    {
        // Setting the flag before the await is what makes the guard work: any click that arrives
        // while the connect is pending returns here.
        if (_connecting) return; // a second click must not orphan the first listener
        _connecting = true;
        BindConnect(null);
        string? error = null;
        try
        {
            await MelveLiaAccount.Default.ConnectAsync();
        }
        catch (MelveLiaAuthException ex)
        {
            VoiceLog.Write("first-run melvelia connect failed: " + ex.Message);
            error = ex.Message;
        }
        catch (Exception ex)
        {
            VoiceLog.Write("first-run melvelia connect failed", ex);
            error = "Could not connect to MelveLia. You can try again later in Settings.";
        }
        finally
        {
            _connecting = false;
        }
        // The window may have been destroyed while ConnectAsync awaited; never touch
        // destroyed XAML.
        if (_quit) return;
        BindConnect(error);
    }

    // --- close-to-tray ---

    // X hides to the tray; only Quit lets the close through.
    void OnClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (_quit) return;
        args.Cancel = true;
        VoiceLog.Write("download close cancelled");
        HideToTray();
    }

    // Sets or clears the no-activate and tool-window extended styles.
    void SetNoActivate(bool noActivate)
    {
        var hwnd = WindowNative.GetWindowHandle(this);
        // Without a native handle there is no style to read or write.
        if (hwnd == IntPtr.Zero) return;
        var ex = GetWindowLongPtr(hwnd, GwlExstyle);
        // Going quiet adds no-activate and tool-window and drops app-window. For example, an
        // ex-style of 0x00040100 becomes 0x08000180. Going back only clears the first two and does
        // not restore app-window.
        var next = noActivate
            ? (ex | WsExNoactivate | WsExToolwindow) & ~(nint)WsExAppwindow
            : (ex & ~(nint)WsExNoactivate & ~(nint)WsExToolwindow);
        SetWindowLongPtr(hwnd, GwlExstyle, next);
    }
}
