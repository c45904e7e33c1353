/*
 * Hosts the tray-resident dictation app: on launch it either claims the single-instance slot or
 * hands its command-line files and a show signal to the running copy and exits. The winning
 * instance builds the VoiceSession (hotkeys, speech engine, caret insert), the wake listener, the
 * capture, journal and transcribe controllers, the tray and the windows, and wires their events.
 * Events raised on worker threads are funnelled through Enqueue onto the UI dispatcher queue,
 * which owns all window and tray state. It also drives the voice-model ensure attempt behind an
 * interlocked gate, the engine and rewrite model downloads, the auto-update countdown, and a
 * heartbeat and watchdog pair for liveness. Quit sets `_quit`, which every later entry point
 * checks, then tears everything down in a fixed order.
 */
using MelveLia.Voice.App.Update;
using MelveLia.Voice.App.Views;
using MelveLia.Voice.App.Win32;
using MelveLia.Voice.Core;
using MelveLia.Voice.Core.Asr;
using MelveLia.Voice.Core.Audio;
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.History;
using MelveLia.Voice.Core.Hook;
using MelveLia.Voice.Core.Insert;
using MelveLia.Voice.Core.OAuth;
using MelveLia.Voice.Core.Session;
using MelveLia.Voice.Core.Text;
using MelveLia.Voice.Core.Transcribe;
using MelveLia.Voice.Core.Update;
using MelveLia.Voice.Core.Wake;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace MelveLia.Voice.App;

public partial class App : Application
{
    /// <summary>
    /// Explicit AppUserModelID registered for the process in OnLaunched, before the tray or any
    /// window is created.
    /// </summary>
    private const string Aumid = "MelveLia.Voice";

    /// <summary>
    /// Explicit cast of the running Application object; null only before that object exists. The
    /// static warmup helpers use it to reach the session.
    /// </summary>
    public static App? Current => (App?)Application.Current;
    /// <summary>
    /// Period of the account features refresh timer; its first refresh runs 20 seconds after
    /// launch.
    /// </summary>
    internal static readonly TimeSpan FeaturesEvery = TimeSpan.FromHours(6);
    /// <summary>Last heartbeat line written, without its changing counters.</summary>
    private string? _lastHeartbeat = "";

    /// <summary>
    /// Download and first-run setup window, created lazily by the ensure flow and reused until Quit
    /// destroys it.
    /// </summary>
    private DownloadWindow? _window;
    private DashboardWindow? _dashboard;
    private OverlayWindow? _overlay;
    private CursorBadgeWindow? _cursorBadge;
    private TrayMenuWindow? _trayMenu;
    private AppTray? _tray;
    /// <summary>
    /// UI thread dispatcher queue, captured in OnLaunched. While it is still null, Enqueue runs
    /// actions inline on the caller's thread.
    /// </summary>
    private DispatcherQueue? _ui;
    private VoiceSession? _session;
    private WakeListener? _wake;
    private LocalRewriteHost? _rewriter;
    /// <summary>
    /// Process-lifetime cancellation source. Each ensure attempt links to it, so cancelling it in
    /// Quit ends any attempt still in flight.
    /// </summary>
    private CancellationTokenSource? _downloadCts;
    /// <summary>Cancels the ensure attempt in flight.</summary>
    private CancellationTokenSource? _attemptCts;
    /// <summary>Latest engine-download phase, mirrored from inside EnsureModel.</summary>
    private ModelDownloadPhase? _modelPhase;
    /// <summary>
    /// Last progress report received. BringDownloadWindow replays it into a freshly shown window,
    /// and ModelPercent derives from it.
    /// </summary>
    private ModelDownloadProgress? _modelProgress;
    /// <summary>Last whole percentage pushed to clients, to skip byte-by-byte refreshes.</summary>
    private int? _modelPercentShown;
    /// <summary>Failure message for the current phase, if any.</summary>
    private string? _modelError;
    /// <summary>True after the first-run page handoff, so it fires once.</summary>
    private bool _setupOffered;
    /// <summary>
    /// Progress sink passed to EnsureModelAsync; each report is re-posted through Enqueue so
    /// OnModelProgress always runs on the UI queue.
    /// </summary>
    private System.IProgress<ModelDownloadProgress>? _progress;
    private int _downloadGate; // one ensure attempt at a time (Volatile through the helpers)
    /// <summary>
    /// Id of the model the most recent ensure attempt resolved from config; it is only written and
    /// logged.
    /// </summary>
    private string? _downloadingId;
    /// <summary>0/1: one switch prompt at a time.</summary>
    private int _switchPromptGate;
    /// <summary>
    /// Set once by Quit and never cleared. Queued UI work and late callbacks check it and turn into
    /// no-ops after shutdown has begun.
    /// </summary>
    private bool _quit;
    private DispatcherQueueTimer? _heartbeat;
    /// <summary>When the heartbeat line last reached disk (Environment tick-count).</summary>
    private long _lastHeartbeatAt;
    /// <summary>
    /// Thread-pool timer that probes the UI queue: first after 15 seconds, then every 30 seconds.
    /// </summary>
    private Timer? _watchdog;
    private Timer? _featuresTimer;
    /// <summary>0 after the UI thread answered the last probe, else the tick-count stamp of the
    /// probe still pending on the UI thread.</summary>
    private long _uiProbeAt;
    private ForegroundWatcher? _foreground;
    private AppUpdateService? _updates;
    private CaptureController? _capture;
    private JournalController? _journal;
    private TranscribeController? _transcribe;
    /// <summary>
    /// Decides for the staged auto-update whether to wait for idle, show a countdown or apply now.
    /// It is driven by the prompt timer, busy edges and new stages.
    /// </summary>
    private UpdateApplyGate? _updateGate;
    private UpdatePromptWindow? _updatePrompt;
    private DispatcherQueueTimer? _updatePromptTimer;
    /// <summary>
    /// Keeps the "waiting for idle" line to one entry per waiting stretch; it is reset each time
    /// the countdown is shown.
    /// </summary>
    private bool _updateWaitLogged;
    /// <summary>
    /// Short sha of the stage the gate was last reset for. CancelAutoUpdatePrompt clears it so the
    /// same stage starts fresh if auto-update is re-enabled.
    /// </summary>
    private string? _autoUpdateSha;
    /// <summary>Engine id being fetched for Try it only; its finish must not prompt to switch.</summary>
    private string? _quietDownloadId;

    internal VoiceSession? Session => _session;
    internal WakeListener? Wake => _wake;
    /// <summary>
    /// Same host object as RewriteHost, exposed through its interface for callers that only rewrite
    /// text.
    /// </summary>
    internal ILocalRewriter? Rewriter => _rewriter;
    internal LocalRewriteHost? RewriteHost => _rewriter;
    internal AppUpdateService? Updates => _updates;
    internal CaptureController? Capture => _capture;
    internal TranscribeController? Transcribe => _transcribe;
    internal OverlayWindow? Overlay => _overlay;
    internal DashboardWindow? Dashboard => _dashboard;
    internal DownloadWindow? Download => _window;
    internal TrayMenuWindow? TrayMenu => _trayMenu;
    internal ModelDownloadPhase? ModelPhase => _modelPhase;
    /// <summary>
    /// Null until the first progress report arrives; afterwards it is the percentage of the latest
    /// report.
    /// </summary>
    internal double? ModelPercent => _modelProgress is { } progress ? AsrProgress.Percent(progress) : null;

    public App()
    {
        // The theme is fixed here, before any window exists. A later theme change goes through
        // RestartIfThemeChanged, which relaunches the process.
        RequestedTheme = VoiceTheme.AtLaunch();
        // Closing the last window does not end the dispatcher, so the app stays alive in the tray
        // until Quit calls Exit.
        DispatcherShutdownMode = DispatcherShutdownMode.OnExplicitShutdown;
        InitializeComponent();
        UnhandledException += (_, e) =>
        {
            // One bad callback (e.g. a stale tray handle, 0x80000005) must not tear down the
            // hotkey/wake/dictation loop, so absorb it rather than letting it silently end the process.
            VoiceLog.Write($"xaml-unhandled handled={e.Handled}", e.Exception);
            e.Handled = true;
        };
        // Only logs. An exception reaching this handler cannot be absorbed, so the log line
        // records whether the runtime is terminating.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex)
            {
                VoiceLog.Write($"domain-unhandled isTerminating={e.IsTerminating}", ex);
            }
            else
            {
                VoiceLog.Write($"domain-unhandled {e.ExceptionObject}");
            }
        };
        // Marking the exception observed stops a faulted fire-and-forget task from escalating when
        // it is finalized.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            VoiceLog.Write("unobserved-task", e.Exception);
            e.SetObserved();
        };
        // Writes to both the regular log and a fixed file in the temp folder, so an exit is still
        // recorded when the app log cannot be written.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            VoiceLog.Write("ProcessExit");
            try
            {
                File.AppendAllText(
                    Path.Combine(Path.GetTempPath(), "melvelia-voice-exit.log"),
                    $"{DateTime.Now:o} ProcessExit pid={Environment.ProcessId}{Environment.NewLine}");
            }
            catch
            {
                // Best-effort evidence on the way down.
            }
        };
        // A native crash kills the process before any managed handler runs; leave a file the next
        // launch can report.
        NativeCrashLog.Install();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Debug switches are applied first so that flags such as saving recordings already hold
        // when the launch line is logged.
        VoiceDebug.ApplyLaunchArgs(Environment.GetCommandLineArgs());
        VoiceLog.Write(
            $"OnLaunched aumid={Aumid} shutdown={DispatcherShutdownMode} base={AppContext.BaseDirectory} save-recordings={VoiceDebug.SaveRecordings}");
        try
        {
            // The AppUserModelID is set before the tray and windows exist, so they group under it.
            // A failing HRESULT is logged without stopping launch.
            int hr = Native.SetCurrentProcessExplicitAppUserModelID(Aumid);
            VoiceLog.Write($"SetAUMID hr=0x{hr:X}");
        }
        catch (Exception ex)
        {
            VoiceLog.Write("SetAUMID failed", ex);
        }

        // A theme-restart launch waits up to 20 seconds for the outgoing instance to release
        // ownership; an ordinary launch gives up at once.
        if (!AppInstance.TryOwn(
                RelaunchPolicy.IsThemeRestart(Environment.GetCommandLineArgs())
                    ? TimeSpan.FromSeconds(20) : TimeSpan.Zero))
        {
            // Files passed on the command line go to the running instance; deliver them, then show.
            var inbox = TranscribeInbox.PathsIn(Environment.GetCommandLineArgs());
            if (inbox.Count > 0)
            {
                try { TranscribeInbox.Drop(inbox); }
                catch (Exception ex) { VoiceLog.Write("transcribe inbox drop", ex); }
            }
            // Autostart launches exit quietly, so a login-time duplicate does not pop the
            // dashboard of the instance already running.
            if (RelaunchPolicy.ShouldSignalRunningInstance(Environment.GetCommandLineArgs()))
            {
                VoiceLog.Write(
                    $"already running, show dashboard signalled={AppInstance.SignalRunningInstance()}");
            }
            else
            {
                VoiceLog.Write("already running (autostart), exit");
            }
            // Nothing below runs in a losing instance, and no session, tray or timer was created
            // for it.
            Exit();
            return;
        }

        // Captured on the launching thread, which is the UI thread; from here on Enqueue posts to
        // this queue instead of running inline.
        _ui = DispatcherQueue.GetForCurrentThread();
        _ui.ShutdownStarting += (_, _) => VoiceLog.Write("dispatcher ShutdownStarting");
        _ui.ShutdownCompleted += (_, _) => VoiceLog.Write("dispatcher ShutdownCompleted");
        _foreground = ForegroundWatcher.Start();
        _downloadCts = new CancellationTokenSource();
        // Reports are re-posted through Enqueue, so progress always lands on the UI queue whatever
        // thread the download reports from.
        _progress = new Progress<ModelDownloadProgress>(p => Enqueue(() => OnModelProgress(p)));
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;

        // Pending setup choices are applied before the config is loaded, so `cfg` already reflects
        // them. The returned choices are checked again below to start a rewrite download.
        var applied = SetupChoices.ApplyPending();
        var cfg = VoiceConfig.Load();
        MarkFirstRunDoneIfModelPresent(AsrModelStore.IsReady(cfg.ModelId));
        _rewriter = new LocalRewriteHost();
        // Push-to-talk must parse; every other chord is optional and may be absent from config.
        // The mic factory gives the session a new capture per use.
        _session = new VoiceSession(
            new SherpaVoiceAsr(),
            () => new MicCapture(true),
            HotkeyChord.Parse(cfg.PushToTalk),
            HotkeyChord.ParseOptional(cfg.ToggleRecording),
            HotkeyChord.ParseOptional(cfg.CorrectLast),
            new SendInputLiveCaret(),
            HotkeyChord.ParseOptional(cfg.PolishLast),
            _rewriter,
            HotkeyChord.ParseOptional(cfg.CaptureToMelveLia),
            HotkeyChord.ParseOptional(cfg.ConfirmRun));
        VoiceLog.Write($"session state={_session.State} model={cfg.ModelId} modelReady={AsrModelStore.IsReady(cfg.ModelId)}");
        // A failed hook is only reported after the tray exists, because the balloon needs the tray
        // icon.
        bool hookLive = _session.TryStartHook();
        // Muted system playback does not survive a crash; heal any restore file a crash left on disk.
        PlaybackMuter.HealPending();
        _capture = new CaptureController(_ui);
        // Session events are raised off the UI thread; each controller is given the UI queue at
        // construction.
        _session.TaskCaptureReady += (_, take) => _capture.OnTake(take.Text, take.MustAsk);
        _journal = new JournalController(_ui);
        _session.JournalEntryReady += (_, spoken) => _journal.OnSpoken(spoken);
        _transcribe = new TranscribeController(_ui, _session);
        _session.TryItClaims = TryItPage.Claims;
        _session.WakeKeyTip += (_, _) => Enqueue(ShowWakeKeyTip);
        _cursorBadge = new CursorBadgeWindow(_ui, _session);
        _wake = new WakeListener(_session);
        // Both config changes and account feature changes call Kick, so the wake toggle reacts
        // without waiting for its own recheck interval.
        _wake.StatusChanged += (_, _) => VoiceLog.Write($"wake status={_wake.Status}");
        // Signing in or earning a MelveLia tier reaches the toggle without waiting on the other side's timer.
        // Kick() rechecks now.
        VoiceConfig.Changed += (_, _) =>
        {
            _wake?.Kick();
        };
        MelveLiaAccount.Default.FeaturesChanged += (_, _) =>
        {
            _wake?.Kick();
        };
        _wake.Start();
        // Fire and forget from a thread-pool callback; RefreshFeaturesSafeAsync logs its own
        // failures.
        _featuresTimer = new Timer(
            _ =>
            {
                _ = RefreshFeaturesSafeAsync();
            },
            null,
            TimeSpan.FromSeconds(20),
            FeaturesEvery);
        // Raised from whatever thread changed the state, so tray, update busy-edge and error
        // balloon work are all enqueued.
        _session.StateChanged += (_, _) =>
        {
            VoiceLog.Write($"state={_session.State}");
            Enqueue(ApplyTrayAppearance);
            Enqueue(OnUpdateBusyChanged);
            if (_session.State == VoiceSessionState.Error && _session.ErrorText is { Length: > 0 } err)
                Enqueue(() => ShowTakeErrorBalloon(err));
        };
        // Download status events arrive from download threads; both handlers are removed in Quit
        // before downloads are cancelled.
        AsrDownload.Changed += OnEngineDownloadChanged;
        RewriteDownload.Changed += OnRewriteDownloadChanged;
        // AppTray is WinForms NotifyIcon after we burned 30+h on the WinUI tray.
        _tray = new AppTray(_session.StatusText);
        _tray.LeftClicked += (_, _) => Enqueue(OnTrayLeftClick);
        _tray.RightClicked += (_, _) => Enqueue(ShowTrayMenu);
        _tray.WidgetHotkey += (_, _) => Enqueue(() => ApplyShowOverlay(true));
        try
        {
            _tray.Show();
            VoiceLog.Write($"tray shown log={VoiceLog.FilePath}");
        }
        catch (Exception ex)
        {
            VoiceLog.Write("tray failed", ex);
        }
        // Shown after the tray is up, since the balloon rides on the tray icon.
        if (!hookLive) ShowHookBalloon();
        // The mic warmup runs off the UI thread and checks the state itself again, since dictation
        // can start before the task runs.
        if (_session is not { State: VoiceSessionState.Recording })
        {
            _ = Task.Run(WarmupMic);
        }
        // Off the UI thread.
        _ = Task.Run(PruneHistory);
        // Preloads follow engine and memory settings, and turning auto-update off cancels a
        // pending countdown.
        VoiceConfig.Changed += OnEngineConfigChanged;
        // The theme check runs on every config change and on every session state change, so a
        // restart deferred while busy is retried once the session settles.
        VoiceConfig.Changed += (_, _) => Enqueue(RestartIfThemeChanged);
        if (_session is not null)
        {
            _session.StateChanged += (_, _) => Enqueue(RestartIfThemeChanged);
        }
        // A relaunch done for a theme change reopens Settings on the theme row the user was
        // changing.
        if (RelaunchPolicy.IsThemeRestart(Environment.GetCommandLineArgs()))
        {
            ShowSettingsRow("general", "RowTheme");
        }
        KickEnginePreload();
        KickRewritePreload();
        // Setup that turned local rewrite on starts fetching its model at once when it is not
        // already on disk.
        if (applied is { RewriteOn: true } && !RewriteModelStore.IsReady())
        {
            StartRewriteDownload();
        }
        _ = Task.Run(RewriteModelStore.RemoveRetired);
        ApplyTrayAppearance();
        StartMenuShortcut.Ensure();
        AutoStart.EnsureTagged();
        // A second launch's show signal arrives off the UI thread and is posted as OnRelaunched.
        AppInstance.ListenForShow(() => Enqueue(OnRelaunched));

        // Files given to this first instance on its own command line are queued directly instead
        // of going through the drop inbox.
        var taken = TranscribeInbox.PathsIn(Environment.GetCommandLineArgs());
        if (taken is { Count: > 0 })
        {
            _transcribe.AddAndShow(taken);
        }

        // Keep the updater last in setup: it starts worker threads.
        _updates = new AppUpdateService(new AppUpdateOptions
        {
            LocalCommit = AppUpdateOptions.ReadCommit(Environment.ProcessPath),
            LocalBuiltAt = AppUpdateClient.ReadBuiltAt(typeof(App).Assembly),
            ShowToast = UpdateToast.Show,
            BadgeSource = global::System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "voice-64.png"),
        });
        // The prompt gate exists before Start so the update events below always find it set.
        _updateGate = new UpdateApplyGate();
        _updates.Changed += (_, _) =>
        {
            Enqueue(ApplyUpdateTrayTip);
        };
        _updates.ApplyRequested += (_, _) => Enqueue(ApplyStagedUpdate);
        _updates.AutoApplyReady += (_, _) => Enqueue(OnAutoUpdateReady);
        try { _updates.Start(); }
        catch (Exception ex) { VoiceLog.Write("updates start failed", ex); }

        // Liveness: heartbeat timer on the UI queue plus a watchdog thread that probes it.
        _heartbeat = _ui.CreateTimer();
        _heartbeat.Interval = TimeSpan.FromSeconds(30);
        _heartbeat.Tick += (_, _) => WriteHeartbeat();
        _heartbeat.Start();
        _watchdog = new Timer(OnWatchdog, null, TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30));
        VoiceLog.Write("heartbeat started");

        // Without the configured model the session cannot dictate, so the ensure flow starts with
        // its window shown.
        bool needDownload = !AsrModelStore.IsReady(cfg.ModelId);
        VoiceLog.Write($"needDownload={needDownload} model={cfg.ModelId}");
        if (needDownload)
        {
            EnsureModelUiAsync(showWindow: true);
        }

        // Config is reloaded here instead of reusing `cfg`, so any save made during setup above is
        // seen.
        if (VoiceConfig.Load().ShowOverlay)
        {
            SetOverlayVisible(true);
        }
    }

    /// <summary>Dashboard "Retry" on Hotkeys: registration can succeed slightly after process start.</summary>
    internal bool RetryHook()
    {
        // Shows the hotkeys-off balloon again on failure, so the tray explains the state even when
        // the dashboard is not in view.
        if (_quit || _session is null) return false;
        bool ok = _session.RetryHook();
        if (!ok) ShowHookBalloon();
        return ok;
    }

    private void ShowHookBalloon()
    {
        try
        {
            _tray?.ShowBalloon("MelveLia Voice",
                "Hotkeys are off. Open MelveLia Voice and click Retry on Home.");
        }
        catch (Exception ex) { VoiceLog.Write("hook balloon", ex); }
    }

    /// <summary>
    /// Static and fire-and-forget from the features timer; the catch keeps a failed refresh from
    /// faulting an unobserved task.
    /// </summary>
    private static async Task RefreshFeaturesSafeAsync()
    {
        try
        {
            await MelveLiaAccount.Default.RefreshFeaturesAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            VoiceLog.Write("melvelia features refresh", ex);
        }
    }

    private void ShowWakeKeyTip()
    {
        if (_quit) return;
        try
        {
            // The callback persists the hidden flag so the tip never shows again; toast failures
            // are logged by exception type only.
            CaptureToast.ShowWakeKeyTip(() =>
            {
                // Once, ever: either click, OK or the close box, reads as "I saw it".
                VoiceLog.Write("wake key tip hidden");
                VoiceConfig.Update(c => c.WakeTowerKeyTipHidden = true);
            });
        }
        catch (Exception ex)
        {
            VoiceLog.Write("wake key tip toast " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Error balloons are skipped when the overlay setting is on and the overlay window exists;
    /// whitespace-only errors never show.
    /// </summary>
    private void ShowTakeErrorBalloon(string error)
    {
        if (_quit || string.IsNullOrWhiteSpace(error)) return;
        try
        {
            if (VoiceConfig.Load().ShowOverlay && _overlay is not null)
                return;
            _tray?.ShowBalloon("MelveLia Voice", error);
        }
        catch (Exception ex) { VoiceLog.Write("error balloon", ex); }
    }

    /// <summary>
    /// For example "heartbeat state=Idle hook=on calls=41 lastKey=A" reduces to the key "heartbeat
    /// state=Idle hook=on". With 30-second ticks, an unchanged key writes at the first tick after
    /// ten minutes, while any state or hook change writes at once.
    /// </summary>
    private void WriteHeartbeat()
    {
        var line = $"heartbeat state={_session?.State} hook={_session?.HookStatus}";
        // Compare without the counters, so an unchanged state logs only every ten minutes.
        var key = Regex.Replace(line, " (?:calls|lastKey)=\\S+", "");
        long now = Environment.TickCount64;
        if (key == _lastHeartbeat && now - _lastHeartbeatAt < 600_000) return;
        _lastHeartbeat = key;
        _lastHeartbeatAt = now;
        VoiceLog.Write(line);
    }

    /// <summary>
    /// One probe is in flight at a time. A nonzero stamp means the last posted probe has not run
    /// yet, so a hang is reported every 30 seconds with a growing duration instead of posting more
    /// probes. Otherwise it stamps now and posts a probe that zeroes the stamp and logs its queue
    /// delay.
    /// </summary>
    private void OnWatchdog(object? state)
    {
        var now = Environment.TickCount64;
        var stampUiProbeAt = Interlocked.Read(in _uiProbeAt);
        if (stampUiProbeAt != 0)
        {
            // An answered probe would already have zeroed the stamp, so this line marks the hang.
            VoiceLog.Write($"watchdog ui stalled ms={now - stampUiProbeAt} state={_session?.State} hook={_session?.HookStatus}");
            return;
        }
        Interlocked.Exchange(ref _uiProbeAt, now);
        var enqueued = _ui is not null && UiQueue.Post(_ui, () =>
        {
            long stampExchanged = Interlocked.Exchange(ref _uiProbeAt, 0);
            long lag = Environment.TickCount64 - stampExchanged;
            // For example, stamped at 100000 and run at 100400 gives a lag of 400 ms, which is
            // logged; 250 ms or less passes silently.
            if (stampExchanged != 0 && lag > 250) VoiceLog.Write($"watchdog ui lag ms={lag}");
        });
        if (!enqueued)
        {
            // A probe that never got queued must not leave a stamp behind, or the next tick would
            // report a stall that never happened.
            Interlocked.Exchange(ref _uiProbeAt, 0);
            VoiceLog.Write("watchdog enqueue failed");
        }
    }

    private void OnTrayLeftClick()
    {
        VoiceLog.Write($"tray left-click state={_session?.State}");
        // The model check repeats against disk, so a model that arrived without the session state
        // updating does not trigger another fetch. The dashboard opens either way.
        if (_session is { State: VoiceSessionState.NeedsModel } &&
            !AsrModelStore.IsReady(VoiceConfig.Load().ModelId))
        {
            EnsureModelUiAsync(showWindow: true);
        }
        ShowDashboard();
    }

    private void OnRelaunched()
    {
        VoiceLog.Write($"relaunch: show dashboard state={_session?.State}");
        if (_session is { State: VoiceSessionState.NeedsModel } &&
            !AsrModelStore.IsReady(VoiceConfig.Load().ModelId))
        {
            EnsureModelUiAsync(showWindow: true);
        }
        // Dropped media runs the moment the app is in front of you.
        var dropped = TranscribeInbox.Take();
        if (dropped is { Count: > 0 } && _transcribe != null)
        {
            _transcribe.AddAndShow(dropped);
            return;
        }
        ShowDashboard();
    }

    internal void SetOverlayVisible(bool visible)
    {
        if (_quit) return;
        // Hiding keeps the overlay instance for reuse; only showing creates it.
        if (!visible)
        {
            _overlay?.HidePill();
            return;
        }
        _overlay ??= new OverlayWindow();
        _overlay.ShowPill();
    }

    /// <summary>Follow the work area after a resolution change, no setting rewrite.</summary>
    internal void PlaceOverlay()
    {
        if (_quit) return;
        _overlay?.Replace();
    }

    /// <summary>Tray check box path: save then show/hide without a restart.</summary>
    internal void ApplyShowOverlay(bool visible)
    {
        if (_quit) return;
        try
        {
            VoiceConfig.Update(c => c.ShowOverlay = visible);
        }
        catch (Exception ex)
        {
            VoiceLog.Write("overlay save", ex);
        }
        SetOverlayVisible(visible);
    }

    private void ShowTrayMenu()
    {
        // Created on first right-click and reused; Quit destroys it.
        _trayMenu ??= new TrayMenuWindow();
        _trayMenu.ShowAtCursor();
    }

    /// <summary>Menu flyout pick: an engine already on disk becomes the one in use.</summary>
    internal void UseEngine(AsrModel model)
    {
        // Only an engine whose files are ready can be selected.
        if (_quit || !AsrModelStore.IsReady(model)) return;
        // The update lambda returns false when the id already matches, ignoring case, to leave the
        // config untouched. The session refreshes its readiness either way.
        VoiceConfig.UpdateIf(c =>
        {
            if (c.ModelId.Equals(model.Id, StringComparison.OrdinalIgnoreCase)) return false;
            c.ModelId = model.Id;
            return true;
        });
        _session?.RefreshModelReady();
        VoiceLog.Write($"engine in use {model.Id}");
    }

    /// <summary>Menu flyout pick: fetch now. The page (if open) shows checkmark, percent, phases.</summary>
    internal void StartEngineDownload(AsrModel model, bool askToSwitch = true)
    {
        if (_quit || AsrModelStore.IsReady(model)) return;
        // Asking to switch clears any earlier quiet id. A try-it fetch records its id, so
        // HandleEngineDownloadAsync skips the switch prompt for it.
        Volatile.Write(ref _quietDownloadId, askToSwitch ? null : model.Id);
        VoiceLog.Write($"engine download start {model.Id}" + (askToSwitch ? "" : " for try-it"));
        // Not awaited; completion is observed through AsrDownload.Changed.
        AsrDownload.StartAsync(model);
    }

    internal void CancelEngineDownload()
    {
        VoiceLog.Write("engine download cancel");
        AsrDownload.Cancel();
    }

    internal void StartRewriteDownload()
    {
        if (_quit) return;
        // The preferred model is checked on the pool thread, so a call made while it is already on
        // disk does nothing.
        _ = Task.Run(async () =>
        {
            try
            {
                RewriteModel preferred = RewriteModels.Preferred;
                if (RewriteModelStore.IsReady(preferred)) return;
                VoiceLog.Write($"rewrite download start {preferred.Id}");
                await RewriteDownload.StartAsync(preferred).ConfigureAwait(false);
            }
            catch (Exception ex) { VoiceLog.Write("rewrite download start", ex); }
        });
    }

    internal void CancelRewriteDownload()
    {
        VoiceLog.Write("rewrite download cancel");
        RewriteDownload.Cancel();
    }

    internal bool UninstallRewrite(out string? error)
    {
        error = null;
        // An in-flight rewrite download is cancelled and the host stopped before files are
        // deleted. A failure with an empty message gets a fixed fallback text.
        if (RewriteDownload.IsDownloading) RewriteDownload.Cancel();
        try
        {
            _rewriter?.Stop();
            RewriteModelStore.UninstallAll();
            VoiceLog.Write("rewrite uninstalled");
            return true;
        }
        catch (Exception ex)
        {
            VoiceLog.Write("rewrite uninstall failed", ex);
            error = string.IsNullOrWhiteSpace(ex.Message) ? "Could not remove the model." : ex.Message;
            return false;
        }
    }

    internal void KickRewritePreload()
    {
        // When rewrite is off, the host is stopped and the session is still asked to preload,
        // leaving that decision to it. When on, nothing loads if the model is missing or lean
        // memory is set.
        var cfg = VoiceConfig.Load();
        if (_quit || _rewriter is null) return;
        if (!cfg.LocalAiRewrite)
        {
            _rewriter.Stop();
            if (_session is not null) _ = _session.PreloadRewriteAsync(CancellationToken.None);
            return;
        }
        if (!RewriteModelStore.IsReady() || cfg.LeanMemory) return;
        _ = Task.Run(async () =>
        {
            try
            {
                // Prefers the session's preload path; the host preloads directly only when no
                // session exists.
                if (_session is { } session) await session.PreloadRewriteAsync(CancellationToken.None).ConfigureAwait(false);
                else await _rewriter.PreloadAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                VoiceLog.Write("rewrite preload", ex);
            }
        });
    }

    internal bool UninstallEngine(AsrModel model, out string? error)
    {
        error = null;
        // The engine in use, compared ignoring case, cannot be removed. A download is cancelled
        // only when it is for this same model.
        string cur = VoiceConfig.Load().ModelId;
        if (model.Id.Equals(cur, StringComparison.OrdinalIgnoreCase))
        {
            error = "Switch to another engine before removing this one.";
            return false;
        }
        if (AsrDownload.IsDownloading(model.Id)) AsrDownload.Cancel();
        try
        {
            AsrModelStore.Uninstall(model);
            VoiceLog.Write($"engine uninstalled {model.Id}");
            return true;
        }
        catch (Exception ex)
        {
            VoiceLog.Write($"engine uninstall failed {model.Id}", ex);
            error = string.IsNullOrWhiteSpace(ex.Message) ? "Could not remove the engine." : ex.Message;
            return false;
        }
    }

    private void OnEngineDownloadChanged(object? sender, EventArgs e)
    {
        // Raised on a download thread; the handling is moved onto the UI queue, where window state
        // can be read.
        Enqueue(() => _ = HandleEngineDownloadAsync());
    }

    private void OnRewriteDownloadChanged(object? sender, EventArgs e)
    {
        // Only completion matters; other phases leave the running host alone.
        if (RewriteDownload.Status.Phase != AsrDownloadPhase.Complete) return;
        // New model bytes: drop any host still holding the previous snapshot.
        _rewriter?.Stop();
        KickRewritePreload();
    }

    /// <summary>
    /// Handles a finished engine download: a try-it fetch is acknowledged silently, a busy session
    /// or a hidden dashboard gets a tray balloon, and otherwise the dashboard asks whether to
    /// switch. Each of these three outcomes acknowledges the download.
    /// </summary>
    private async Task HandleEngineDownloadAsync()
    {
        if (_quit) return;
        var st = AsrDownload.Status;
        if (st.Phase != AsrDownloadPhase.Complete || string.IsNullOrEmpty(st.ModelId)) return;
        // The switch-prompt gate lets only one prompt run; a second completion event arriving
        // while the dialog is open returns here.
        if (Interlocked.CompareExchange(ref _switchPromptGate, 1, 0) != 0) return;
        try
        {
            var model = AsrModels.Resolve(st.ModelId);
            // The quiet id is cleared whatever it held, so it covers at most the next finished
            // download and only if that download matches.
            if (string.Equals(Interlocked.Exchange(ref _quietDownloadId, null), model.Id, StringComparison.OrdinalIgnoreCase))
            {
                VoiceLog.Write($"engine download for try-it done {model.Id}");
                AsrDownload.Acknowledge();
                return;
            }
            bool busy = _session is not null && OverlayStatus.IsBusy(_session.State);
            bool dashWin = false;
            // The dashboard may be torn down while its AppWindow is read.
            try
            {
                dashWin = _dashboard?.AppWindow.IsVisible == true && !XamlLifetime.IsRetreated(_dashboard.AppWindow);
            }
            catch (Exception)
            {
                // The window left between reads; the else branch below is the honest answer.
            }
            // With the session dictating or no visible dashboard, a modal question would be missed
            // or intrusive, so a balloon points to Settings instead.
            if (busy || !dashWin || _dashboard is null)
            {
                _tray?.ShowBalloon("MelveLia Voice",
                    $"{NoticeName.Quote(model.Title, "Engine")} finished downloading. Open Settings → Voice & mic to switch.");
                AsrDownload.Acknowledge();
                return;
            }

            bool go = await _dashboard.AskSwitchEngine(model);
            if (go) UseEngine(model);
            AsrDownload.Acknowledge();
        }
        finally
        {
            Interlocked.Exchange(ref _switchPromptGate, 0);
        }
    }

    internal void ShowDashboard(string? page = null)
    {
        if (_quit) return;
        // The Closed handler clears the field, so the next call builds a fresh dashboard instead
        // of reusing a closed one.
        if (_dashboard is null)
        {
            _dashboard = new DashboardWindow();
            _dashboard.Closed += (_, _) => _dashboard = null;
        }

        _dashboard.BringToFront();
        if (!string.IsNullOrWhiteSpace(page)) _dashboard.OpenPage(page);
    }

    internal void ShowSettingsRow(string section, string rowId)
    {
        ShowDashboard();
        _dashboard?.RevealSetting(section, rowId);
    }

    /// <summary>Idle dictation needs the voice model; open the fetch surface instead.</summary>
    internal bool OpenModelDownloadIfMissing()
    {
        // Returns true only when the session is waiting for a model that is still missing on disk
        // and the fetch surface was opened.
        if (_quit || _session is not { State: VoiceSessionState.NeedsModel }) return false;
        if (AsrModelStore.IsReady(VoiceConfig.Load().ModelId)) return false;
        VoiceLog.Write($"open model download phase={_modelPhase?.ToString() ?? "-"}");
        EnsureModelUiAsync(showWindow: true);
        return true;
    }

    internal void RetryModelDownload()
    {
        if (_quit) return;
        VoiceLog.Write("model download retry");
        EnsureModelUiAsync(showWindow: true);
    }

    /// <summary>Stop the current model ensure attempt without quitting the app.</summary>
    internal void CancelModelDownload()
    {
        VoiceLog.Write("model download cancel");
        try
        {
            // Volatile read pairs with the write in EnsureModelUiAsync; null when no attempt is
            // running.
            Volatile.Read(in _attemptCts)?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // Attempt finished between the read and the signal, which is the outcome anyway.
        }
    }

    /// <summary>Download window closed: user inspected the first run, remember not to force it
    /// open again. Targeted, since settings may have saved meanwhile.</summary>
    internal void FirstRunSetupClosed()
    {
        VoiceLog.Write("first-run setup closed");
        try
        {
            // Sets the flag only when it is still false, touching no other setting saved
            // meanwhile; a failed save is logged.
            VoiceConfig.UpdateIf(c =>
            {
                if (c.FirstRunDone) return false;
                c.FirstRunDone = true;
                return true;
            });
        }
        catch (Exception ex)
        {
            VoiceLog.Write("first-run flag", ex);
        }
    }

    /// <summary>
    /// Called only from work posted to the UI queue, so phase, tray and listeners change on one
    /// thread.
    /// </summary>
    private void SetModelPhase(ModelDownloadPhase phase)
    {
        if (_quit) return;
        _modelPhase = phase;
        RaiseModelDownloadChanged();
    }

    private void RaiseModelDownloadChanged()
    {
        // The tray tip is refreshed before listeners run; a throwing listener is logged without
        // stopping the caller.
        ApplyTrayAppearance();
        try
        {
            ModelDownloadChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            VoiceLog.Write("model phase handler", ex);
        }
    }
    /// <summary>
    /// The error text is exposed only while the phase is Failed; in other phases any stale message
    /// stays hidden.
    /// </summary>
    internal string? ModelError => _modelPhase == ModelDownloadPhase.Failed ? _modelError : null;
    internal event EventHandler? ModelDownloadChanged;

    /// <summary>
    /// The window gets every report. Listeners are raised only when the whole percentage changes,
    /// so two reports that map to the same whole number cause one refresh.
    /// </summary>
    private void OnModelProgress(ModelDownloadProgress progress)
    {
        if (_quit) return;
        _modelProgress = progress;
        _window?.Report(progress);
        var shown = ModelDownloadView.WholePercent(AsrProgress.Percent(progress));
        if (shown == _modelPercentShown) return;
        _modelPercentShown = shown;
        RaiseModelDownloadChanged();
    }

    private void OnNetworkAvailabilityChanged(object? sender, System.Net.NetworkInformation.NetworkAvailabilityEventArgs e)
    {
        // The phase is read on the UI queue so a late network flip cannot retry a download that finished
        // in the gap.
        if (e.IsAvailable) _ = RetryModelWhenOnlineAsync();
    }

    /// <summary>
    /// Waits three seconds, then decides on the UI queue. The phase rule and a fresh disk check
    /// both have to allow a retry, and the window is reopened only if it was already on screen.
    /// </summary>
    private async Task RetryModelWhenOnlineAsync()
    {
        await Task.Delay(3000).ConfigureAwait(false);
        Enqueue(() =>
        {
            if (_quit || !ModelDownloadView.ShouldAutoRetry(_modelPhase)) return;
            if (AsrModelStore.IsReady(VoiceConfig.Load().ModelId)) return;
            VoiceLog.Write("network back, retrying model download");
            EnsureModelUiAsync(showWindow: _window?.IsOnScreen ?? false);
        });
    }

    /// <summary>Mark first run done when the model is already on disk.</summary>
    private static void MarkFirstRunDoneIfModelPresent(bool modelReady)
    {
        try
        {
            // The rule itself lives in FirstRunFlow; a failed save is logged and launch continues.
            VoiceConfig.UpdateIf(c => FirstRunFlow.MarkDoneIfModelPresent(c, modelReady));
        }
        catch (Exception ex)
        {
            VoiceLog.Write("first-run flag", ex);
        }
    }

    /// <summary>Offers the first-run page at most once per process.</summary>
    private FirstRunFlow? ClaimFirstRunFlow(string chord)
    {
        // `_setupOffered` is set only once ShouldOffer agrees, so a declined check can be asked
        // again later in the same process.
        if (_setupOffered) return null;
        try
        {
            var cfg = VoiceConfig.Load();
            if (!FirstRunFlow.ShouldOffer(cfg)) return null;
            _setupOffered = true;
            var account = MelveLiaAccount.Default.Snapshot();
            // Any sign-in state other than Disconnected counts as signed in for the first-run
            // page.
            bool signedIn = account.State != MelveLiaSignInState.Disconnected;
            return new FirstRunFlow(chord, signedIn, AsrModelStore.IsReady(cfg.ModelId));
        }
        catch (Exception ex)
        {
            VoiceLog.Write("first-run claim", ex);
            return null;
        }
    }

    /// <summary>
    /// Not awaited by its callers; every exception inside is caught. After the first await, code
    /// runs on pool threads, so every window, tray or phase change is posted through Enqueue.
    /// </summary>
    private async Task EnsureModelUiAsync(bool showWindow)
    {
        if (_session is null || _downloadCts is null) return;
        // _downloadGate: 0 idle free, 1 running busy. Interlocked.CompareExchange is the
        // cross-thread CAS (tray/wake re-entry must not run two ensures at once).
        if (Interlocked.CompareExchange(ref _downloadGate, 1, 0) != 0)
        {
            // A second caller while an attempt runs only surfaces the existing window, and only
            // when it asked for one.
            if (showWindow) Enqueue(BringDownloadWindow);
            return;
        }
        CancellationTokenSource attempt;
        try
        {
            // The linked source lets CancelModelDownload stop just this attempt, while cancelling
            // the process-lifetime source in Quit stops it too.
            attempt = CancellationTokenSource.CreateLinkedTokenSource(_downloadCts.Token);
        }
        catch (ObjectDisposedException)
        {
            // Linking fails once Quit has disposed the process-lifetime source; the gate is
            // reopened so nothing stays locked.
            Interlocked.Exchange(ref _downloadGate, 0);
            return;
        }
        // Published so CancelModelDownload on another thread can find and cancel this attempt.
        Volatile.Write(ref _attemptCts, attempt);

        // Phase and window are updated on the UI queue: an open setup page keeps showing inside
        // setup, a first-run offer opens the setup page, and otherwise the plain download window
        // is shown.
        Enqueue(() =>
        {
            _modelError = null;
            SetModelPhase(ModelDownloadPhase.Downloading);
            if (_window?.IsInSetup == true)
            {
                _window.SetSetupDownload(ModelDownloadPhase.Downloading);
                if (showWindow) _window.BringToFront();
                return;
            }

            if (!showWindow || _session is null) return;
            if (ClaimFirstRunFlow(_session.Chord.InText) is { } flow)
            {
                _window ??= new DownloadWindow();
                _window.StartSetup(flow);
                _window.BringToFront();
                return;
            }

            ShowDownloadWindow();
        });

        // Resolved once from the config at attempt start; its size label feeds the failure message
        // below.
        var model = AsrModels.Resolve(VoiceConfig.Load().ModelId);
        try
        {
            _downloadingId = model.Id;
            VoiceLog.Write($"EnsureModel start model={_downloadingId}");
            await _session.EnsureModelAsync(_progress, attempt.Token).ConfigureAwait(false);
            VoiceLog.Write($"EnsureModel done state={_session.State}");

            string chord = _session.Chord.InText;
            Enqueue(() =>
            {
                if (_quit) return;
                SetModelPhase(ModelDownloadPhase.Ready);
                if (_window?.IsInSetup == true)
                {
                    _window.SetupModelReady();
                    return;
                }
                _tray?.ShowBalloon("MelveLia Voice", $"Voice model ready. Hold {chord} to dictate.");
                if (showWindow && _window is { IsOnScreen: true } downloadWindow)
                    downloadWindow.ShowReady(chord);
            });
            VoiceLog.Write($"idle, hold {_session.Chord.Display} to dictate");
            // The ready view stays up for four and a half seconds before it retreats to the tray.
            await Task.Delay(4500).ConfigureAwait(false);
            Enqueue(() =>
            {
                // Only the ready window retreats; anything else on screen stays.
                try
                {
                    if (_window?.IsShowingReady == true) _window.HideToTray();
                }
                catch (Exception)
                {
                    // Teardown race with the window's own dispose; nothing to retreat.
                }
            });
        }
        catch (OperationCanceledException)
        {
            VoiceLog.Write("EnsureModel cancelled");
            // Cancellation maps to the Stopped phase, whether it came from the user's cancel or
            // from Quit; `_quit` skips the UI update in the second case.
            Enqueue(() =>
            {
                if (_quit) return;
                SetModelPhase(ModelDownloadPhase.Stopped);
                if (_window?.IsInSetup == true)
                    _window.SetSetupDownload(ModelDownloadPhase.Stopped);
                else if (showWindow)
                    _window?.ShowStopped();
            });
        }
        catch (Exception ex)
        {
            VoiceLog.Write("EnsureModel failed", ex);
            var message = ModelDownloadError.Describe(ex, model.SizeLabel);
            // Failures show inside setup, in the download window when one was wanted, or else as a
            // tray balloon.
            Enqueue(() =>
            {
                if (_quit) return;
                _modelError = message;
                SetModelPhase(ModelDownloadPhase.Failed);
                if (_window?.IsInSetup == true)
                    _window.SetSetupDownload(ModelDownloadPhase.Failed, message);
                else if (showWindow)
                {
                    BringDownloadWindow();
                    _window?.ShowFailure(message);
                }
                else
                    _tray?.ShowBalloon("MelveLia Voice", message);
            });
        }
        finally
        {
            // Clears the shared reference only if it still points at this attempt, then disposes
            // it and reopens the gate last, so a new attempt cannot start while this one is still
            // cleaning up.
            Interlocked.CompareExchange(ref _attemptCts, null, attempt);
            attempt.Dispose();
            Interlocked.Exchange(ref _downloadGate, 0);
        }
    }

    private void ShowDownloadWindow()
    {
        _window ??= new DownloadWindow();
        var model = AsrModels.Resolve(VoiceConfig.Load().ModelId);
        _window.ShowDownloading(ModelDownloadView.DownloadingDetail(model.Title, model.SizeLabel));
        _window.BringToFront();
    }

    /// <summary>
    /// An open setup page or visible window is only raised. A hidden one is reshown and refilled
    /// from the saved progress, failure text and stopped phase.
    /// </summary>
    private void BringDownloadWindow()
    {
        if (_quit) return;
        if (_window is { IsInSetup: true } or { IsOnScreen: true })
        {
            _window.BringToFront();
            return;
        }

        ShowDownloadWindow();
        if (_modelProgress is { } progress)
            _window?.Report(progress);
        if (_modelPhase == ModelDownloadPhase.Failed)
            _window?.ShowFailure(_modelError ?? "");
        else if (_modelPhase == ModelDownloadPhase.Stopped)
            _window?.ShowStopped();
    }

    private void OnEngineConfigChanged(object? sender, EventArgs e)
    {
        KickEnginePreload();
        KickRewritePreload();
        if (!VoiceConfig.Load().AutoUpdate) Enqueue(CancelAutoUpdatePrompt);
    }

    private void KickEnginePreload()
    {
        // No preload when the setting is off, lean memory is on, or the model is missing, so it
        // never races an ensure attempt.
        if (_session is null || !VoiceConfig.Load().PreloadEngine || VoiceConfig.Load().LeanMemory) return;
        // Do not compete with EnsureModel.
        if (!AsrModelStore.IsReady(VoiceConfig.Load().ModelId)) return;
        // LongRunning gives the warmup its own thread, since WarmupEngine blocks on the preload
        // result instead of awaiting it.
        Task.Factory.StartNew(WarmupEngine, CancellationToken.None,
            TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    private void WarmupEngine()
    {
        try
        {
            // The load runs at below-normal priority so it does not slow the UI or an early
            // dictation; the finally restores normal priority.
            Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
            Current?.Session?.PreloadEngineAsync(CancellationToken.None).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            VoiceLog.Write("engine preload", ex);
        }
        finally
        {
            try { Thread.CurrentThread.Priority = ThreadPriority.Normal; } catch { }
        }
    }

    private static void WarmupMic()
    {
        try
        {
            // No mic open while dictating.
            var state = Current?.Session?.State;
            if (state is VoiceSessionState.Recording)
                return;
            // Opening and stopping the mic once, then disposing it, is the entire warmup.
            using var capture = new MicCapture(true);
            capture.Start();
            capture.Stop();
            VoiceLog.Write("mic warmup");
        }
        catch (Exception ex)
        {
            VoiceLog.Write("mic warmup", ex);
        }
    }

    private static void PruneHistory()
    {
        try
        {
            // Each cleanup runs in its own try, so a failing history prune does not skip the store
            // sweep.
            HistoryStore.Prune();
        }
        catch (Exception ex)
        {
            VoiceLog.Write("history prune", ex);
        }
        try
        {
            StoreSweep.Run();
        }
        catch (Exception ex)
        {
            VoiceLog.Write("store sweep", ex);
        }
    }

    private void ApplyTrayAppearance()
    {
        if (_tray is null || _session is null) return;
        try
        {
            // Tip precedence: the paused notice, then the model-download tip while the session
            // still needs a model, then the session status text.
            var paused = _session.HotkeysPaused;
            var busy = OverlayStatus.IsBusy(_session.State);
            // Tray carries the model waiting-state only until the session is ready.
            var modelTip = _session.State is VoiceSessionState.NeedsModel
                ? ModelDownloadView.TrayTip(_modelPhase, ModelPercent)
                : null;
            _tray.SetTip(paused
                ? "Hotkeys paused. Right-click the tray icon to resume."
                : (modelTip ?? _session.StatusText));
            _tray.SetListening(busy);
        }
        catch (Exception ex)
        {
            VoiceLog.Write("tray appearance failed", ex);
        }
    }

    /// <summary>
    /// Before OnLaunched captures the queue, actions run inline. If posting fails and the caller is
    /// already on the UI thread, the action runs inline; otherwise it is dropped.
    /// </summary>
    private void Enqueue(Action action)
    {
        var q = _ui;
        if (q is null) { action(); return; } // _ui sets at OnLaunched; hotkey/wake/HTTP can outrun it
        var enqueued = UiQueue.Post(q, action);
        if (!enqueued && q.HasThreadAccess)
        {
            action();
        }
    }

    /// <summary>Countdown + tray tip: same gate the prompt window uses.</summary>
    private void ApplyUpdateTrayTip()
    {
        // While the gate counts down, its remaining seconds replace the updater's own tip; tray
        // errors here are ignored.
        if (_tray is null || _updates is null) return;
        try
        {
            var tip = _updates.TrayTipText;
            if (_updateGate is { IsCountingDown: true })
            {
                tip = $"MelveLia Voice - update in {_updateGate.RemainingSeconds}s";
            }
            _tray.SetTip(tip);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Busy means the session is working; the gate uses it to defer the update.
    /// </summary>
    private bool UpdateSessionBusy() => _session is not null && _session.IsWorking;

    /// <summary>New stage: reset countdown and arm the prompt.</summary>
    private void OnAutoUpdateReady()
    {
        if (_quit || _updateGate is null) return;
        var sha = _updates?.PendingShortSha ?? "";
        if (!string.Equals(sha, _autoUpdateSha, StringComparison.Ordinal))
        {
            _autoUpdateSha = sha;
            _updateGate.ResetForNewUpdate();
            HandleUpdatePrompt(_updateGate.Arm(UpdateSessionBusy()));
        }
        else if (!_updateGate.IsArmed)
        {
            HandleUpdatePrompt(_updateGate.Arm(UpdateSessionBusy()));
        }
        else
        {
            HandleUpdatePrompt(_updateGate.Tick(UpdateSessionBusy()));
        }
        EnsureUpdatePromptTimer();
    }

    /// <summary>Busy edge. Guards mirror OnAutoUpdateReady: a transition must not pop a window
    /// for a disarmed gate.</summary>
    private void OnUpdateBusyChanged()
    {
        // Only an armed gate reacts to busy edges, so a state change never opens a prompt for an
        // update that was cancelled.
        if (_quit || _updateGate is not { IsArmed: true }) return;
        HandleUpdatePrompt(_updateGate.OnBusyChanged(UpdateSessionBusy()));
    }

    private void EnsureUpdatePromptTimer()
    {
        // Created once and kept; only StopUpdatePromptTimer clears it, which allows a later stage
        // to create it again.
        if (_ui is null || _updatePromptTimer is not null) return;
        _updatePromptTimer = _ui.CreateTimer();
        _updatePromptTimer.Interval = TimeSpan.FromSeconds(1);
        _updatePromptTimer.Tick += (_, _) => OnUpdatePromptTick();
        _updatePromptTimer.Start();
    }

    private void OnUpdatePromptTick()
    {
        // Ticks once per second while armed, then refreshes the tray tip with the new remaining
        // seconds.
        if (_quit || _updateGate is not { IsArmed: true }) return;
        HandleUpdatePrompt(_updateGate.Tick(UpdateSessionBusy()));
        ApplyUpdateTrayTip();
    }

    private void HandleUpdatePrompt(UpdatePromptAction action)
    {
        switch (action)
        {
            // Waiting for idle closes any visible countdown. Any action not handled below also
            // closes the prompt.
            case UpdatePromptAction.WaitForIdle:
                CloseUpdatePrompt();
                if (!_updateWaitLogged)
                {
                    _updateWaitLogged = true;
                    UpdateLog.Write("auto-update waiting for idle");
                }

                break;
            case UpdatePromptAction.ShowCountdown:
                _updateWaitLogged = false;
                ShowUpdatePrompt();
                break;
            case UpdatePromptAction.ApplyNow:
                // The gate is disarmed before applying, so timer ticks during the apply cannot
                // trigger it again.
                _updateGate?.Disarm();
                ApplyStagedUpdate();
                break;
            default:
                CloseUpdatePrompt();
                break;
        }
    }

    private void ShowUpdatePrompt()
    {
        if (_quit || _updateGate is null) return;
        var sha = _updates?.PendingShortSha ?? "";
        var seconds = _updateGate.RemainingSeconds;
        // The window is created once per countdown; later ticks only update its text with the sha
        // and the remaining seconds.
        if (_updatePrompt is null)
        {
            var win = new UpdatePromptWindow();
            win.SetCopy(sha, seconds);
            win.UpdateNowRequested += (_, _) =>
            {
                // The gate records the accept before the apply path runs, so the gate and the
                // window agree.
                _updateGate.AcceptNow();
                HandleUpdatePrompt(UpdatePromptAction.ApplyNow);
            };
            win.PostponeRequested += (_, _) => PostponeAutoUpdate();
            _updatePrompt = win;
            UpdateLog.Write($"auto-update countdown {sha}");
            win.ShowPassive();
            return;
        }

        _updatePrompt.SetCopy(sha, seconds);
    }

    private void PostponeAutoUpdate()
    {
        if (_updateGate is null) return;
        _updateGate.Postpone();
        CloseUpdatePrompt();
        // The gate chooses the postpone length; the log line records it as one hour.
        UpdateLog.Write("auto-update postponed 1h");
        ApplyUpdateTrayTip();
    }

    private void CancelAutoUpdatePrompt()
    {
        // Run when auto-update is switched off: forgets the stage, disarms the gate, closes the
        // prompt and stops the timer.
        _autoUpdateSha = null;
        _updateGate?.Disarm();
        CloseUpdatePrompt();
        StopUpdatePromptTimer();
    }

    private void CloseUpdatePrompt()
    {
        if (_updatePrompt is null) return;
        try
        {
            _updatePrompt.CloseFromApp();
        }
        catch (Exception)
        {
            // Prompt already closed.
        }

        _updatePrompt = null;
    }

    private void StopUpdatePromptTimer()
    {
        try { _updatePromptTimer?.Stop(); }
        catch (Exception) { }
        _updatePromptTimer = null;
    }

    private void ApplyStagedUpdate()
    {
        // The prompt shows the applying state first. A started apply quits the process; a refused
        // one just closes the prompt.
        _updatePrompt?.SetApplying();
        if (_updates?.TryStartApply() == true)
        {
            Quit();
        }
        else
        {
            CloseUpdatePrompt();
        }
    }

    /// <summary>A theme flip needs a restart: start a fresh copy marked as a theme restart, then quit.</summary>
    private void RestartIfThemeChanged()
    {
        // Returns when the saved theme already matches the running one, and waits while the
        // session state does not allow a restart.
        if (_quit || VoiceConfig.Load().LightTheme == VoiceTheme.Light) return;
        if (_session is { } session && !ThemeRestart.CanRestartNow(session.State))
        {
            VoiceLog.Write($"theme restart waits for state={session.State}");
            return;
        }
        string? path = Environment.ProcessPath;
        if (string.IsNullOrEmpty(path)) return;
        VoiceLog.Write($"theme restart to {(VoiceConfig.Load().LightTheme ? "light" : "dark")}");
        try
        {
            // The `--theme-restart` argument makes the new process wait for this one to release
            // ownership and then open the theme row.
            Process.Start(new ProcessStartInfo(path, "--theme-restart")
            {
                UseShellExecute = false,
            })?.Dispose();
        }
        catch (Exception ex)
        {
            VoiceLog.Write("theme restart failed", ex);
            return;
        }
        // Quits without applying a staged update, so the theme relaunch is not replaced by an
        // update run.
        Quit(false);
    }

    /// <summary>
    /// Quit the host process.
    /// </summary>
    internal void Quit(bool applyStagedUpdate = true)
    {
        // Runs once. `_quit` is set first so that any queued work racing this teardown turns into
        // a no-op.
        if (_quit) return;
        _quit = true;
        VoiceLog.Write("Quit");

        try
        {
            // A staged update is applied on exit unless the caller passed false, as the theme
            // restart does.
            if (applyStagedUpdate) _updates?.ApplyOnExitIfReady();
        }
        catch (Exception ex)
        {
            VoiceLog.Write("apply on exit failed", ex);
        }

        // Handlers are removed before the downloads are cancelled, so cancellation cannot post new
        // work to a closing UI.
        AsrDownload.Changed -= OnEngineDownloadChanged;
        RewriteDownload.Changed -= OnRewriteDownloadChanged;
        AsrDownload.Cancel();
        RewriteDownload.Cancel();

        try { _rewriter?.Dispose(); } catch (Exception) { }
        _rewriter = null;

        StopUpdatePromptTimer();
        try { _updatePrompt?.DestroyForQuit(); }
        catch (Exception)
        {
            // Already destroyed.
        }

        _updatePrompt = null;

        try { _heartbeat?.Stop(); }
        catch (Exception)
        {
            // Already stopped during quit.
        }

        try { _watchdog?.Dispose(); }
        catch (Exception)
        {
        }
        _watchdog = null;

        _featuresTimer?.Dispose();
        _featuresTimer = null;

        try { _foreground?.Dispose(); } catch (Exception) { }
        _foreground = null;
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        // Cancel so any attempt still awaiting ends into `_quit` instead of reading window state.
        try { _downloadCts?.Cancel(); }
        catch (Exception)
        {
        }

        // Controllers and the cursor badge are disposed before the wake listener and the session
        // they subscribe to.
        _capture?.Dispose();
        _capture = null;
        _journal?.Dispose();
        _journal = null;
        _transcribe?.Dispose();
        _transcribe = null;
        _cursorBadge?.Dispose();
        _cursorBadge = null;
        // Wake thread captures `_session` from factory delegates: stop before session dispose.
        _wake?.Dispose();
        _wake = null;
        _session?.Dispose();
        _session = null;
        // The tray goes after the session, since session state changes post tray updates.
        _tray?.Dispose();
        _tray = null;
        // After the hook/wake stop: do not yank HWND mid-callback.
        try { _dashboard?.DestroyForQuit(); }
        catch (Exception)
        {
        }

        _dashboard = null;
        try { _overlay?.DestroyForQuit(); }
        catch (Exception)
        {
        }

        _overlay = null;
        try { _trayMenu?.DestroyForQuit(); }
        catch (Exception)
        {
        }

        _trayMenu = null;
        try { _window?.DestroyForQuit(); }
        catch (Exception)
        {
            // Teardown race: the window's own dispose can land between the quit decision and here.
        }

        _window = null;
        // Disposed only after every window is gone; an ensure attempt still finishing then fails
        // to link and reopens its gate.
        try { _downloadCts?.Dispose(); }
        catch (Exception)
        {
        }

        _downloadCts = null;
        try { _updates?.Dispose(); } catch (Exception) { }
        _updates = null;
        // Releases the single-instance slot before Exit, so a relaunch waiting for ownership, such
        // as a theme restart, can take it.
        AppInstance.Release();
        Exit();
    }

    /// <summary>
    /// Direct shell32 import; the HRESULT is returned to the caller, which logs it in hex.
    /// </summary>
    private static class Native
    {
        [DllImport("shell32.dll", EntryPoint = "SetCurrentProcessExplicitAppUserModelID", CharSet = CharSet.Unicode)]
        public static extern int SetCurrentProcessExplicitAppUserModelID(string appID);
    }
}
