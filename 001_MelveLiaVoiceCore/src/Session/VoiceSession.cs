/*
 * Runs a dictation take from hotkey to typed text, plus several kinds of special take. Keyboard
 * events reach OnHotkey, and BeginRecord opens mic capture, streaming chunks to a live transcriber
 * when one is present. EndRecordAsync stops capture and FinishTakeAsync does the rest: transcribe,
 * route the take (task capture, run prompt, app pack, journal, tower question), post-process,
 * optionally rewrite, restore focus and insert by live sync, copy, paste or typed keys.
 * ReleaseTake then returns State to Ready or an error and replays any queued press. Each take gets
 * a number from _takeSeq, and async steps recheck ownership through OwnsTake so a stale take stops
 * without touching State. _gate guards the shared fields, and timers drive the recording cap,
 * error hold, run-confirm timeout, busy notice and memory unloading.
 */
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;
using MelveLia.Voice.Core.Asr;
using MelveLia.Voice.Core.Audio;
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.Hook;
using MelveLia.Voice.Core.History;
using MelveLia.Voice.Core.Insert;
using MelveLia.Voice.Core.Journal;
using MelveLia.Voice.Core.Packs;
using MelveLia.Voice.Core.Text;
using MelveLia.Voice.Core.Wake;

namespace MelveLia.Voice.Core.Session;

/// <summary>
/// Hold to dictate: mic capture plus Parakeet transcription, then the text is typed into the
/// focused app. Capture starts while the chord is held, the utterance is finalized and typed on
/// release.
/// </summary>
public sealed class VoiceSession : IDisposable
{
    /// <summary>
    /// Seconds a single hold may record; the cap timer in BeginRecord calls EndRecordAsync with
    /// that take's number when it expires, so it can only end the take that armed it.
    /// </summary>
    public const int MaxRecordingSeconds = 120;
    /// <summary>
    /// Default for RunConfirmTimeoutMs: an armed run or pack prompt cancels itself with reason
    /// "timeout" after 10000 ms without a confirm.
    /// </summary>
    public const int RunConfirmMs = 10000;

    /// <summary>
    /// These short texts become ErrorText through ShowErrorLocked, each paired with a longer detail
    /// that goes to ErrorDetail.
    /// </summary>
    public const string NoMicrophoneText = "No microphone";
    public const string TranscriptionFailedText = "Transcription failed";
    public const string CopiedText = "Couldn't type here. Copied to clipboard.";
    public const string ElevatedCopiedText = "Admin app. Copied to clipboard.";
    public const string NotTypedText = "Couldn't type here";

    /// <summary>
    /// Shortcut text built with ShortcutText.NoBreak and used in the fallback messages that tell
    /// the user how to paste copied text.
    /// </summary>
    private static readonly string PasteKeys = ShortcutText.NoBreak("Ctrl+V");
    /// <summary>
    /// In lean memory mode engines are freed once nothing has used them for this long;
    /// ScheduleLeanUnload fires 100 ms after this delay so the idle check in FreeIfIdle already
    /// passes.
    /// </summary>
    internal static readonly TimeSpan LeanUnloadDelay = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Period of the idle timer that calls MemoryTick; the first tick also comes one period after
    /// construction.
    /// </summary>
    private static readonly TimeSpan MemoryTickEvery = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Lock for State, the take numbers, the queued start, capture and the live-typing flags.
    /// SetState is mostly called with it held, so StateChanged handlers can run inside the lock.
    /// </summary>
    private readonly object _gate = new();
    private readonly ITranscriber _transcriber;
    /// <summary>
    /// Set only when the transcriber also streams; its partial results drive PartialText and live
    /// typing.
    /// </summary>
    private readonly ILiveTranscriber? _live;
    /// <summary>
    /// Types and backspaces the live draft into the target; when null, live typing never turns on.
    /// </summary>
    private readonly ILiveCaret? _liveCaret;
    private readonly ILocalRewriter? _rewriter;
    /// <summary>
    /// Called once per take in BeginRecord; the previous capture is disposed first, and a relay
    /// capture from a wake path replaces it.
    /// </summary>
    private readonly Func<IMicCapture> _captureFactory;
    private readonly ITakeMatchers _matchers;
    private KeyboardMonitor? _hook;
    /// <summary>
    /// The capture of the take now recording; StopCaptureLocked disposes it and sets it to null, so
    /// it is non-null only while recording.
    /// </summary>
    private IMicCapture? _capture;
    /// <summary>
    /// Level of the last mic chunk, written from the audio callback and read through MicLevel;
    /// BeginRecord resets it to 0 for each take.
    /// </summary>
    private float _micLevel;
    /// <summary>
    /// Polled by WaitForUnlockAsync to learn when the input desktop can receive typed keys again
    /// after a session lock.
    /// </summary>
    internal Func<bool> InputDesktopIsOurs { get; set; } = HookHost.InputDesktopIsOurs;
    /// <summary>
    /// Cancellation for the take that owns the session. Each new take, replay or polish cancels the
    /// old source and makes a new one; Cancel fires it. Moving a take to the background sets it to
    /// null so the next take's setup cannot cancel the background take's token.
    /// </summary>
    private CancellationTokenSource? _work;
    private Timer? _capTimer;
    /// <summary>
    /// Set by Cancel and read from abort callbacks on typing threads, hence volatile; every new
    /// take, replay and polish clears it.
    /// </summary>
    private volatile bool _cancelInsert;
    /// <summary>
    /// True while the streaming transcriber holds an open utterance that must end with
    /// FinishUtteranceAsync or CancelUtterance.
    /// </summary>
    private bool _liveUtterance;
    /// <summary>
    /// Allows partials to be typed into the target while recording; cleared at release, on cancel
    /// and when a live sync fails, and read under _gate.
    /// </summary>
    private bool _liveTypeEnabled;
    /// <summary>
    /// Ensures only one DrainLiveType worker runs; later partials only update _liveWant for that
    /// worker to pick up.
    /// </summary>
    private bool _liveTypeBusy;
    /// <summary>
    /// Set when the final insert synced the live draft into the delivered text, so RetractLive no
    /// longer removes it.
    /// </summary>
    private bool _liveCommitted;
    /// <summary>
    /// Limits the modifier-down skip message in KickLiveType to one log line per take.
    /// </summary>
    private bool _liveTypeSkipLogged;
    /// <summary>
    /// Signalled when no live-typing worker runs: KickLiveType resets it before queuing a worker
    /// and DrainLiveType sets it in its finally block. SettleLiveTyping and InsertLive wait on or
    /// check it before touching _liveTyped.
    /// </summary>
    private readonly ManualResetEventSlim _liveIdle = new(true);
    /// <summary>
    /// Text that live typing has put on screen for this take, trimmed or extended exactly as keys
    /// are confirmed sent.
    /// </summary>
    private string _liveTyped = "";
    /// <summary>
    /// Latest committed prefix that live typing should reach; DrainLiveType loops until it stops
    /// changing.
    /// </summary>
    private string _liveWant = "";
    /// <summary>
    /// Payload of the last delivered insert, used by replace inserts to decide whether the earlier
    /// text can be backspaced away.
    /// </summary>
    private string _lastInserted = "";
    /// <summary>
    /// Window and focus a dictation take types into, set in BeginRecord and read by the insert path
    /// and SyncLiveTo.
    /// </summary>
    private FocusSnapshot _insertTarget;

    /// <summary>How long the selftest waits out SendInput being refused by a lock screen.</summary>
    internal static TimeSpan UnlockWaitLimit { get; set; } = TimeSpan.FromMinutes(10);

    /// <summary>How often that wait checks whether we own the desktop again.</summary>
    internal static TimeSpan UnlockPoll { get; set; } = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Upper bound both for a background take waiting for modifiers to come up and for a new take
    /// waiting for the background take to finish.
    /// </summary>
    internal TimeSpan BackgroundWaitLimit { get; set; } = TimeSpan.FromMinutes(2);
    /// <summary>
    /// These delegate properties default to the real keyboard, focus, clipboard and run helpers;
    /// they are internal and settable so each step can be replaced.
    /// </summary>
    internal Func<bool> ModifiersDown { get; set; } = SendInputTyper.AnyModifierDown;
    internal Func<FocusSnapshot> CaptureForeground { get; set; } = ForegroundTarget.Capture;
    internal Func<FocusSnapshot, bool> RestoreForeground { get; set; } = ForegroundTarget.Restore;
    internal Func<FocusSnapshot> CaptureTypingFocus { get; set; } = ForegroundTarget.Capture;
    /// <summary>
    /// Arguments are the text, an abort callback polled while typing, the per-key delay in ms, and
    /// whether line breaks go out as Shift+Enter.
    /// </summary>
    internal Func<string, Func<bool>, int, bool, TypeUnicodeResult> TypeText { get; set; } = static (text, abort, delay, lineBreakEnter) => SendInputTyper.TypeUnicode(text, abort, delay, lineBreakEnter);
    internal Func<bool> PressEnterKey { get; set; } = () => SendInputTyper.SendEnter();
    internal Func<int, Func<bool>, int, TypeUnicodeResult> BackspaceKeys { get; set; } = static (n, abort, delay) => SendInputTyper.Backspace(n, abort, delay);
    /// <summary>
    /// RememberInsert re-samples the focus this many ms after an insert, so a caret that settles
    /// after typing still counts as where the insert left it; 0 or less skips the re-sample.
    /// </summary>
    internal int CaretSettleMs { get; set; } = 250;
    /// <summary>
    /// Completed when the background take releases; created in OnBusyPressLocked and awaited by
    /// WaitForBackgroundTakeAsync so a newer take does not type over it.
    /// </summary>
    private TaskCompletionSource? _backgroundDone;
    private Timer? _errorTimer;
    /// <summary>
    /// Sequence number of the latest error; each error timer carries its own number so only the
    /// newest one can clear Error.
    /// </summary>
    private long _errorSeq;
    /// <summary>
    /// Milliseconds an error stays on show before ClearError; negative values are clamped to 0 when
    /// the timer is made.
    /// </summary>
    internal int ErrorHoldMs { get; set; } = 3000;
    internal int RunConfirmTimeoutMs { get; set; } = RunConfirmMs;
    internal Func<RunCommandEntry, RunCommandStartResult> StartRun { get; set; } = RunCommandRunner.Start;
    internal Func<AppPackMatch, AppPackIpc.Result> RunPack { get; set; } = AppPackIpc.Run;
    internal Action PlayConfirmChime { get; set; } = ListenChime.PlayConfirm;
    internal Func<string, bool> CopyToClipboard { get; set; } = ClipboardPaste.TryCopy;
    /// <summary>
    /// Asks TargetIntegrity whether typed input would be refused by the target window and logs the
    /// reason when it is.
    /// </summary>
    internal Func<IntPtr, bool> TargetBlocksInput { get; set; } = hwnd =>
    {
        var blocked = TargetIntegrity.BlocksInput(hwnd, out var reason);
        if (blocked) VoiceLog.Write($"insert target elevated {reason}");
        return blocked;
    };
    internal Func<bool> ForegroundBlocksInsert { get; set; } = InsertGuard.MustNotTypeForeground;
    /// <summary>
    /// Latest streaming partial; cleared when a take starts and when State returns to Ready.
    /// </summary>
    public string PartialText { get; private set; } = "";
    public string ErrorText { get; private set; } = "";
    public string ErrorDetail { get; private set; } = "";
    internal bool HasBackgroundTake => Volatile.Read(ref _backgroundTake) != 0;

    /// <summary>
    /// Take 0 means "no take", so it never matches even while no background take is running.
    /// </summary>
    private bool IsBackground(long take) => take != 0 && Volatile.Read(ref _backgroundTake) == take;
    /// <summary>
    /// Non-null only until the deadline written by ShowBusyNotice; that method also arms a timer
    /// that raises StateChanged just after expiry so the UI re-reads this and hides the notice.
    /// </summary>
    public string? BusyNotice
    {
        get
        {
            if (Environment.TickCount64 >= Volatile.Read(ref _busyNoticeUntil)) return null;
            return BusyNoticeText;
        }
    }

    /// <summary>
    /// When set, TryRestoreInsertTarget returns its result for the log name and skips all its own
    /// focus checks and restore attempts.
    /// </summary>
    internal Func<string, bool>? RestoreTargetHook { get; set; }
    /// <summary>
    /// True when the take now recording came from the capture chord; FinishTakeAsync reads and
    /// clears it when the take is not in the background.
    /// </summary>
    bool _taskCapture;
    /// <summary>
    /// True while a preload is loading the speech engine or the rewriter; while either is set,
    /// SetState turns Ready into LoadingEngine.
    /// </summary>
    bool _engineLoading;
    bool _rewriteLoading;
    bool _disposed;
    /// <summary>
    /// UTC ticks of the last engine use, written with Interlocked; FreeIfIdle and CheckIdleUnload
    /// measure idleness from it.
    /// </summary>
    private long _lastEngineUseTicks = DateTime.UtcNow.Ticks;
    internal Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;
    internal Func<bool> LowMemory { get; set; } = MemoryPressure.IsLow;
    internal Func<bool> TowerGranted { get; set; } = TowerGrant.Held;
    internal Func<string, DateTimeOffset, CancellationToken, Task<TowerReply>> AskTower { get; set; } = TowerPipe.SendAsync;
    /// <summary>
    /// At most one of _pendingRun and _pendingPack is set: arming one clears the other, and
    /// confirming or cancelling clears both.
    /// </summary>
    RunCommandEntry? _pendingRun;
    AppPackMatch? _pendingPack;
    Timer? _runConfirmTimer;
    /// <summary>
    /// Only incremented under _gate, so take numbers start at 1 and 0 can mean "none" everywhere.
    /// </summary>
    long _takeSeq;
    /// <summary>
    /// The take that owns State, or 0. Checks compare against it so a finisher from an older take
    /// cannot move State.
    /// </summary>
    long _activeTake;
    /// <summary>
    /// Last take ended by a session lock; only that take waits for unlock before inserting, and
    /// journal and tower takes with that number are dropped.
    /// </summary>
    long _lockEndedTake;
    /// <summary>
    /// A press remembered while a take was finishing; ReleaseTake replays it once that take ends.
    /// </summary>
    readonly record struct QueuedStart(FocusSnapshot Target, bool TaskCapture, string? TargetLog);
    QueuedStart? _queuedStart;
    /// <summary>
    /// Take number whose rewrite should be skipped because another press is queued behind it;
    /// cleared when that take releases or is moved to the background.
    /// </summary>
    long _skipRewriteTake;
    // Cancelled when the next hold is queued behind this take, so this take skips its rewrite.
    CancellationTokenSource? _rewriteSkip;
    /// <summary>
    /// Focus at hold start, kept for every take, including task-capture and try-it takes that leave
    /// _insertTarget as it was; used for the password check.
    /// </summary>
    FocusSnapshot _takeFocus;
    /// <summary>
    /// Focus snapshot right after the last insert; a replace insert backspaces the old text only
    /// while the focus still equals this.
    /// </summary>
    FocusSnapshot _lastInsertAt;

    // A press while busy tells the user the session heard them while it still owned the take.
    long _busyNoticeUntil;
    Timer? _busyNoticeTimer;
    internal const int BusyNoticeMs = 2500;
    public const string BusyNoticeText = "Still finishing";

    // The take running after the key was released, tracked apart from _activeTake so a new hold becomes
    // the live take. 0 while none is running.
    long _backgroundTake;
    // Set when dictation released the take, so only a dictation take can move to the background.
    long _dictationTake;

    /// <summary>
    /// This field and the similar ones below hold the take number of the current journal, tower,
    /// voice-wake or try-it take; comparing with a take number means an old value never matches a
    /// newer take.
    /// </summary>
    long _journalTake;
    DateTimeOffset _journalWakeAt;
    Timer? _idleTimer;
    Timer? _leanTimer;
    long _towerTake;
    long _voiceWakeTake;
    DateTimeOffset _towerWakeAt;
    /// <summary>
    /// 0 until the wake key tip has been raised; Interlocked.Exchange lets it fire only once per
    /// session.
    /// </summary>
    int _wakeKeyTipShown;
    long _tryItTake;
    /// <summary>
    /// Count of open HoldEnginesForTryIt handles; while above 0 the idle and lean unloads do
    /// nothing.
    /// </summary>
    int _tryItHolds;

    /// <summary>
    /// True while the overlay keeps a working state on screen or any take is active.
    /// </summary>
    public bool IsWorking => OverlayStatus.KeepsVisible(State) || Volatile.Read(ref _activeTake) != 0;

    internal bool HasActiveTake => Volatile.Read(ref _activeTake) != 0;

    /// <summary>
    /// Read under _gate, the lock that BeginRecord holds when it writes the field.
    /// </summary>
    internal FocusSnapshot InsertTarget
    {
        get
        {
            lock (_gate) return _insertTarget;
        }
    }

    /// <summary>Says whether a window belongs to the try-it surface, so a hold there records a try-it take.</summary>
    public Func<nint, bool>? TryItClaims { get; set; }
    /// <summary>
    /// Handlers run on whichever thread raised them: the hook, a timer, or a pool thread finishing
    /// a take.
    /// </summary>
    public event EventHandler? StateChanged;
    public event EventHandler? PartialChanged;
    public event EventHandler<HotkeyChord>? ChordCaptured;
    public event EventHandler<TaskCaptureRequest>? TaskCaptureReady;
    public event EventHandler<JournalSpoken>? JournalEntryReady;
    public event EventHandler? WakeKeyTip;
    public event EventHandler<float[]>? TryItTakeReady;
    public float MicLevel => Volatile.Read(ref _micLevel);
    public string? HookError { get; private set; }
    /// <summary>
    /// Tray wording per state; ConfirmRun has no entry here and falls to the plain name.
    /// </summary>
    public string StatusText =>
        State switch
        {
            VoiceSessionState.NeedsModel => _transcriber.IsReady
                ? "MelveLia Voice · loading model"
                : "MelveLia Voice · download the voice model to dictate",
            VoiceSessionState.Ready => "MelveLia Voice · hold " + Chord.InText + " to dictate",
            VoiceSessionState.LoadingEngine => "MelveLia Voice · loading engine",
            VoiceSessionState.Recording => "MelveLia Voice · recording",
            VoiceSessionState.Transcribing => "MelveLia Voice · transcribing",
            VoiceSessionState.Enhancing => "MelveLia Voice · enhancing",
            VoiceSessionState.Inserting => "MelveLia Voice · inserting",
            VoiceSessionState.Capturing => "MelveLia Voice · adding to MelveLia",
            VoiceSessionState.Error => "MelveLia Voice · " + ErrorText,
            _ => "MelveLia Voice",
        };

    /// <summary>Large status title for the hub card (product-style, not the tray string).</summary>
    public string DashboardStatusTitle =>
        State switch
        {
            VoiceSessionState.NeedsModel => _transcriber.IsReady ? "Loading model" : "Download the voice model",
            VoiceSessionState.Ready => "Ready to dictate",
            VoiceSessionState.LoadingEngine => "Loading engine",
            VoiceSessionState.Recording => "Recording",
            VoiceSessionState.Transcribing => "Transcribing",
            VoiceSessionState.Enhancing => "Enhancing",
            VoiceSessionState.Inserting => "Inserting",
            VoiceSessionState.Capturing => "Adding to MelveLia",
            VoiceSessionState.ConfirmRun => "Click to run",
            VoiceSessionState.Error => ErrorText,
            _ => "MelveLia Voice",
        };

    /// <summary>
    /// NeedsModel loads the config and resolves the model on every read to show its download size;
    /// Recording shows the partial text once any has arrived.
    /// </summary>
    public string DashboardStatusDetail =>
        State switch
        {
            VoiceSessionState.NeedsModel => _transcriber.IsReady
                ? SelectedTitle() + " is starting. Hold " + Chord.InText + " once it is ready."
                : ModelDownloadView.MissingModelDetail(AsrModels.Resolve(VoiceConfig.Load().ModelId).SizeLabel),
            VoiceSessionState.LoadingEngine => "Loading the speech engine…",
            VoiceSessionState.Ready => "Hold the key in any app and speak, or click the microphone on the overlay.",
            VoiceSessionState.Recording => string.IsNullOrWhiteSpace(PartialText)
                ? "Release " + Chord.InText + " or click the overlay to transcribe."
                : PartialText,
            VoiceSessionState.Transcribing => "Turning speech into text…",
            VoiceSessionState.Enhancing => "Polishing the take…",
            VoiceSessionState.Inserting => "Inserting into the focused app…",
            VoiceSessionState.Capturing => "Preparing the MelveLia task…",
            VoiceSessionState.ConfirmRun => "Click the overlay or press " + ConfirmRunChord.InText + " to run the script. Push-to-talk or Escape cancels it.",
            VoiceSessionState.Error => ErrorDetail,
            _ => "",
        };

    /// <summary>Re-derive ready when the model finishes downloading in another process or window.</summary>
    public void RefreshModelReady()
    {
        lock (_gate)
        {
            // A take is using the engine now, it is ready by construction.
            if (OverlayStatus.KeepsVisible(State)) return;
            // Only the two idle states flip here; Error, loading and working states are left to
            // their own code.
            if (_transcriber.IsReady)
            {
                if (State == VoiceSessionState.NeedsModel) SetState(VoiceSessionState.Ready);
            }
            else if (State == VoiceSessionState.Ready) SetState(VoiceSessionState.NeedsModel);
        }
    }
    /// <summary>
    /// Picks the first usable target: the given one if insert into it is allowed, then the current
    /// foreground, then the last external window the ForegroundWatcher saw. With none of those it
    /// returns the given snapshot even if empty, and TryRestoreInsertTarget later refuses an empty
    /// one.
    /// </summary>
    private static FocusSnapshot ResolveInsertTarget(FocusSnapshot preferred)
    {
        if (!preferred.IsEmpty && InsertGuard.AllowInsertInto(preferred.Window)) return preferred;
        // A push-to-talk take targets the hold-start window. Toggle uses the current foreground.
        var active = ForegroundTarget.Capture();
        if (!active.IsEmpty && InsertGuard.AllowInsertInto(active.Window)) return active;
        var watcher = ForegroundWatcher.Current;
        var last = watcher?.LastExternal ?? 0;
        if (last == 0) return preferred;
        return ForegroundTarget.CaptureWindow(last);
    }

    static string SelectedTitle() => AsrModels.Resolve(VoiceConfig.Load().ModelId).Title;

    /// <summary>
    /// Installing twice is a no-op; use RetryHook to replace a dead hook.
    /// </summary>
    public void StartHook()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_gate)
        {
            if (_hook is not null) return;
            InstallHookLocked();
        }
    }

    /// <summary>Pauses the global hook, for a UI that needs the chord keys for itself (hotkey learn).</summary>
    public void SetHotkeysPaused(bool paused)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_gate)
        {
            // Repeated calls with the same value return early without touching the hook or raising
            // StateChanged.
            if (HotkeysPaused == paused) return;
            HotkeysPaused = paused;
            if (paused)
            {
                // Dropping the hook lets a chord-learning UI receive the keys; resuming installs a
                // fresh hook and records any install failure in HookError.
                DropHookLocked();
            }
            else if (_hook is null)
            {
                try
                {
                    InstallHookLocked();
                    HookError = null;
                }
                catch (Exception ex)
                {
                    VoiceLog.Write("hook failed", ex);
                    HookError = string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message;
                }
            }
        }
        // Logging and the event happen after the lock is released.
        VoiceLog.Write($"hotkeys paused={paused}");
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Returns false only when hotkeys are not paused and no hook is installed, since HookFailed is
    /// false while paused. ObjectDisposedException is rethrown rather than reported as a hook
    /// error.
    /// </summary>
    public bool TryStartHook()
    {
        try
        {
            StartHook();
            HookError = HookFailed ? "The keyboard hook did not install." : null;
        }
        catch (ObjectDisposedException)
        {
            throw;
        }
        catch (Exception ex)
        {
            VoiceLog.Write("hook failed", ex);
            HookError = string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message;
        }
        VoiceLog.Write($"hook installed={HookInstalled}");
        StateChanged?.Invoke(this, EventArgs.Empty);
        return !HookFailed;
    }

    /// <summary>Drops and reinstalls the hook, for when it died without anything seeing it quit.</summary>
    public bool RetryHook()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_gate) DropHookLocked();
        VoiceLog.Write("hook retry");
        return TryStartHook();
    }

    public bool HookInstalled => _hook?.IsInstalled ?? false;
    public string HookStatus => _hook?.Status ?? "none";
    public bool HookFailed => !HotkeysPaused && !HookInstalled;
    public VoiceSessionState State { get; private set; }

    /// <summary>Stops the global keys entirely, so a learn screen taking a chord does not run one.</summary>
    public bool HotkeysPaused { get; private set; }

    public HotkeyChord Chord { get; private set; }
    public HotkeyChord ToggleChord { get; private set; }
    public HotkeyChord CorrectChord { get; private set; }
    public HotkeyChord PolishChord { get; private set; }
    public HotkeyChord CaptureChord { get; private set; }
    public HotkeyChord ConfirmRunChord { get; private set; }

    /// <summary>
    /// An unset confirm chord falls back to the default from ShortcutRules.
    /// </summary>
    static HotkeyChord OrDefaultConfirm(HotkeyChord chord)
    {
        return chord.IsSet ? chord : ShortcutRules.Default(ShortcutTarget.ConfirmRun);
    }
    /// <summary>
    /// The push-to-talk chord falls back to RightControl and the capture chord to Ctrl+Alt+Win when
    /// unset; the other chords are stored as given. The initial state follows IsReady, and the idle
    /// memory timer starts here.
    /// </summary>
    public VoiceSession(
        ITranscriber transcriber,
        Func<IMicCapture> captureFactory,
        HotkeyChord chord,
        HotkeyChord toggle = default,
        HotkeyChord correct = default,
        ILiveCaret? liveCaret = null,
        HotkeyChord polish = default,
        ILocalRewriter? rewriter = null,
        HotkeyChord capture = default,
        HotkeyChord confirmRun = default,
        ITakeMatchers? matchers = null)
    {
        _transcriber = transcriber;
        _matchers = matchers ?? StoreTakeMatchers.Instance;
        _live = transcriber as ILiveTranscriber;
        _liveCaret = liveCaret;
        _rewriter = rewriter;
        _captureFactory = captureFactory;
        Chord = chord.IsSet ? chord : HotkeyChord.RightControl;
        ToggleChord = toggle;
        CorrectChord = correct;
        PolishChord = polish;
        CaptureChord = capture.IsSet ? capture : HotkeyChord.Parse("Ctrl+Alt+Win");
        ConfirmRunChord = OrDefaultConfirm(confirmRun);
        State = transcriber.IsReady ? VoiceSessionState.Ready : VoiceSessionState.NeedsModel;
        if (_live is not null)
        {
            _live.PartialChanged += OnLivePartial;
        }
        StartIdleTimer();
    }

    /// <summary>
    /// Puts the hook into chord-capture mode; chords it catches arrive through OnCaptured and are
    /// re-raised as ChordCaptured. Does nothing when no hook is installed.
    /// </summary>
    public void StartCapture()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_hook is not null) _hook.Capturing = true;
    }

    public void CancelCapture()
    {
        if (_disposed) return;
        if (_hook is not null) _hook.Capturing = false;
    }

    /// <summary>
    /// Unset chords get the same defaults as the constructor. The hook is always dropped and
    /// rebuilt so the new chords take effect; while paused the rebuild does nothing until
    /// SetHotkeysPaused(false).
    /// </summary>
    public void ApplyHotkeys(HotkeyChord ptt, HotkeyChord toggle, HotkeyChord correct = default, HotkeyChord polish = default, HotkeyChord capture = default, HotkeyChord confirmRun = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_gate)
        {
            Chord = ptt.IsSet ? ptt : HotkeyChord.RightControl;
            ToggleChord = toggle;
            CorrectChord = correct;
            PolishChord = polish;
            CaptureChord = capture.IsSet ? capture : HotkeyChord.Parse("Ctrl+Alt+Win");
            ConfirmRunChord = OrDefaultConfirm(confirmRun);
            DropHookLocked();
            try
            {
                InstallHookLocked();
                HookError = null;
            }
            catch (Exception ex)
            {
                VoiceLog.Write("hook failed", ex);
                HookError = string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message;
            }
        }
        VoiceLog.Write($"hotkeys ptt={Chord.ToSpec()} toggle={(ToggleChord.IsSet ? ToggleChord.ToSpec() : "none")} correct={(CorrectChord.IsSet ? CorrectChord.ToSpec() : "none")} polish={(PolishChord.IsSet ? PolishChord.ToSpec() : "none")} capture={(CaptureChord.IsSet ? CaptureChord.ToSpec() : "none")} confirm-run={ConfirmRunChord.ToSpec()}");
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Does nothing while paused. SyncSwallow runs last so the new hook's cancel-swallow and
    /// confirm-run flags match the current state.
    /// </summary>
    void InstallHookLocked()
    {
        if (HotkeysPaused) return;
        _hook = new KeyboardMonitor(Chord, ToggleChord, CorrectChord, PolishChord, CaptureChord, ConfirmRunChord);
        _hook.Hotkey += OnHotkey;
        _hook.Captured += OnCaptured;
        SyncSwallow();
    }

    /// <summary>
    /// Handlers are removed before Dispose so no late event from the old hook reaches this session.
    /// </summary>
    void DropHookLocked()
    {
        if (_hook is null) return;
        _hook.Hotkey -= OnHotkey;
        _hook.Captured -= OnCaptured;
        _hook.Dispose();
        _hook = null;
    }

    void OnCaptured(object? sender, HotkeyChord chord) => ChordCaptured?.Invoke(this, chord);


    /// <summary>
    /// Only NeedsModel moves to Ready here; any other state may belong to a take and is left alone.
    /// </summary>
    public async Task EnsureModelAsync(IProgress<ModelDownloadProgress>? progress, CancellationToken cancellationToken)
    {
        await _transcriber.EnsureReadyAsync(progress, cancellationToken).ConfigureAwait(false);
        lock (_gate)
        {
            if (State == VoiceSessionState.NeedsModel && _transcriber.IsReady) SetState(VoiceSessionState.Ready);
        }
    }

    /// <summary>Loads the ONNX engine without inserting anything, so preload can run on a background thread.</summary>
    public async Task PreloadEngineAsync(CancellationToken cancellationToken)
    {
        // Skipped when preload is off, in lean memory mode, when the model is not downloaded, or
        // when the engine is already loaded.
        if (!VoiceConfig.Load().PreloadEngine || VoiceConfig.Load().LeanMemory) return;
        if (!AsrModelStore.IsReady(VoiceConfig.Load().ModelId)) return;
        if (_transcriber.IsEngineLoaded) return;
        lock (_gate)
        {
            // A busy state means a take owns the engine now. Otherwise _engineLoading keeps
            // SetState from reaching Ready until the finally clears it, and the loading overlay
            // only replaces Ready.
            if (OverlayStatus.IsBusy(State)) return;
            _engineLoading = true;
            TryShowLoadingOverlay();
        }
        VoiceLog.Write("engine preload start");
        try
        {
            await EnsureModelAsync(progress: null, cancellationToken).ConfigureAwait(false);
            VoiceLog.Write($"engine preload done loaded={_transcriber.IsEngineLoaded}");
        }
        catch (Exception ex)
        {
            VoiceLog.Write("engine preload", ex);
        }
        finally
        {
            // TryHideLoadingOverlay returns to Ready only when no take is active and the rewriter
            // preload is not also running.
            lock (_gate)
            {
                _engineLoading = false;
                TryHideLoadingOverlay();
            }
        }
    }

    /// <summary>
    /// Fire-and-forget at take start, so the rewriter can load while the user is still speaking;
    /// failures are only logged.
    /// </summary>
    void KeepRewriteWarm()
    {
        var rewriter = _rewriter;
        if (rewriter is null || !VoiceConfig.Load().LocalAiRewrite) return;
        _ = Task.Run(async () =>
        {
            try { await rewriter.KeepWarmAsync(CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex) { VoiceLog.Write("rewrite reload for take", ex); }
        });
    }

    /// <summary>
    /// Returns true when the rewriter became ready within EffectiveRewriteWaitMs. A timeout falls
    /// through to report readiness; WaitAsync only stops the wait, the load keeps running.
    /// Cancellation of ct returns false.
    /// </summary>
    internal async Task<bool> WaitForRewriteLoadAsync(string text, VoiceConfig cfg, CancellationToken ct)
    {
        var rewriter = _rewriter;
        if (rewriter is null || !LocalRewriteGate.NeedsRewrite(text)) return false;
        var waitMs = cfg.EffectiveRewriteWaitMs;
        var sw = Stopwatch.StartNew();
        try
        {
            await rewriter.KeepWarmAsync(CancellationToken.None)
                .WaitAsync(TimeSpan.FromMilliseconds(waitMs), ct).ConfigureAwait(false);
        }
        catch (TimeoutException) { }
        catch (OperationCanceledException) { return false; }
        catch (Exception ex) { VoiceLog.Write("rewrite wait load", ex); }
        VoiceLog.Write($"rewrite wait load ms={sw.ElapsedMilliseconds} ready={rewriter.IsReady}");
        return rewriter.IsReady;
    }

    /// <summary>
    /// With rewrite off, the loading flag is cleared and the loading overlay hidden when nothing
    /// else keeps it; with the rewriter already ready, nothing happens.
    /// </summary>
    public async Task PreloadRewriteAsync(CancellationToken cancellationToken)
    {
        if (_rewriter is null) return;
        if (!VoiceConfig.Load().LocalAiRewrite)
        {
            lock (_gate)
            {
                _rewriteLoading = false;
                TryHideLoadingOverlay();
            }
            return;
        }
        if (_rewriter.IsReady) return;
        lock (_gate)
        {
            _rewriteLoading = true;
            TryShowLoadingOverlay();
        }
        VoiceLog.Write("rewrite preload start");
        try
        {
            await _rewriter.PreloadAsync(cancellationToken).ConfigureAwait(false);
            VoiceLog.Write($"rewrite preload done ready={_rewriter.IsReady}");
        }
        catch (Exception ex)
        {
            VoiceLog.Write("rewrite preload", ex);
        }
        finally
        {
            lock (_gate)
            {
                _rewriteLoading = false;
                TryHideLoadingOverlay();
            }
        }
    }

    /// <summary>
    /// Not taken under _gate. The background waiter is completed so a take awaiting it does not
    /// hang, chunks are detached before the utterance ends, and any open utterance is cancelled
    /// before the capture and transcriber are disposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _work?.Cancel();
        _capTimer?.Dispose();
        _runConfirmTimer?.Dispose();
        _errorTimer?.Dispose();
        _busyNoticeTimer?.Dispose();
        _idleTimer?.Dispose();
        _leanTimer?.Dispose();
        _backgroundDone?.TrySetResult();
        DropHookLocked();
        DetachChunks();
        // Disposing the stream without ending the utterance leaks the lease on the shared
        // OnlineRecognizer for the process lifetime, so the next session hangs on lease admission.
        if (_liveUtterance)
        {
            _liveUtterance = false;
            _live?.CancelUtterance();
        }
        _capture?.Dispose();
        PlaybackMuter.Restore();
        if (_live is not null) _live.PartialChanged -= OnLivePartial;
        _transcriber.Dispose();
        _liveIdle.Dispose();
    }

    /// <summary>
    /// Hook callback. A push-to-talk press first cancels any pending run prompt; correct-last and
    /// polish-last run on the thread pool because they type keys.
    /// </summary>
    internal void OnHotkey(object? sender, VoiceHotkeyEvent e)
    {
        switch (e.Kind)
        {
            case VoiceHotkeyEventKind.PushToTalkDown:
                CancelPendingRun("ptt");
                BeginRecord(e.Target, targetLog: "ptt");
                break;
            case VoiceHotkeyEventKind.PushToTalkUp:
                // Releasing the held key must not dismiss the run prompt before the tap arrives.
                if (State != VoiceSessionState.ConfirmRun)
                    _ = EndRecordAsync();
                break;
            case VoiceHotkeyEventKind.Cancel:
                Cancel();
                break;
            case VoiceHotkeyEventKind.Toggle:
                _ = ToggleKey(e.Target);
                break;
            case VoiceHotkeyEventKind.CorrectLast:
                _ = Task.Run(() =>
                {
                    try
                    {
                        ReplayLast();
                    }
                    catch (Exception ex)
                    {
                        VoiceLog.Write("correct-last", ex);
                    }
                });
                break;
            case VoiceHotkeyEventKind.PolishLast:
                _ = Task.Run(PolishLastAsync);
                break;
            case VoiceHotkeyEventKind.CaptureTaskDown:
                BeginRecord(e.Target, taskCapture: true);
                break;
            case VoiceHotkeyEventKind.CaptureTaskUp:
                _ = EndRecordAsync();
                break;
            case VoiceHotkeyEventKind.ConfirmRun:
                ConfirmPendingRun("key");
                break;
            case VoiceHotkeyEventKind.SessionLocked:
                OnSessionLocked();
                break;
        }
    }

    internal long LockEndedTake => Volatile.Read(ref _lockEndedTake);

    /// <summary>
    /// Records which take the lock ended. Only a recording take is ended here; a take already past
    /// recording keeps going and WaitForUnlockAsync holds its insert.
    /// </summary>
    internal void OnSessionLocked()
    {
        long take;
        bool wasRecording;
        lock (_gate)
        {
            take = _activeTake;
            if (take == 0) return;
            Volatile.Write(ref _lockEndedTake, take);
            wasRecording = State == VoiceSessionState.Recording;
        }
        VoiceLog.Write("take ended reason=session-lock");
        if (wasRecording) _ = EndRecordAsync(take);
    }

    /// <summary>
    /// Returns at once unless this take was ended by a lock and the desktop is still not ours. Then
    /// it polls every UnlockPoll up to UnlockWaitLimit; with the defaults of 250 ms and 10 minutes
    /// that is about 2400 checks. Cancellation surfaces as OperationCanceledException from
    /// Task.Delay.
    /// </summary>
    internal async Task<bool> WaitForUnlockAsync(long take, CancellationToken ct)
    {
        if (Volatile.Read(ref _lockEndedTake) != take) return true;
        if (InputDesktopIsOurs()) return true;
        VoiceLog.Write("insert waiting for unlock");
        var start = Environment.TickCount64;
        while (!InputDesktopIsOurs())
        {
            if (Environment.TickCount64 - start > UnlockWaitLimit.TotalMilliseconds)
            {
                VoiceLog.Write("still locked, keeping the take");
                return false;
            }
            await Task.Delay(UnlockPoll, ct).ConfigureAwait(false);
        }
        VoiceLog.Write($"unlocked after ms={Environment.TickCount64 - start}");
        return true;
    }

    /// <summary>
    /// Called with _gate held when a press lands while a take is finishing. "ignore" plays the busy
    /// chime and notice and drops the press. "background" moves the running take aside when
    /// possible and returns true so the caller starts a new take at once. Any other value, or a
    /// failed background move, queues the press. Returns true only in the background case.
    /// </summary>
    bool OnBusyPressLocked(FocusSnapshot target, bool taskCapture, string? targetLog)
    {
        var take = _activeTake;
        var busyPress = VoiceConfig.Load().EffectiveBusyPress;
        if (busyPress == "ignore")
        {
            VoiceLog.Write($"ptt-down ignored, state={State} take={take} busy-press=ignore");
            ListenChime.PlayBusy();
            ShowBusyNotice();
            return false;
        }
        if (busyPress == "background")
        {
            // Reasons the running take cannot go to the background: the single background slot is
            // taken, task capture is involved, live-typed text is on screen, the take was not
            // released as a dictation take, or it is already inserting.
            var why = _backgroundTake != 0 ? "another background take"
                : taskCapture || _taskCapture ? "task capture"
                : _liveTyped.Length > 0 ? "live typed"
                : _dictationTake != take ? "not a dictation take"
                : State == VoiceSessionState.Inserting ? "inserting"
                : null;
            if (why is null)
            {
                // The running take leaves the active slot. _work is set to null so the new take's
                // setup cannot cancel the old take's token, and the rewrite-skip fields are
                // cleared so a later queue cannot stop its rewrite.
                _backgroundTake = take;
                _backgroundDone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _activeTake = 0;
                _work = null;
                _rewriteSkip = null;
                _skipRewriteTake = 0;
                VoiceLog.Write($"ptt-down, take={take} finishes in the background state={State}");
                return true;
            }
            VoiceLog.Write($"background take not possible ({why}), skipping its rewrite instead");
        }
        // A newer queued press replaces an earlier one. The running take is marked so
        // FinishTakeAsync skips a rewrite that has not begun, and _rewriteSkip stops one already
        // running.
        _queuedStart = new QueuedStart(target, taskCapture, targetLog);
        _skipRewriteTake = take;
        _ = _rewriteSkip?.CancelAsync();
        VoiceLog.Write($"ptt-down queued, state={State} take={take} rewrite skipped");
        return false;
    }

    /// <summary>
    /// The deadline uses TickCount64 ms; the one-shot timer fires 50 ms after it so the
    /// StateChanged it raises finds BusyNotice already null.
    /// </summary>
    void ShowBusyNotice()
    {
        Volatile.Write(ref _busyNoticeUntil, Environment.TickCount64 + BusyNoticeMs);
        _busyNoticeTimer?.Dispose();
        _busyNoticeTimer = new Timer(
            _ => StateChanged?.Invoke(this, EventArgs.Empty),
            state: null, BusyNoticeMs + 50, Timeout.Infinite);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Starts a take. relay is a capture handed in by a wake path and is only accepted when the
    /// session is free. tryIt is also set when TryItClaims accepts the target window of a plain
    /// hold.
    /// </summary>
    internal void BeginRecord(
        FocusSnapshot target = default,
        bool taskCapture = false,
        string? targetLog = null,
        bool queued = false,
        RelayCapture? relay = null,
        bool wakeDictation = false,
        bool tryIt = false)
    {
        long take;
        lock (_gate)
        {
            tryIt = tryIt || (relay is null && !taskCapture && TryItClaims is { } claims && Claims(claims, target.Window));
            if (relay is not null && (!OverlayStatus.CanStartTake(State) || _activeTake != 0)) return;
            if (!OverlayStatus.CanStartTake(State) || _activeTake != 0)
            {
                // A busy press is acted on only while a take is finishing past recording and the
                // press is not a queued one being replayed; a press during Recording, for example,
                // is only logged.
                if (_activeTake == 0 || !TakeFinishing(State) || queued)
                {
                    VoiceLog.Write($"ptt-down ignored, state={State}" + (_activeTake != 0 ? $" take={_activeTake}" : ""));
                    return;
                }
                if (!OnBusyPressLocked(target, taskCapture, targetLog)) return;
            }
            // Only plain dictation and voice-wake takes change where text is typed; task-capture,
            // try-it and other relay takes keep the previous insert target.
            if (!taskCapture && !tryIt && (relay is null || wakeDictation)) _insertTarget = target;
            _takeFocus = target;
            if (targetLog is not null) VoiceLog.Write($"{targetLog}-target {ForegroundTarget.Format(_insertTarget)}");
            _taskCapture = taskCapture;
            take = AcquireTakeLocked();
            if (tryIt) Volatile.Write(ref _tryItTake, take);
            _cancelInsert = false;
            // Cancels the previous take's token, which is finished or was set to null when that
            // take moved to the background.
            _work?.Cancel();
            _work = new CancellationTokenSource();
            ClearPartial();
            try
            {
                _capture?.Dispose();
                _capture = relay ?? _captureFactory();
                Volatile.Write(ref _micLevel, 0f);
                _capture.ChunkAvailable += OnMicChunk;
                // Try-it takes never stream, so their samples go to TryItTakeReady untouched.
                _liveUtterance = (_live?.IsStreaming ?? false) && !tryIt;
                _liveTyped = "";
                _liveWant = "";
                _liveCommitted = false;
                _liveTypeSkipLogged = false;
                // Live typing needs a streaming utterance and a caret, and is off in copy mode, in
                // a process an app pack owns, for a replayed queued press, while a background take
                // runs, and for relay takes.
                _liveTypeEnabled = _liveUtterance && _liveCaret is not null && !VoiceConfig.Load().UseCopy
                    && !AppPackCatalog.OwnsProcess(ForegroundProcess.Name(_insertTarget.Window))
                    && !queued && _backgroundTake == 0 && relay is null;
                _liveCaret?.BeginTake();
                if (_liveUtterance) _live!.BeginUtterance();
                // Start comes last so no chunk arrives before the handler and the utterance are
                // ready.
                _capture.Start();
            }
            catch (Exception ex)
            {
                // Unwinds everything set above so no take is left active, then shows the
                // no-microphone error.
                VoiceLog.Write("capture start failed", ex);
                DetachChunks();
                if (_liveUtterance)
                {
                    _liveUtterance = false;
                    _live?.CancelUtterance();
                }
                _activeTake = 0;
                _taskCapture = false;
                ShowErrorLocked(NoMicrophoneText, "Plug in a microphone, or allow microphone access in Windows privacy settings.");
                return;
            }
            var muteOthers = VoiceConfig.Load().MuteOthers;
            if (muteOthers) PlaybackMuter.MuteOthers();
            // When other playback is muted, the start chime is delayed by
            // PlaybackMuter.StartChimeAfterMuteMs.
            ListenChime.PlayStart(muteOthers ? PlaybackMuter.StartChimeAfterMuteMs : 0);
            VoiceLog.Write(_liveUtterance ? "recording stream" : "recording");
            SetState(VoiceSessionState.Recording);
            // Both engines are warmed while the user speaks.
            KeepRewriteWarm();
            WarmEngineForTake();
            _capTimer?.Dispose();
            _capTimer = new Timer(
                state => _ = EndRecordAsync(take),
                state: null, TimeSpan.FromSeconds(MaxRecordingSeconds), Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// The length is read under the lock, and a committed draft gives 0 so it is not removed.
    /// _liveTyped is cleared afterwards even when the target could not be restored or the
    /// backspaces failed.
    /// </summary>
    private void RetractLive(FocusSnapshot target)
    {
        int len;
        lock (_gate)
        {
            len = _liveCommitted ? 0 : _liveTyped.Length;
        }
        if (len == 0 || _liveCaret is null) return;
        try
        {
            if (_liveCaret.EnsureTarget(target))
                _liveCaret.Backspace(len, () => false, delayMs: 2);
        }
        catch (Exception ex) { VoiceLog.Write("live-type retract", ex); }
        _liveTyped = "";
    }

    /// <summary>
    /// Retypes the latest History text at the current foreground. State is checked once before
    /// reading History and again under the lock, since a take may start in between.
    /// </summary>
    void ReplayLast()
    {
        if (!IsIdleForReplay(State)) return;
        var item = HistoryStore.LatestWithText(10);
        if (item is null)
        {
            VoiceLog.Write("correct-last empty");
            return;
        }
        CancellationToken ct;
        long take;
        lock (_gate)
        {
            if (!IsIdleForReplay(State) || _activeTake != 0) return;
            _cancelInsert = false;
            _work?.Cancel();
            _work = new CancellationTokenSource();
            ct = _work.Token;
            take = AcquireTakeLocked();
            SetState(VoiceSessionState.Inserting);
        }
        TakeError? error = null;
        try
        {
            // Typing stops on a user cancel, on this token's cancel, or once another take owns the
            // session.
            var result = InsertPayload(item.Text, "correct-last", () => _cancelInsert || ct.IsCancellationRequested || !OwnsTake(take));
            error = PayloadFallback(result, item.Text, "correct-last");
        }
        catch (Exception ex)
        {
            VoiceLog.Write("correct-last", ex);
        }
        finally
        {
            ReleaseTake(take, error);
        }
    }

    static bool IsIdleForReplay(VoiceSessionState state) =>
        state is VoiceSessionState.Ready or VoiceSessionState.Error;

    /// <summary>
    /// Delivered and cancelled inserts need no message; any other result is copied to the clipboard
    /// and turned into an error that does not claim the text is in History.
    /// </summary>
    TakeError? PayloadFallback(PayloadResult result, string text, string logName)
    {
        if (result is PayloadResult.Delivered or PayloadResult.Cancelled) return null;
        var copied = TryCopyFallback(text);
        VoiceLog.Write($"{logName} insert failed, fallback copied={copied} chars={text.Length}" + (result == PayloadResult.Elevated ? " elevated" : ""));
        return CopyFallbackError(copied, result == PayloadResult.Elevated, inHistory: false);
    }

    /// <summary>
    /// Rewrites the latest History text, stores the polished version back into that entry, then
    /// types it in place of the old text. Cheap checks for the model, policy and gate run before a
    /// take is claimed.
    /// </summary>
    async Task PolishLastAsync()
    {
        if (!IsIdleForReplay(State)) return;
        var source = HistoryStore.LatestWithText(10);
        if (source is null)
        {
            VoiceLog.Write("polish-last empty");
            return;
        }
        var baseCfg = VoiceConfig.Load();
        // The context mode follows the app in the foreground now, not the one that took the
        // original dictation.
        var mode = ContextMode.Resolve(ForegroundProcess.Name(), baseCfg);
        var cfg = mode.Overlay(baseCfg);
        if (_rewriter is null || !RewriteModelStore.IsReady(null))
        {
            VoiceLog.Write("polish-last skipped, no-model");
            return;
        }
        if (!LocalRewritePolicy.CanRewrite(source.Text, false))
        {
            VoiceLog.Write("polish-last skipped");
            return;
        }
        if (!LocalRewriteGate.NeedsRewrite(source.Text))
        {
            VoiceLog.Write("polish-last skipped, looks clean");
            return;
        }
        CancellationToken ct;
        long take;
        lock (_gate)
        {
            if (!IsIdleForReplay(State) || _activeTake != 0) return;
            _cancelInsert = false;
            _work?.Cancel();
            _work = new CancellationTokenSource();
            ct = _work.Token;
            take = AcquireTakeLocked();
            SetState(VoiceSessionState.Enhancing);
        }
        TakeError? error = null;
        try
        {
            VoiceLog.Write($"polish-last start chars={source.Text.Length}");
            var result = await LocalRewritePipeline
                .ApplyWithOutcomeAsync(source.Text, cfg, mode, false, _rewriter, ct, true, "polish-last")
                .ConfigureAwait(false);
            var text = result.Text;
            // Rechecked after the await, since a cancel or a new take may have arrived while the
            // rewrite ran.
            if (ct.IsCancellationRequested || _cancelInsert || !OwnsTake(take))
            {
                VoiceLog.Write("polish-last cancelled");
                return;
            }
            if (string.IsNullOrWhiteSpace(text))
            {
                VoiceLog.Write("polish-last empty, keeping original");
                return;
            }
            var polished = text.Trim();
            // History is updated before inserting, so the polished text is kept even if the insert
            // fails.
            HistoryStore.Update(source.Timestamp, source.Text, polished, true, result.EngineLabel);
            VoiceLog.Write($"polish-last ok chars={polished.Length}");
            if (_cancelInsert || !SetTakeState(take, VoiceSessionState.Inserting)) return;
            // Passing source.Text marks this as a replace, so InsertPayload can backspace the
            // earlier insert first.
            var inserted = InsertPayload(polished, "polish-last", () => _cancelInsert || ct.IsCancellationRequested || !OwnsTake(take), source.Text);
            error = PayloadFallback(inserted, polished, "polish-last");
        }
        catch (OperationCanceledException)
        {
            VoiceLog.Write("polish-last cancelled");
        }
        catch (Exception ex)
        {
            VoiceLog.Write("polish-last failed", ex);
        }
        finally
        {
            ReleaseTake(take, error);
        }
    }

    /// <summary>
    /// Refuses an elevated target, restores the insert target for a replace, and checks the
    /// foreground guard. It then lifts modifiers and picks the mode; a password-looking focus gets
    /// no trailing space, no clipboard and no backspacing. A replace backspaces the old text first
    /// when allowed, and delivery goes by copy, paste, or typed keys.
    /// </summary>
    PayloadResult InsertPayload(string payload, string logName, Func<bool> abort, string? replaceText = null)
    {
        var window = replaceText is not null ? _insertTarget.Window : ForegroundTarget.Capture().Window;
        if (window != IntPtr.Zero && TargetBlocksInput(window))
        {
            VoiceLog.Write(logName + " insert blocked, elevated target");
            return PayloadResult.Elevated;
        }
        if (replaceText is not null && !TryRestoreInsertTarget(logName))
            return abort() ? PayloadResult.Cancelled : PayloadResult.Failed;
        if (ForegroundBlocksInsert())
        {
            VoiceLog.Write(logName + " insert blocked for " + ForegroundProcess.Name());
            return PayloadResult.Failed;
        }
        SendInputTyper.LiftModifiers();
        var cfg = VoiceConfig.Load();
        var app = ForegroundProcess.Name(_insertTarget.Window) ?? ForegroundProcess.Name();
        var mode = ContextMode.Resolve(app, cfg);
        var password = PasswordFocus.IsPassword();
        var lineBreakEnter = ContextMode.TypesLineBreaksAsShiftEnter(mode, app, password);
        if (_liveCaret is SendInputLiveCaret sendInputLiveCaret)
            sendInputLiveCaret.ShiftEnterNewlines = lineBreakEnter;
        if (password)
            VoiceLog.Write(logName + " keys, password-looking focus");
        else
            payload = mode.ApplyTrailingSpace(payload);
        // A negative configured delay means 2 ms per key.
        var delay = cfg.InsertDelayMs < 0 ? 2 : cfg.InsertDelayMs;
        // Old text is backspaced only for a replace of the same text last inserted while the focus
        // still equals the snapshot taken after that insert; otherwise the new text lands after
        // the old.
        if (!password && !cfg.UseCopy && replaceText is not null && SameLastInsert(replaceText))
        {
            var now = CaptureTypingFocus();
            if (CaretWhereInsertLeftIt(_lastInsertAt, now))
            {
                var bs = BackspaceKeys(_lastInserted.Length, abort, delay);
                VoiceLog.Write($"{logName} replace backspace={bs.Chars}/{_lastInserted.Length}");
            }
            else
            {
                VoiceLog.Write($"{logName} replace kept the old text, caret moved from {ForegroundTarget.Format(_lastInsertAt)} to {ForegroundTarget.Format(now)}");
            }
        }
        // In copy mode the text is only placed on the clipboard and counts as delivered.
        if (cfg.UseCopy && !password && ClipboardPaste.TryCopy(payload))
        {
            VoiceLog.Write($"{logName} copy chars={payload.Length}");
            RememberInsert(payload);
            return PayloadResult.Delivered;
        }
        if (cfg.UsePaste && !password && ClipboardPaste.TryPaste(payload))
        {
            VoiceLog.Write($"{logName} paste chars={payload.Length}");
            RememberInsert(payload);
            return PayloadResult.Delivered;
        }
        var typed = TypeText(payload, abort, delay, lineBreakEnter);
        VoiceLog.Write($"{logName} keys chars={typed.Chars} ok={typed.Ok}");
        if (typed.Ok && typed.Chars > 0)
        {
            RememberInsert(payload);
            return PayloadResult.Delivered;
        }
        // An aborted typing run reports Cancelled so the caller makes no fallback copy; otherwise
        // it is Failed.
        return !typed.Aborted && !abort() ? PayloadResult.Failed : PayloadResult.Cancelled;
    }

    /// <summary>
    /// onlyTake 0 is a key release and ends whatever take is recording. A non-zero number from the
    /// cap timer, a lock, a wake path or try-it only ends that take.
    /// </summary>
    internal async Task EndRecordAsync(long onlyTake = 0)
    {
        float[] samples;
        var live = false;
        CancellationToken ct;
        long take;
        FocusSnapshot target;
        FocusSnapshot takeFocus;

        lock (_gate)
        {
            if (State != VoiceSessionState.Recording || _activeTake == 0)
            {
                // The take the user released may never have started, and its key-up is the last
                // chance to notice that. Without this the queued take began on its own a beat later.
                if (onlyTake == 0 && _queuedStart is not null)
                {
                    _queuedStart = null;
                    VoiceLog.Write("ptt-up before the queued take started, dropped");
                }
                return;
            }
            // A stale cap timer or wake end for an older take leaves the current recording alone.
            if (onlyTake != 0 && onlyTake != _activeTake) return;
            take = _activeTake;
            target = _insertTarget;
            takeFocus = _takeFocus;
            // Marks the take as released by dictation, the only kind OnBusyPressLocked may move to
            // the background.
            if (!IsUnkeptTake(take)) _dictationTake = take;
            _capTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            live = _liveUtterance;
            _liveUtterance = false;
            _liveTypeEnabled = false;
            DetachChunks();
            samples = StopCaptureLocked();
            ct = _work?.Token ?? CancellationToken.None;
            PlaybackMuter.Restore();
            ListenChime.PlayStop();
            VoiceLog.Write($"ptt-up samples={samples.Length} {SendInputTyper.ModifierState()}");
            // Wake takes skip lifting modifiers; the other takes lift the held keys before the
            // transcript is typed.
            if (!IsWakeTake(take)) SendInputTyper.LiftModifiers();
            // An engine not yet loaded shows LoadingEngine until FinishTakeAsync has loaded it;
            // try-it takes go straight to Transcribing.
            var loading = !IsTryItTake(take) && !_transcriber.IsEngineLoaded;
            SetState(loading ? VoiceSessionState.LoadingEngine : VoiceSessionState.Transcribing);
            if (loading) VoiceLog.Write("engine loading before transcribe");
        }

        // Duration assumes 16000 samples per second, so 48000 samples give 3.0 seconds.
        var outcome = new TakeRecord { DurationSeconds = samples.Length / 16000.0, Target = target, TakeFocus = takeFocus };
        TakeError? error = null;
        try
        {
            error = await FinishTakeAsync(take, samples, live, ct, outcome).ConfigureAwait(false);
        }
        // Cancelled (cancel_insert) after the take started. No throw, so no fallback copy.
        catch (OperationCanceledException)
        {
            VoiceLog.Write("take cancelled");
        }
        // Without this an exception here was swallowed by the unawaited Task.Run caller.
        catch (Exception ex)
        {
            VoiceLog.Write("take failed", ex);
        }
        finally
        {
            // Pending means text reached the insert stage without being delivered;
            // SettleUndelivered copies and records it. A background take then hops back to the
            // window it interrupted, and ReleaseTake runs last with any error.
            if (outcome.Pending)
            {
                try { error = SettleUndelivered(take, outcome, ct); }
                catch (Exception ex) { VoiceLog.Write("take fallback", ex); }
            }
            try { HopBack(outcome); }
            catch (Exception ex) { VoiceLog.Write("background hop back", ex); }
            ReleaseTake(take, error);
        }
    }

    /// <summary>
    /// Returns the error to show, or null. Sets outcome.Pending once the transcript must not be
    /// lost, and clears it on every path that delivers or deliberately drops the text.
    /// </summary>
    async Task<TakeError?> FinishTakeAsync(long take, float[] samples, bool live, CancellationToken ct, TakeRecord outcome)
    {
        // A background take ignores _cancelInsert, because Cancel and new takes set and clear that
        // flag for the live take.
        bool Aborted() => (_cancelInsert && !IsBackground(take)) || ct.IsCancellationRequested || !OwnsTake(take);

        // Yields so the rest runs off the hook or timer thread that ended the take.
        await Task.Yield();
        // Waits for any live-typing worker to stop before the final insert reads _liveTyped.
        SettleLiveTyping("release");
        if (IsTryItTake(take)) return HandOffTryIt(samples, ct);

        var durationSeconds = outcome.DurationSeconds;
        var transcriptionMs = 0;
        var password = false;
        string raw;
        try
        {
            if (samples.Length == 0 || ct.IsCancellationRequested)
            {
                VoiceLog.Write("skip transcribe, empty or cancelled");
                return null;
            }
            if (!_transcriber.IsEngineLoaded)
            {
                await EnsureModelAsync(null, ct).ConfigureAwait(false);
                lock (_gate)
                {
                    if (_activeTake == take && State == VoiceSessionState.LoadingEngine)
                        SetState(VoiceSessionState.Transcribing);
                }
            }
            var unkept = IsUnkeptTake(take);
            // Password-looking focus at hold start, and unkept takes, skip the recording dump.
            password = !unkept && PasswordFocus.IsPassword(outcome.TakeFocus);
            var dumpPath = password || unkept ? null : RecordingDump.TrySave(samples);
            var clock = Stopwatch.StartNew();
            // A streaming take finishes its open utterance instead of transcribing the collected
            // samples again.
            if (live && _live is not null)
                raw = await _live.FinishUtteranceAsync(ct).ConfigureAwait(false);
            else
                raw = await _transcriber.TranscribeAsync(samples, ct).ConfigureAwait(false);
            transcriptionMs = (int)Math.Round(clock.Elapsed.TotalMilliseconds);
            MarkEngineUse();
            VoiceLog.Write(FormatTranscriptLog(raw, transcriptionMs, password, VoiceDebug.LogText));
            RecordingDump.TryNote(dumpPath, raw, VoiceConfig.Load().ModelId, transcriptionMs, false);
        }
        catch (OperationCanceledException)
        {
            VoiceLog.Write("transcribe cancelled");
            return null;
        }
        catch (Exception ex)
        {
            VoiceLog.Write("transcribe failed", ex);
            // A failed transcription is listed in History with whatever partial text there was,
            // unless it was a password or unkept take.
            if (!OwnsTake(take) || ct.IsCancellationRequested) return null;
            var notKept = password || IsUnkeptTake(take);
            if (!notKept)
            {
                var partial = (PartialText ?? "").Trim();
                RecordFailedTake(partial, partial, durationSeconds, transcriptionMs, null, false, "transcription_failed", null);
            }
            return new TakeError(TranscriptionFailedText, notKept
                ? "The speech engine could not read that take. Try again."
                : "The speech engine could not read that take. It is listed in History.");
        }

        if (ct.IsCancellationRequested || !OwnsTake(take) || string.IsNullOrWhiteSpace(raw))
        {
            VoiceLog.Write("skip insert, empty or cancelled");
            return null;
        }

        // An utterance judged empty releases the take first, so State returns to Ready, then
        // removes any live draft. The later ReleaseTake in EndRecordAsync finds another active
        // take number or 0 and changes nothing.
        if (EmptyUtterance.ShouldSkip(raw, samples))
        {
            VoiceLog.Write($"skip insert, empty-utterance chars={raw.Length} samples={samples.Length}{(password || !VoiceDebug.LogText ? "" : $" text={raw}")}");
            FocusSnapshot t;
            lock (_gate) t = outcome.Target;
            ReleaseTake(take);
            if (SettleLiveTyping("empty-utterance"))
                RetractLive(t);
            return null;
        }

        // Tower and journal takes hand their text off and never type; a voice-wake take types what
        // is left after HeyVoiceText.Clean.
        if (IsTowerTake(take)) return await AskTowerAsync(take, raw, ct).ConfigureAwait(false);
        if (IsJournalTake(take)) return AddToJournal(take, raw, ct);
        if (IsVoiceWakeTake(take))
        {
            raw = HeyVoiceText.Clean(raw);
            if (raw.Length == 0)
            {
                VoiceLog.Write("wake-voice take dropped, nothing to type");
                return null;
            }
        }

        // A foreground take must still own the session and be in a transcribing state; a
        // background take has no state of its own and skips that check.
        bool captureTask;
        lock (_gate)
        {
            var background = _backgroundTake == take;
            // The capture hotkey stays down, so a paused beat must not end the task capture.
            captureTask = !background && _taskCapture;
            if (!background) _taskCapture = false;
            if ((!background && (_activeTake != take || (State != VoiceSessionState.LoadingEngine && State != VoiceSessionState.Transcribing))) || ct.IsCancellationRequested)
                return null;
        }

        outcome.Raw = raw;
        outcome.Stored = raw;
        outcome.Password = password;
        outcome.TranscriptionMs = transcriptionMs;
        // Covers every path below, including the early insert one.
        outcome.Pending = true;

        // A voice-wake take with wake actions off only types text: no send-it, and one line.
        var wakeVoiceOff = IsVoiceWakeTake(take) && !VoiceConfig.Load().WakeVoiceActions;
        var route = TakePipeline.Route(raw, password, captureTask, VoiceConfig.Load().SayMelveLiaTask, ForegroundProcess.Name(outcome.Target.Window), _matchers, wakeVoiceOff);
        switch (route.Kind)
        {
            // Capturing lasts until the finally's ReleaseTake sets Ready again; the capture
            // request goes out through TaskCaptureReady.
            case TakeRouteKind.Capture:
                outcome.Pending = false;
                if (!SetTakeState(take, VoiceSessionState.Capturing)) return null;
                try { TaskCaptureReady?.Invoke(this, new TaskCaptureRequest(route.Text, wakeVoiceOff)); }
                catch (Exception ex) { VoiceLog.Write("capture ready", ex); }
                return null;
            // DetachTake frees the active slot without changing State, so the finally's
            // ReleaseTake leaves the ConfirmRun prompt in place. A hands-free entry is confirmed
            // at once.
            case TakeRouteKind.Run:
                outcome.Pending = false;
                if (DetachTake(take))
                {
                    ArmPendingRun(route.Run!);
                    if (route.Run!.HandsFree)
                        ConfirmPendingRun("hands-free");
                }
                return null;
            case TakeRouteKind.AppPack:
                outcome.Pending = false;
                if (DetachTake(take))
                {
                    ArmPendingPack(route.Pack!.Value);
                }
                return null;
            // A take spoken into a pack surface is kept in History only, not typed.
            case TakeRouteKind.PackForward:
                outcome.Pending = false;
                KeepTakeOnPackSurface(raw, durationSeconds, transcriptionMs, password, route.PackApp!);
                return null;
        }

        MaybeRaiseWakeKeyTip(take, raw, password);

        // While the desktop stays locked the take stays Pending and is settled as undelivered.
        if (!await WaitForUnlockAsync(take, ct).ConfigureAwait(false)) return null;
        if (!SetTakeState(take, VoiceSessionState.Inserting)) return null;

        // A foreground take restores focus now; a background take restores it later, just before
        // typing, and first waits for the keys to come up.
        if (!IsBackground(take))
        {
            if (!await PrepareInsertAsync(take, outcome, logName: "", waitForRelease: true).ConfigureAwait(false)) return null;
        }

        if (Aborted()) return null;

        var baseCfg = VoiceConfig.Load();
        var dict = DictionaryStore.Load();
        var snippets = SnippetStore.Load();
        var targetProc = ForegroundProcess.Name(outcome.Target.Window) ?? ForegroundProcess.Name();
        var contextMode = ContextMode.Resolve(targetProc, baseCfg);
        // The password check is repeated against the current focus, on top of the hold-start
        // check.
        var effectivePassword = password || PasswordFocus.IsPassword();
        var cfg = contextMode.Overlay(baseCfg);
        // Spoken commands and send-it are turned off so words in a password are typed as they are.
        if (effectivePassword)
        {
            cfg.SpokenCommands = false;
            cfg.SpokenSendIt = false;
        }
        var post = TranscriptPost.Apply(raw, cfg, dict, snippets);
        var sendAfterEnabled = post.SendEnter && !wakeVoiceOff;
        if (post.SendEnter && !sendAfterEnabled) VoiceLog.Write("send-it held, a Hey Voice take only types");
        VoiceLog.Write(FormatPostprocessLog(contextMode.Id, targetProc, post, effectivePassword, VoiceDebug.LogText));
        var stored = post.Text;
        var payload = post.Text;
        outcome.Post = post;
        outcome.Stored = stored;
        outcome.Password = effectivePassword;
        outcome.Mode = contextMode.Id;
        outcome.Rewrite = TakeRewrite.NotAttempted(cfg, contextMode, stored, effectivePassword, post.SnippetHits, _rewriter is not null);
        var lineBreakEnter = ContextMode.TypesLineBreaksAsShiftEnter(contextMode, targetProc, effectivePassword);
        if (_liveCaret is SendInputLiveCaret sendInputLiveCaret)
            sendInputLiveCaret.ShiftEnterNewlines = lineBreakEnter;
        // Nothing to type: any live draft is cleared, and send-it may still press Enter on its
        // own.
        if (string.IsNullOrEmpty(payload))
        {
            outcome.Pending = false; // The take did happen, it left nothing to insert or keep.
            // scratch-that can empty the payload while a live-typed draft is already on screen.
            if (_liveTyped.Length > 0 && _liveIdle.IsSet)
                SyncLiveTo("", Aborted, 2);
            var emptyResult = TakePipeline.OnEmptyPayload(sendAfterEnabled, effectivePassword, baseCfg.UseCopy);
            if (emptyResult == EmptyPayloadAction.EnterOnly && !Aborted())
            {
                SendInputTyper.SendEnter();
                VoiceLog.Write("send-it enter only");
                return null;
            }
            VoiceLog.Write(post.CommandHits > 0 ? "skip insert, scratch-that" : "insert skipped, empty after postprocess");
            return null;
        }

        // Published under _gate so a press queued behind this take can cancel its rewrite; the
        // linked token stops the rewrite on either that or the take's own cancel.
        var rewriteSkip = new CancellationTokenSource();
        bool skip;
        lock (_gate)
        {
            _rewriteSkip = rewriteSkip;
            skip = _skipRewriteTake == take;
        }
        using var combined = CancellationTokenSource.CreateLinkedTokenSource(ct, rewriteSkip.Token);
        var insertToken = combined.Token;
        if (effectivePassword)
        {
            VoiceLog.Write($"paste skipped, password-looking focus via={PasswordFocus.LastReason}");
        }
        else if (skip && LocalRewritePolicy.ShouldRun(cfg, contextMode, stored, effectivePassword))
        {
            VoiceLog.Write("rewrite skipped, next take pressed");
            outcome.Rewrite = "stopped";
        }
        else
        {
            // The rewrite would run but the rewriter is not loaded, so a bounded wait comes first;
            // still not ready afterwards means the text is inserted as is.
            var notReady = LocalRewritePolicy.ShouldRun(cfg, contextMode, stored, effectivePassword)
                && post.SnippetHits == 0 && _rewriter is not null && !_rewriter.IsReady;
            if (notReady)
                notReady = !await WaitForRewriteLoadAsync(stored, cfg, insertToken).ConfigureAwait(false);
            if (notReady)
            {
                VoiceLog.Write($"rewrite not-ready device={_rewriter!.Device}");
                outcome.Rewrite = rewriteSkip.IsCancellationRequested ? "stopped" : "not-ready";
            }
            else if (LocalRewritePolicy.ShouldRun(cfg, contextMode, stored, effectivePassword)
                && post.SnippetHits == 0 && _rewriter is { IsReady: true })
            {
                try
                {
                    if (!SetTakeState(take, VoiceSessionState.Enhancing)) return null;
                    VoiceLog.Write($"enhance start chars={stored.Length}");
                    var rewriter = post.SnippetHits > 0 ? null : _rewriter;
                    var result = await LocalRewritePipeline
                        .ApplyWithOutcomeAsync(stored, cfg, contextMode, effectivePassword, rewriter, insertToken, false, "auto")
                        .ConfigureAwait(false);
                    var enhanced = result.Text;
                    outcome.EnhanceEngine = result.EngineLabel;
                    var beforeEnhance = stored;
                    if (!string.IsNullOrWhiteSpace(enhanced) && enhanced != stored)
                    {
                        stored = enhanced.Trim();
                        payload = stored;
                    }
                    outcome.Rewrite = TakeRewrite.FromOutcome(result, stored != beforeEnhance);
                    outcome.RewriteMs = result.Ms > 0 ? result.Ms : null;
                    outcome.RewriteDevice = string.IsNullOrEmpty(result.Device) ? null : result.Device;
                }
                catch (OperationCanceledException)
                {
                    // With neither the take's token nor a user cancel set, the cancel came from
                    // the skip source or from inside the pipeline; the first is reported as
                    // stopped, the second as a timeout, and both keep the unrewritten text.
                    if (KeepOriginalOnEnhanceCancel(ct, _cancelInsert) && rewriteSkip.IsCancellationRequested)
                    {
                        VoiceLog.Write("enhance stopped, next take pressed, keeping original");
                        outcome.Rewrite = "stopped";
                    }
                    else if (KeepOriginalOnEnhanceCancel(ct, _cancelInsert))
                    {
                        VoiceLog.Write("enhance timed out, keeping original");
                        outcome.Rewrite = "timeout";
                    }
                    else
                    {
                        VoiceLog.Write("enhance cancelled");
                        // With live-type the released text is already on screen, a cancel here would strand it.
                        if (_liveTyped.Length == 0) return null;
                    }
                }
                catch (Exception ex)
                {
                    VoiceLog.Write("enhance failed", ex);
                    outcome.Rewrite = "error";
                }

                outcome.Stored = stored;
                outcome.Enhanced = stored != post.Text;

                if (Aborted()) return null;

                // Focus is checked and restored again after the rewrite, since the user may have
                // moved while it ran; the modifiers were released long ago, so no release wait.
                if (!await WaitForUnlockAsync(take, ct).ConfigureAwait(false)) return null;
                if (!SetTakeState(take, VoiceSessionState.Inserting)) return null;
                if (!await PrepareInsertAsync(take, outcome, logName: "enhance", waitForRelease: false).ConfigureAwait(false)) return null;
            }
        }

        // Only a background take reaches this point without focus restored.
        if (!outcome.Focused)
        {
            if (!await PrepareInsertAsync(take, outcome, logName: "background", waitForRelease: true).ConfigureAwait(false)) return null;
        }

        if (wakeVoiceOff) payload = TakePipeline.OneLine(payload);

        if (!effectivePassword) payload = contextMode.ApplyTrailingSpace(payload);

        var deliveredByTyping = false;
        var insertDelay = baseCfg.InsertDelayMs < 0 ? 2 : baseCfg.InsertDelayMs;
        // judges by focus element, window, and process, since one app can swap both behind one hwnd.
        var typingAt = CaptureTypingFocus();
        var focusMoved = false;
        var typedChars = 0;
        // Abort callback for every insert method; once the focus leaves the snapshot it latches to
        // true and logs the move once.
        bool FocusMoved()
        {
            if (focusMoved || Aborted()) return true;
            var now = CaptureTypingFocus();
            if (now.Window == typingAt.Window && now.Focus == typingAt.Focus) return false;
            focusMoved = true;
            VoiceLog.Write($"insert stopped, focus moved from {ForegroundTarget.Format(typingAt)} to {ForegroundTarget.Format(now)}");
            return true;
        }

        // Ordered list of insert methods; the first that delivers wins, and a focus move stops the
        // list.
        var methods = TakePipeline.InsertAttempts(liveTyped: _liveTyped.Length > 0, effectivePassword, baseCfg.UseCopy, baseCfg.UsePaste);
        foreach (var method in methods)
        {
            deliveredByTyping = method switch
            {
                InsertMethod.LiveSync => InsertLive(payload, FocusMoved, insertDelay),
                InsertMethod.Copy => InsertByCopy(payload),
                InsertMethod.Paste => InsertByPaste(payload),
                _ => InsertByTyping(payload, FocusMoved, insertDelay, lineBreakEnter, effectivePassword, out typedChars),
            };
            if (deliveredByTyping || focusMoved) break;
        }
        // A run stopped part way keeps its untyped tail as the fallback: with a 20-character
        // payload and 12 typed, the last 8 characters are copied.
        if (focusMoved && !deliveredByTyping && typedChars > 0 && typedChars < payload.Length)
            outcome.Unsent = payload[typedChars..];

        // Enter is pressed only when typing delivered the text and the focus has not moved.
        if (TakePipeline.PressEnterAfter(deliveredByTyping, sendAfterEnabled, effectivePassword, baseCfg.UseCopy) && !FocusMoved())
        {
            PressEnterKey();
            VoiceLog.Write("send-it enter");
        }

        // Undelivered text keeps Pending set, so EndRecordAsync copies it and lists it in History.
        if (!deliveredByTyping) return null;

        outcome.Pending = false;
        RememberInsert(payload);
        if (effectivePassword)
        {
            VoiceLog.Write("history skipped, password-looking focus");
        }
        else
        {
            RecordHistory(
                text: stored,
                raw: raw,
                durationSeconds: durationSeconds,
                transcriptionMs: transcriptionMs,
                model: baseCfg.ModelId,
                hits: post.Hits,
                enhanced: stored != post.Text,
                enhanceEngine: stored != post.Text ? outcome.EnhanceEngine : null,
                details: outcome);
        }
        return null;
    }

    /// <summary>
    /// A background take polls every 30 ms until no modifier is down, giving up after
    /// BackgroundWaitLimit (2 minutes by default), and records the window to hop back to. A
    /// foreground take first waits for any background take. Both then refuse an elevated target,
    /// restore focus, check the foreground guard and lift modifiers, optionally waiting up to 2000
    /// ms for their release.
    /// </summary>
    async Task<bool> PrepareInsertAsync(long take, TakeRecord outcome, string logName, bool waitForRelease)
    {
        if (IsBackground(take))
        {
            var start = Environment.TickCount64;
            while (ModifiersDown())
            {
                if (!OwnsTake(take)) return false;
                if (Environment.TickCount64 - start > BackgroundWaitLimit.TotalMilliseconds)
                {
                    VoiceLog.Write("background take still waiting for keys up, inserting anyway");
                    break;
                }
                await Task.Delay(30).ConfigureAwait(false);
            }
            outcome.HopBack = CaptureForeground();
            logName = "background";
        }
        else
        {
            await WaitForBackgroundTakeAsync(take).ConfigureAwait(false);
        }
        if (!outcome.Target.IsEmpty && TargetBlocksInput(outcome.Target.Window))
        {
            outcome.Elevated = true;
            VoiceLog.Write("insert blocked, elevated target");
            return false;
        }
        if (!TryRestoreInsertTarget(outcome.Target, logName)) return false;
        if (ForegroundBlocksInsert())
        {
            VoiceLog.Write("insert blocked for " + ForegroundProcess.Name());
            return false;
        }
        SendInputTyper.LiftModifiers();
        if (waitForRelease)
        {
            var waited = SendInputTyper.WaitForModifiersReleased(2000);
            VoiceLog.Write($"modifiers lifted waited={waited} {SendInputTyper.ModifierState()}");
        }
        outcome.Focused = true;
        return true;
    }

    /// <summary>
    /// Nothing to do when no hop-back window was recorded or it is the target itself.
    /// </summary>
    void HopBack(TakeRecord outcome)
    {
        if (outcome.HopBack is not { } back || back.IsEmpty || back.Window == outcome.Target.Window) return;
        var restored = RestoreForeground(back);
        VoiceLog.Write($"background take hopped back {restored} {ForegroundTarget.Format(back)}");
    }

    /// <summary>
    /// Skipped while a live-typing worker still runs. A failed sync backspaces the draft unless
    /// aborted, so the next method in the list types the whole text fresh.
    /// </summary>
    bool InsertLive(string payload, Func<bool> abort, int delay)
    {
        if (!_liveIdle.IsSet)
        {
            VoiceLog.Write($"insert skipped, live typing still busy had={_liveTyped.Length}");
            return false;
        }
        var had = _liveTyped.Length;
        var ok = SyncLiveTo(payload, abort, delay);
        VoiceLog.Write($"inserted live ok={ok} had={had} want={payload.Length}" + UnitsLog(payload, VoiceDebug.LogText));
        if (ok)
        {
            _liveCommitted = true;
        }
        else if (!abort())
        {
            var retracted = SyncLiveTo("", abort, delay);
            VoiceLog.Write($"live-type retract after failed insert ok={retracted} left={_liveTyped.Length}");
        }
        return ok;
    }

    bool InsertByCopy(string payload)
    {
        if (!CopyToClipboard(payload)) return false;
        VoiceLog.Write($"inserted copy chars={payload.Length}" + UnitsLog(payload, VoiceDebug.LogText));
        return true;
    }

    static bool InsertByPaste(string payload)
    {
        if (!ClipboardPaste.TryPaste(payload)) return false;
        VoiceLog.Write($"inserted paste chars={payload.Length}" + UnitsLog(payload, VoiceDebug.LogText));
        return true;
    }

    /// <summary>
    /// Delivery counts only when the typer reports success and at least one character went out.
    /// </summary>
    bool InsertByTyping(string payload, Func<bool> abort, int delay, bool shiftEnterNewlines, bool password, out int typedChars)
    {
        var result = TypeText(payload, abort, delay, shiftEnterNewlines);
        typedChars = result.Chars;
        VoiceLog.Write($"inserted chars={result.Chars} sent={result.EventsSent}/{result.EventsExpected} delay={delay} ok={result.Ok}" +
            (result.LastError != 0 ? $" win32={result.LastError}" : "") +
            (result.Aborted ? " aborted" : "") +
            (password ? "" : UnitsLog(payload, VoiceDebug.LogText)));
        return result.Ok && result.Chars > 0;
    }

    /// <summary>
    /// Raised once per session, for an ordinary take whose text begins with the wake phrase, while
    /// wake-tower is on, its key tip is not hidden and TowerGranted allows it.
    /// </summary>
    private void MaybeRaiseWakeKeyTip(long take, string raw, bool password)
    {
        if (password || IsVoiceWakeTake(take) || !TowerQuestion.StartsWithWakePhrase(raw)) return;
        var cfg = VoiceConfig.Load();
        if (!cfg.WakeTower || cfg.WakeTowerKeyTipHidden || !TowerGranted()) return;
        if (Interlocked.Exchange(ref _wakeKeyTipShown, 1) != 0) return;
        VoiceLog.Write("wake key tip");
        try { WakeKeyTip?.Invoke(this, EventArgs.Empty); }
        catch (Exception ex) { VoiceLog.Write("wake key tip", ex); }
    }

    /// <summary>Waits for a take still finishing in the background before this one inserts.</summary>
    async Task WaitForBackgroundTakeAsync(long take)
    {
        Task? wait;
        lock (_gate)
            wait = _backgroundTake != 0 && _backgroundTake != take ? _backgroundDone?.Task : null;
        if (wait is null) return;
        VoiceLog.Write("insert waits for the background take");
        // The wait is bounded by BackgroundWaitLimit; on timeout the insert goes ahead.
        try { await wait.WaitAsync(BackgroundWaitLimit).ConfigureAwait(false); }
        catch (TimeoutException) { VoiceLog.Write("background take still running, inserting anyway"); }
    }

    /// <summary>Copies an undelivered take to the clipboard and keeps it in History, unless it was cancelled or a password.</summary>
    TakeError? SettleUndelivered(long take, TakeRecord outcome, CancellationToken ct)
    {
        outcome.Pending = false;
        // A cancelled take, or one that lost ownership, is dropped without copying.
        if ((_cancelInsert && !IsBackground(take)) || ct.IsCancellationRequested || !OwnsTake(take))
        {
            VoiceLog.Write("insert cancelled, take dropped");
            return null;
        }
        if (outcome.Password)
        {
            VoiceLog.Write("insert failed, password take not copied");
            return new TakeError(NotTypedText, "The take was not typed. Password takes are never copied or saved.");
        }
        // Whitespace-only fallback text is neither copied nor recorded.
        var fallback = FallbackText(outcome);
        if (string.IsNullOrWhiteSpace(fallback)) return null;

        var copied = TryCopyFallback(fallback);
        VoiceLog.Write($"insert failed, fallback copied={copied} chars={fallback.Length}" + (outcome.Elevated ? " elevated" : ""));
        // The History reason records whether the copy worked and whether the target was an admin
        // app.
        var feedback = outcome.Elevated
            ? copied ? "Admin app, copied to clipboard" : "Admin app"
            : copied ? "Copied to clipboard" : null;
        RecordFailedTake(
            fallback,
            raw: outcome.Raw,
            durationSeconds: outcome.DurationSeconds,
            transcriptionMs: outcome.TranscriptionMs,
            hits: outcome.Post?.Hits,
            enhanced: outcome.Enhanced,
            status: "not_inserted",
            reason: feedback,
            enhanceEngine: outcome.Enhanced ? outcome.EnhanceEngine : null,
            details: outcome);
        return CopyFallbackError(copied, outcome.Elevated, inHistory: true);
    }

    bool TryCopyFallback(string text)
    {
        // A throwing clipboard counts as a failed copy.
        try { return CopyToClipboard(text); }
        catch (Exception ex) { VoiceLog.Write("fallback copy", ex); return false; }
    }

    /// <summary>Completes allowed only while this holder owns either active or background slot.</summary>
    bool OwnsTake(long take) => take != 0 && (Volatile.Read(ref _activeTake) == take || Volatile.Read(ref _backgroundTake) == take);

    /// <summary>
    /// Pre-increment, so the first take is 1 and 0 stays free to mean none.
    /// </summary>
    long AcquireTakeLocked() => _activeTake = ++_takeSeq;

    /// <summary>Moves the live take only, so a background take has no state of its own to write.</summary>
    bool SetTakeState(long take, VoiceSessionState next)
    {
        lock (_gate)
        {
            if (take != 0 && _backgroundTake == take)
                return true; // Abandoned already, the caller stops on its own check.
            if (_activeTake != take) return false;
            SetState(next);
            return true;
        }
    }

    /// <summary>Gives up the active slot without a state change, for a take that hands off to the run prompt.</summary>
    bool DetachTake(long take)
    {
        lock (_gate)
        {
            if (_activeTake != take) return false;
            _activeTake = 0;
            return true;
        }
    }

    /// <summary>
    /// Leaves Ready only when the finishing take still owns it, so a stale finisher cannot read as a dead key.
    /// </summary>
    void ReleaseTake(long take, TakeError? error = null)
    {
        TaskCompletionSource? done;
        lock (_gate)
        {
            if (take != 0 && _backgroundTake == take)
            {
                _backgroundTake = 0;
                done = _backgroundDone;
                _backgroundDone = null;
                VoiceLog.Write($"background take {take} done" + (error is { } failed ? " error=" + failed.Text : ""));
            }
            else
            {
                done = null;
            }
        }
        if (done is not null)
        {
            done.TrySetResult();
            ScheduleLeanUnload();
            return;
        }

        QueuedStart? next;
        lock (_gate)
        {
            if (_activeTake != take)
            {
                // The new take owns the state now, a stale finisher must not move it.
                if (_activeTake != 0)
                    VoiceLog.Write($"take {take} stale, keeping take {_activeTake} state={State}");
                return;
            }
            _activeTake = 0;
            _rewriteSkip = null;
            _skipRewriteTake = 0;
            next = _queuedStart;
            _queuedStart = null;
            if (error is { } e)
                ShowErrorLocked(e.Text, e.Detail);
            else
                SetState(VoiceSessionState.Ready);
        }
        ScheduleLeanUnload();
        // Restarted only by the user finishing the take that was slowing them down.
        if (next is { } q)
        {
            VoiceLog.Write($"queued take start after take={take}");
            BeginRecord(q.Target, q.TaskCapture, q.TargetLog is null ? null : q.TargetLog + "-queued", queued: true);
        }
    }

    /// <summary>
    /// Must run with _gate held. For example, error 3 then error 4 inside ErrorHoldMs: if the timer
    /// for 3 fires anyway, ClearError(3) sees the sequence is 4 and returns.
    /// </summary>
    void ShowErrorLocked(string text, string detail)
    {
        ErrorText = text;
        ErrorDetail = detail;
        // A fresh token per error, so the previous take's expiring timer cannot clear this one.
        var seq = ++_errorSeq;
        VoiceLog.Write($"take error {text}");
        SetState(VoiceSessionState.Error);
        _errorTimer?.Dispose();
        _errorTimer = new Timer(
            _ =>
            {
                try { ClearError(seq); }
                catch (Exception ex) { VoiceLog.Write("error timer", ex); }
            },
            state: null, dueTime: Math.Max(0, ErrorHoldMs), period: Timeout.Infinite);
    }

    /// <summary>
    /// Leaves Error only when it is still the newest error and the session is not disposed; the
    /// target is Ready or NeedsModel depending on the model.
    /// </summary>
    void ClearError(long seq)
    {
        lock (_gate)
        {
            if (_disposed || State != VoiceSessionState.Error || seq != _errorSeq) return;
            SetState(_transcriber.IsReady ? VoiceSessionState.Ready : VoiceSessionState.NeedsModel);
        }
    }

    /// <summary>
    /// True when the rewrite was cancelled by neither the take's token nor a user cancel, so the
    /// unrewritten text is still inserted.
    /// </summary>
    internal static bool KeepOriginalOnEnhanceCancel(CancellationToken ct, bool cancelInsert) =>
        !ct.IsCancellationRequested && !cancelInsert;

    bool TryRestoreInsertTarget(string logName) => TryRestoreInsertTarget(_insertTarget, logName);

    /// <summary>
    /// Refuses an empty target or one InsertGuard disallows, then tries the restore twice. Success
    /// needs both a true restore result and the target actually in the foreground.
    /// </summary>
    bool TryRestoreInsertTarget(FocusSnapshot target, string logName)
    {
        var hook = RestoreTargetHook;
        if (hook is not null) return hook(logName);
        var prefix = string.IsNullOrEmpty(logName) ? "" : logName + " ";
        if (target.IsEmpty)
        {
            VoiceLog.Write(prefix + "insert aborted, no target");
            return false;
        }
        if (!InsertGuard.AllowInsertInto(target.Window))
        {
            VoiceLog.Write(prefix + "insert blocked, " + ForegroundTarget.Describe(target.Window));
            return false;
        }
        var restored = ForegroundTarget.Restore(target);
        VoiceLog.Write($"{prefix}restore-focus {restored} {ForegroundTarget.Format(target)} now={ForegroundTarget.Format(ForegroundTarget.Capture())} fg={ForegroundProcess.Name()} {SendInputTyper.ModifierState()}");
        if (restored && ForegroundTarget.IsForeground(target)) return true;
        restored = ForegroundTarget.Restore(target);
        VoiceLog.Write($"{prefix}restore-focus retry {restored} fg={ForegroundProcess.Name()}");
        if (restored && ForegroundTarget.IsForeground(target)) return true;
        VoiceLog.Write(prefix + (ForegroundTarget.IsForeground(target)
            ? "insert aborted, focus not restored fg="
            : "insert aborted, foreground left target fg=") + ForegroundProcess.Name());
        return false;
    }

    /// <summary>
    /// Ends any recording, clears the queued press, the active take and any pending run, and
    /// returns working states to Ready. A background take is not touched. The live draft is
    /// retracted afterwards without extra wait beyond WaitLiveTypeIdle's default.
    /// </summary>
    internal void Cancel()
    {
        FocusSnapshot target;
        lock (_gate)
        {
            _cancelInsert = true;
            _work?.Cancel();
            _capTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            if (State == VoiceSessionState.ConfirmRun)
            {
                _pendingRun = null;
                _pendingPack = null;
                _runConfirmTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                VoiceLog.Write("confirm-run cancelled reason=escape");
            }
            _liveTypeEnabled = false;
            if (State == VoiceSessionState.Recording)
            {
                if (_liveUtterance)
                {
                    _liveUtterance = false;
                    _live?.CancelUtterance();
                }
                DetachChunks();
                StopCaptureLocked();
                PlaybackMuter.Restore();
                ListenChime.PlayStop();
            }
            _queuedStart = null;
            _skipRewriteTake = 0;
            _activeTake = 0;
            _taskCapture = false;
            // Recording and the working states (a confirm prompt among them) return to Ready. An
            // Error or NeedsModel state is left as it is here.
            if (State == VoiceSessionState.Recording || OverlayStatus.KeepsVisible(State)) SetState(VoiceSessionState.Ready);
            target = _insertTarget;
            VoiceLog.Write("cancelled");
        }
        if (SettleLiveTyping("cancel", 0))
            RetractLive(target);
    }

    /// <summary>
    /// Turns further live typing off, then waits up to 2000 ms plus extraWaitMs for the worker.
    /// False means the worker is still typing, so callers leave the live text alone.
    /// </summary>
    bool SettleLiveTyping(string where, int extraWaitMs = 10000)
    {
        lock (_gate) _liveTypeEnabled = false;
        if (WaitLiveTypeIdle()) return true;
        VoiceLog.Write($"live-type busy at {where}, waiting");
        if (extraWaitMs > 0 && WaitLiveTypeIdle(extraWaitMs)) return true;
        VoiceLog.Write($"live-type still busy at {where}, live text left alone");
        return false;
    }

    /// <summary>The text to keep when the insert failed: the unsent tail, the processed text, or the raw transcript.</summary>
    private string FallbackText(TakeRecord outcome)
    {
        if (!string.IsNullOrEmpty(outcome.Unsent)) return outcome.Unsent;
        if (outcome.Post is not null) return outcome.Stored;
        try
        {
            var cfg = VoiceConfig.Load();
            var mode = ContextMode.Resolve(ForegroundProcess.Name(outcome.Target.Window) ?? ForegroundProcess.Name(), cfg);
            var post = TranscriptPost.Apply(outcome.Raw, mode.Overlay(cfg), DictionaryStore.Load(), SnippetStore.Load());
            outcome.Post = post;
            outcome.Mode = mode.Id;
            if (!string.IsNullOrWhiteSpace(post.Text)) return post.Text;
        }
        catch (Exception ex) { VoiceLog.Write("fallback postprocess", ex); }
        return outcome.Raw;
    }

    readonly record struct TakeError(string Text, string Detail);

    /// <summary>
    /// Three outcomes: not copied, copied from an admin app, or copied. inHistory adds the note
    /// that the text is also in History.
    /// </summary>
    private static TakeError CopyFallbackError(bool copied, bool elevated, bool inHistory)
    {
        var history = inHistory ? " It is also in History." : "";
        if (!copied)
            return new TakeError(NotTypedText, "The text was not typed or copied." + (inHistory ? " It is saved in History." : ""));
        return elevated
            ? new TakeError(ElevatedCopiedText, $"Windows blocks typing into apps run as administrator. Press {PasteKeys} to paste.{history}")
            : new TakeError(CopiedText, $"Press {PasteKeys} to paste it.{history}");
    }

    /// <summary>
    /// After CaretSettleMs the snapshot is refreshed only if the same payload is still the last
    /// insert and window and focus element are unchanged.
    /// </summary>
    void RememberInsert(string payload)
    {
        _lastInserted = payload;
        var at = CaptureTypingFocus();
        _lastInsertAt = at;
        if (CaretSettleMs <= 0) return;
        _ = Task.Delay(CaretSettleMs).ContinueWith(_ =>
        {
            var now = CaptureTypingFocus();
            if (_lastInserted == payload && now.Window == at.Window && now.Focus == at.Focus)
                _lastInsertAt = now;
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// An empty snapshot never matches, so with no recorded insert the old text is never
    /// backspaced.
    /// </summary>
    internal static bool CaretWhereInsertLeftIt(FocusSnapshot atInsert, FocusSnapshot now) =>
        !atInsert.IsEmpty && atInsert == now;

    /// <summary>
    /// Also matches when the last insert was the History text with EnsureTrailingSpace applied,
    /// since the insert path may add a trailing space.
    /// </summary>
    private bool SameLastInsert(string historyText)
    {
        if (_lastInserted.Length == 0 || string.IsNullOrEmpty(historyText)) return false;
        if (_lastInserted == historyText) return true;
        return _lastInserted == TranscriptPost.EnsureTrailingSpace(historyText);
    }

    static void RecordFailedTake(
        string text, string raw, double durationSeconds, int transcriptionMs,
        IReadOnlyList<string>? hits, bool enhanced, string status, string? reason,
        string? enhanceEngine = null, TakeRecord? details = null) =>
        RecordHistory(text, raw, durationSeconds, transcriptionMs, VoiceConfig.Load().ModelId, hits, enhanced, status, reason, enhanceEngine, details);

    /// <summary>
    /// Clears the live draft state without backspacing, then records the post-processed text in
    /// History unless it is a password take.
    /// </summary>
    void KeepTakeOnPackSurface(string text, double durationSeconds, int transcriptionMs, bool passwordTake, string app)
    {
        _liveTyped = "";
        _liveWant = "";
        _liveCommitted = false;
        VoiceLog.Write($"insert skipped, pack surface app={app} chars={text.Length}");
        if (passwordTake) return;
        var cfg = VoiceConfig.Load();
        var dict = DictionaryStore.Load();
        var snippets = SnippetStore.Load();
        var mode = ContextMode.Resolve(app, cfg);
        var post = TranscriptPost.Apply(text, mode.Overlay(cfg), dict, snippets);
        RecordHistory(
            text: post.Text,
            raw: text,
            durationSeconds: durationSeconds,
            transcriptionMs: transcriptionMs,
            model: cfg.ModelId,
            hits: post.Hits,
            details: new TakeRecord { Mode = mode.Id, Post = post });
    }

    /// <summary>
    /// The app recorded is the foreground at the time of recording, and a blank model id is stored
    /// as "parakeet-v3". Append may decline the entry, in which case nothing is logged; exceptions
    /// are logged and swallowed.
    /// </summary>
    static void RecordHistory(
        string text,
        string raw,
        double durationSeconds,
        int transcriptionMs,
        string model,
        IReadOnlyList<string>? hits,
        bool enhanced = false,
        string? insertStatus = null,
        string? insertReason = null,
        string? enhanceEngine = null,
        TakeRecord? details = null)
    {
        try
        {
            var app = ForegroundProcess.Name();
            var entry = new HistoryEntry
            {
                Text = text,
                RawText = raw ?? "",
                WordCount = HistoryStore.CountWords(text),
                DurationSeconds = durationSeconds,
                TranscriptionMs = transcriptionMs,
                Model = string.IsNullOrWhiteSpace(model) ? "parakeet-v3" : model,
                Timestamp = DateTimeOffset.UtcNow,
                DictionaryHits = hits is not null && hits.Count > 0 ? hits.ToList() : [],
                ApplicationId = app,
                ApplicationName = string.IsNullOrEmpty(app) ? null : AppName.For(app),
                EnhancedAt = enhanced ? DateTimeOffset.UtcNow : null,
                EnhanceEngine = enhanced ? enhanceEngine : null,
                InsertStatus = insertStatus,
                InsertReason = insertReason,
                Mode = details?.Mode,
                Rewrite = details?.Rewrite,
                RewriteMs = details?.RewriteMs,
                RewriteDevice = details?.RewriteDevice,
                Cleanup = details?.Post is not null ? TakeCleanup.From(details.Post) : null,
            };
            if (!HistoryStore.Append(entry, force: false)) return;
            VoiceLog.Write($"history +1 words={HistoryStore.CountWords(text)}" +
                (insertStatus is null ? "" : $" status={insertStatus}") +
                $" duration={durationSeconds:0.###}" +
                $" asr_ms={transcriptionMs}");
        }
        catch (Exception ex) { VoiceLog.Write("history append", ex); }
    }

    /// <summary>
    /// redact wins over includeText, so a password take never logs its text.
    /// </summary>
    internal static string FormatTranscriptLog(string? text, int transcriptionMs, bool redact, bool includeText = false)
    {
        var chars = text?.Length ?? 0;
        if (redact) return $"transcript chars={chars} ms={transcriptionMs} redacted=password";
        if (!includeText) return $"transcript chars={chars} ms={transcriptionMs}";
        return $"transcript chars={chars} ms={transcriptionMs} text={Truncate(text)}";
    }

    /// <summary>
    /// Counters are written only when non-zero; hits appear only with includeText and not for a
    /// password.
    /// </summary>
    internal static string FormatPostprocessLog(
        string modeId,
        string app,
        PostprocessResult post,
        bool password,
        bool includeText) =>
        $"postprocess mode={modeId} app={app} fillers={post.FillersRemoved} dict={post.DictionaryHits}" +
        (post.RepeatedTokensCollapsed > 0 ? $" loops={post.RepeatedTokensCollapsed}" : "") +
        (post.GlueSplits > 0 ? $" glue={post.GlueSplits}" : "") +
        (post.FalseStarts > 0 ? $" false-start={post.FalseStarts}" : "") +
        (post.SnippetHits > 0 ? $" snippets={post.SnippetHits}" : "") +
        (post.LocalPolishHits > 0 ? $" polish={post.LocalPolishHits}" : "") +
        (post.CommandHits > 0 ? $" cmd={post.CommandHits}" : "") +
        (post.SendEnter ? " send-it" : "") +
        (includeText && !password && post.Hits.Count > 0 ? $" hits={string.Join(",", post.Hits)}" : "") +
        $" chars={post.Text.Length}";

    /// <summary>
    /// Appends the payload's code units in hex from SendInputTyper only when text logging is on.
    /// </summary>
    internal static string UnitsLog(string payload, bool includeText) =>
        includeText ? $" units={SendInputTyper.CodeUnitsHex(payload, 80)}" : "";

    /// <summary>
    /// Keeps at most 80 characters, so a 100-character transcript logs its first 80 followed by an
    /// ellipsis.
    /// </summary>
    static string Truncate(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        return text.Length > 80 ? text[..80] + "…" : text;
    }

    /// <summary>
    /// A failing Stop yields no samples, which FinishTakeAsync treats as an empty take; the capture
    /// is disposed and cleared either way.
    /// </summary>
    float[] StopCaptureLocked()
    {
        try { return _capture?.Stop() ?? []; }
        catch (Exception) { return []; }
        finally
        {
            _capture?.Dispose();
            _capture = null;
        }
    }

    void DetachChunks()
    {
        if (_capture is not null) _capture.ChunkAvailable -= OnMicChunk;
    }

    /// <summary>
    /// Runs on the capture callback; the level is updated for every chunk, but chunks reach the
    /// streaming transcriber only while an utterance is open.
    /// </summary>
    void OnMicChunk(float[] chunk)
    {
        if (chunk is null || chunk.Length == 0) return;
        Volatile.Write(ref _micLevel, MicLevelMeter.LevelOf(chunk));
        if (!_liveUtterance) return;
        _live?.AcceptChunk(chunk);
    }

    /// <summary>
    /// Only the committed prefix of the partial is handed to live typing, not the whole partial.
    /// </summary>
    void OnLivePartial(object? sender, string text)
    {
        PartialText = text ?? "";
        PartialChanged?.Invoke(this, EventArgs.Empty);
        KickLiveType(LiveInsertPlan.CommittedPrefix(PartialText));
    }

    /// <summary>
    /// While a modifier is down nothing is typed and a later partial tries again. Otherwise the
    /// wanted text is stored, and a worker is queued only when none is already busy.
    /// </summary>
    void KickLiveType(string want)
    {
        if (SendInputTyper.AnyModifierDown())
        {
            lock (_gate)
            {
                if (!_liveTypeSkipLogged)
                {
                    _liveTypeSkipLogged = true;
                    VoiceLog.Write("live-type skip, PTT modifiers down");
                }
            }
            return;
        }

        lock (_gate)
        {
            if (!_liveTypeEnabled || State != VoiceSessionState.Recording || _liveCaret is null) return;
            _liveWant = want;
            if (_liveTypeBusy) return;
            _liveTypeBusy = true;
            _liveIdle.Reset();
        }
        ThreadPool.QueueUserWorkItem(_ => DrainLiveType());
    }

    /// <summary>
    /// Loops until the wanted text stops changing; a sync that fails turns live typing off for the
    /// rest of the take.
    /// </summary>
    void DrainLiveType()
    {
        try
        {
            while (true)
            {
                string want;
                lock (_gate)
                {
                    if (!_liveTypeEnabled || _cancelInsert || State != VoiceSessionState.Recording) return;
                    want = _liveWant;
                }
                if (!SyncLiveTo(want, abort: () => _cancelInsert, delayMs: LiveTypeDelay()))
                {
                    lock (_gate) _liveTypeEnabled = false;
                    VoiceLog.Write("live-type stop had=" + _liveTyped.Length);
                    return;
                }
                lock (_gate)
                {
                    if (!_liveTypeEnabled || _cancelInsert || State != VoiceSessionState.Recording) return;
                    if (_liveWant == want) return;
                }
            }
        }
        catch (Exception ex)
        {
            VoiceLog.Write("live-type", ex);
            lock (_gate) _liveTypeEnabled = false;
        }
        finally
        {
            lock (_gate)
            {
                _liveTypeBusy = false;
                _liveIdle.Set();
            }
        }
    }

    /// <summary>Keys out only the difference from what is already on screen.</summary>
    bool SyncLiveTo(string want, Func<bool> abort, int delayMs)
    {
        if (_liveCaret is null) return false;
        want ??= "";
        if (_liveTyped == want) return true;
        if (!_liveCaret.EnsureTarget(_insertTarget))
            return false;

        var plan = LiveInsertPlan.From(_liveTyped, want);
        if (plan.Backspaces > 0)
        {
            var gone = _liveCaret.Backspace(plan.Backspaces, abort, delayMs);
            _liveTyped = _liveTyped[..Math.Max(0, _liveTyped.Length - gone)];
            if (gone < plan.Backspaces)
                return false; // real mismatch, let full-release insert retract and retype
        }
        if (plan.Suffix.Length > 0)
        {
            var wrote = _liveCaret.Type(plan.Suffix, abort, delayMs);
            if (wrote > 0)
                _liveTyped += plan.Suffix[..wrote];
            if (wrote < plan.Suffix.Length)
                return false;
        }
        return LiveTextMatches(want);
    }

    /// <summary>
    /// Also accepts a draft that differs from want only in the case of its first letter, so "hello
    /// world" on screen matches "Hello world".
    /// </summary>
    bool LiveTextMatches(string want)
    {
        if (_liveTyped == want) return true;
        if (_liveTyped.Length == 0 || _liveTyped.Length != want.Length) return false;
        return char.ToLowerInvariant(_liveTyped[0]) == char.ToLowerInvariant(want[0]) &&
            _liveTyped[1..] == want[1..];
    }

    internal bool WaitLiveTypeIdle(int timeoutMs = 2000) => _liveIdle.Wait(timeoutMs);

    /// <summary>
    /// Same delay rule as inserts: a negative config value means 2 ms.
    /// </summary>
    static int LiveTypeDelay()
    {
        var ms = VoiceConfig.Load().InsertDelayMs;
        return ms < 0 ? 2 : ms;
    }

    void ClearPartial()
    {
        if (PartialText.Length == 0) return;
        PartialText = "";
        PartialChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The loading overlay only replaces Ready, never a working state.
    /// </summary>
    void TryShowLoadingOverlay()
    {
        if (State == VoiceSessionState.Ready) SetState(VoiceSessionState.LoadingEngine);
    }

    /// <summary>
    /// Returns to Ready or NeedsModel only when no take is active and neither preload is still
    /// running.
    /// </summary>
    void TryHideLoadingOverlay()
    {
        if (State != VoiceSessionState.LoadingEngine || _activeTake != 0) return;
        if (_engineLoading || _rewriteLoading) return;
        SetState(_transcriber.IsReady ? VoiceSessionState.Ready : VoiceSessionState.NeedsModel);
    }

    /// <summary>
    /// While a preload runs, Ready is shown as LoadingEngine. Leaving Error clears its texts,
    /// reaching Ready clears the partial, and the hook flags follow every change.
    /// </summary>
    void SetState(VoiceSessionState next)
    {
        if (next == VoiceSessionState.Ready)
        {
            if (_engineLoading || _rewriteLoading)
                next = VoiceSessionState.LoadingEngine;
        }
        State = next;
        if (next != VoiceSessionState.Error)
        {
            ErrorText = "";
            ErrorDetail = "";
        }
        if (next == VoiceSessionState.Ready) ClearPartial();
        SyncSwallow();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// While busy the hook swallows the cancel key; during ConfirmRun it watches for the confirm
    /// chord.
    /// </summary>
    void SyncSwallow()
    {
        if (_hook is null) return;
        _hook.SwallowCancel = OverlayStatus.IsBusy(State);
        _hook.ConfirmRunActive = State == VoiceSessionState.ConfirmRun;
    }

    /// <summary>
    /// An overlay click first confirms a pending run and only toggles recording when no prompt was
    /// open.
    /// </summary>
    public Task ToggleRecord(FocusSnapshot target = default)
    {
        if (ConfirmPendingRun("click")) return Task.CompletedTask;
        return ToggleKey(target);
    }

    /// <summary>
    /// Starts a take when free and ends one while recording. While a take is finishing, a press
    /// with nothing queued goes through BeginRecord's busy handling, and a second press cancels the
    /// queued one.
    /// </summary>
    internal Task ToggleKey(FocusSnapshot target = default)
    {
        CancelPendingRun("toggle");
        if (OverlayStatus.CanStartTake(State) && !HasActiveTake)
        {
            BeginRecord(ResolveInsertTarget(target), targetLog: "toggle");
            return Task.CompletedTask;
        }
        if (State == VoiceSessionState.Recording)
        {
            return EndRecordAsync();
        }
        lock (_gate)
        {
            if (_activeTake != 0 && TakeFinishing(State))
            {
                if (_queuedStart is not null)
                {
                    _queuedStart = null;
                    VoiceLog.Write("toggle cancelled the queued take");
                }
                else BeginRecord(ResolveInsertTarget(target), targetLog: "toggle");
                return Task.CompletedTask;
            }
        }
        VoiceLog.Write($"toggle ignored, state={State}");
        return Task.CompletedTask;
    }

    /// <summary>
    /// A take still working through its transcript, enhance or insert.
    /// </summary>
    private static bool TakeFinishing(VoiceSessionState state) =>
        state is VoiceSessionState.LoadingEngine or VoiceSessionState.Transcribing
            or VoiceSessionState.Enhancing or VoiceSessionState.Inserting;

    /// <summary>
    /// Shows the prompt and plays the chime, then replaces any earlier timer with one that cancels
    /// the prompt after RunConfirmTimeoutMs.
    /// </summary>
    internal void ArmPendingRun(RunCommandEntry entry)
    {
        lock (_gate)
        {
            _pendingRun = entry;
            _pendingPack = null;
            SetState(VoiceSessionState.ConfirmRun);
        }
        VoiceLog.Write($"run confirm cue={RunCommandStore.NormalizeCue(entry.Cue)}");
        PlayConfirmChime();
        _runConfirmTimer?.Dispose();
        _runConfirmTimer = new Timer(
            _ =>
            {
                try { CancelPendingRun("timeout"); }
                catch (Exception ex) { VoiceLog.Write("run confirm timer", ex); }
            },
            state: null, RunConfirmTimeoutMs, Timeout.Infinite);
    }

    /// <summary>
    /// Same as ArmPendingRun, but for an app-pack command.
    /// </summary>
    internal void ArmPendingPack(AppPackMatch match)
    {
        lock (_gate)
        {
            _pendingPack = match;
            _pendingRun = null;
            SetState(VoiceSessionState.ConfirmRun);
        }
        VoiceLog.Write($"pack confirm {match.PackId} {match.Command.Id}");
        PlayConfirmChime();
        _runConfirmTimer?.Dispose();
        _runConfirmTimer = new Timer(
            _ =>
            {
                try { CancelPendingRun("timeout"); }
                catch (Exception ex) { VoiceLog.Write("pack confirm timer", ex); }
            },
            state: null, RunConfirmTimeoutMs, Timeout.Infinite);
    }

    /// <summary>
    /// Returns true whenever the prompt was open, even with nothing stored to start. State returns
    /// to Ready under the lock before the run or pack starts outside it.
    /// </summary>
    internal bool ConfirmPendingRun(string via)
    {
        RunCommandEntry? entry;
        AppPackMatch? match;
        lock (_gate)
        {
            if (State != VoiceSessionState.ConfirmRun) return false;
            entry = _pendingRun;
            match = _pendingPack;
            _pendingRun = null;
            _pendingPack = null;
            _runConfirmTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            SetState(VoiceSessionState.Ready);
        }
        VoiceLog.Write($"confirm-run confirmed via={via}");
        if (match is { } pack)
        {
            var result = RunPack(pack);
            VoiceLog.Write($"pack confirm {(result.Started ? "started" : "failed")} {result.Detail}");
            return true;
        }
        if (entry is null) return true;
        var started = StartRun(entry);
        VoiceLog.Write($"run confirm {(started.Started ? "started" : "failed")} {started.Detail}");
        return true;
    }

    /// <summary>
    /// Does nothing outside ConfirmRun, so callers can cancel unconditionally.
    /// </summary>
    internal void CancelPendingRun(string reason)
    {
        lock (_gate)
        {
            if (State != VoiceSessionState.ConfirmRun) return;
            _pendingRun = null;
            _pendingPack = null;
            _runConfirmTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            SetState(VoiceSessionState.Ready);
            VoiceLog.Write($"confirm-run cancelled reason={reason}");
        }
    }

    bool IsJournalTake(long take) => take != 0 && Volatile.Read(ref _journalTake) == take;

    /// <summary>
    /// Returns the new take number, or 0 when the session is busy or capture failed to start.
    /// BeginRecord takes _gate again inside this lock, which works because the lock is reentrant.
    /// </summary>
    public long BeginJournalTake(RelayCapture relay, DateTimeOffset wakeAt)
    {
        lock (_gate)
        {
            if (!CanWake) return 0;
            _journalWakeAt = wakeAt;
            BeginRecord(default, targetLog: "wake-journal", relay: relay);
            if (_activeTake == 0 || State != VoiceSessionState.Recording) return 0;
            Volatile.Write(ref _journalTake, _activeTake);
            return _activeTake;
        }
    }

    /// <summary>
    /// Drops the take when it lost ownership, when a lock ended it, or when the cleaned text is
    /// "never mind" or empty; otherwise it raises JournalEntryReady with the wake time.
    /// </summary>
    TakeError? AddToJournal(long take, string transcript, CancellationToken ct)
    {
        DateTimeOffset wakeAt;
        lock (_gate)
        {
            if (_activeTake != take
                || State is not (VoiceSessionState.LoadingEngine or VoiceSessionState.Transcribing)
                || ct.IsCancellationRequested)
                return null;
            wakeAt = _journalWakeAt;
        }
        if (Volatile.Read(ref _lockEndedTake) == take)
        {
            VoiceLog.Write("wake-journal take dropped, session locked");
            return null;
        }
        var entry = JournalText.Clean(TowerText(transcript));
        if (entry.NeverMind)
        {
            VoiceLog.Write("wake-journal take dropped, never mind");
            return null;
        }
        if (entry.IsEmpty)
        {
            VoiceLog.Write("wake-journal take dropped, nothing to add");
            return null;
        }
        VoiceLog.Write($"wake-journal entry chars={entry.Text.Length}" + (VoiceDebug.LogText ? " text=" + entry.Text : ""));
        try { JournalEntryReady?.Invoke(this, new JournalSpoken(entry.Text, wakeAt)); }
        catch (Exception ex) { VoiceLog.Write("journal entry ready", ex); }
        return null;
    }

    void StartIdleTimer()
    {
        _idleTimer = new Timer(_ => MemoryTick(), state: null, MemoryTickEvery, MemoryTickEvery);
    }

    /// <summary>
    /// Low memory frees both engines at once; lean mode frees them after LeanUnloadDelay idle;
    /// otherwise only the speech engine unloads after IdleUnloadAfter, and a null setting turns
    /// that off.
    /// </summary>
    internal bool MemoryTick()
    {
        try
        {
            if (LowMemory()) return FreeIfIdle("low memory", TimeSpan.Zero);
            var cfg = VoiceConfig.Load();
            return cfg.LeanMemory ? FreeIfIdle("lean", LeanUnloadDelay) : CheckIdleUnload(cfg.IdleUnloadAfter);
        }
        catch (Exception ex)
        {
            VoiceLog.Write("memory tick", ex);
            return false;
        }
    }

    /// <summary>
    /// Each finished take replaces the previous one-shot timer, so only the last take's timer runs.
    /// </summary>
    void ScheduleLeanUnload()
    {
        if (_disposed || !VoiceConfig.Load().LeanMemory) return;
        var timer = new Timer(
            _ => FreeIfIdle("lean", LeanUnloadDelay),
            state: null, LeanUnloadDelay + TimeSpan.FromMilliseconds(100), Timeout.InfiniteTimeSpan);
        Interlocked.Exchange(ref _leanTimer, timer)?.Dispose();
    }

    /// <summary>
    /// Frees nothing while a take, background take, load or try-it hold is active, or within
    /// minIdle of the last engine use. The engine unloads under the lock, the rewriter after it.
    /// </summary>
    internal bool FreeIfIdle(string reason, TimeSpan minIdle)
    {
        if (_disposed) return false;
        bool engine, rewrite;
        lock (_gate)
        {
            if (State != VoiceSessionState.Ready || _engineLoading || Volatile.Read(ref _activeTake) != 0 || _backgroundTake != 0 || TryItHolding)
                return false;
            if (UtcNow() - new DateTime(Interlocked.Read(ref _lastEngineUseTicks), DateTimeKind.Utc) < minIdle)
                return false;
            engine = _transcriber.IsEngineLoaded;
            rewrite = _rewriter?.IsReady ?? false;
            if (!engine && !rewrite) return false;
            VoiceLog.Write($"free memory {reason} engine={engine} rewrite={rewrite}");
            if (engine) _transcriber.UnloadEngine();
        }
        if (rewrite) _rewriter?.Unload(reason);
        return true;
    }

    void MarkEngineUse() => Interlocked.Exchange(ref _lastEngineUseTicks, UtcNow().Ticks);

    /// <summary>
    /// Unloads only the speech engine. For example, a 15-minute limit with the last use 16 minutes
    /// ago unloads it; 14 minutes does not.
    /// </summary>
    internal bool CheckIdleUnload(TimeSpan? after)
    {
        if (after is not { } limit || _disposed) return false;
        lock (_gate)
        {
            if (State != VoiceSessionState.Ready || _engineLoading || Volatile.Read(ref _activeTake) != 0 || TryItHolding)
                return false;
            if (!_transcriber.IsEngineLoaded) return false;
            var idle = UtcNow() - new DateTime(Interlocked.Read(ref _lastEngineUseTicks), DateTimeKind.Utc);
            if (idle < limit) return false;
            VoiceLog.Write($"engine idle unload min={(int)limit.TotalMinutes}");
            _transcriber.UnloadEngine();
            return true;
        }
    }

    /// <summary>
    /// A user-requested free that refuses while a take is working or the engine is loading,
    /// regardless of idle time.
    /// </summary>
    public bool FreeMemory()
    {
        if (_disposed) return false;
        lock (_gate)
        {
            if (IsWorking || _engineLoading)
            {
                VoiceLog.Write($"free memory skipped state={State}");
                return false;
            }
            VoiceLog.Write($"free memory engine={_transcriber.IsEngineLoaded} rewrite={_rewriter?.IsReady ?? false}");
            _transcriber.UnloadEngine();
        }
        _rewriter?.Unload("free memory");
        return true;
    }

    public bool IsEngineLoaded => _transcriber.IsEngineLoaded;

    public bool HasModelsLoaded => _transcriber.IsEngineLoaded || (_rewriter?.IsReady ?? false);

    /// <summary>
    /// Marking use first keeps the idle unload from firing during the take; an unloaded but
    /// downloaded engine reloads in the background.
    /// </summary>
    void WarmEngineForTake()
    {
        MarkEngineUse();
        if (_transcriber.IsEngineLoaded || !_transcriber.IsReady) return;
        VoiceLog.Write("engine reload for take");
        _ = Task.Run(async () =>
        {
            try { await _transcriber.EnsureReadyAsync(null, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex) { VoiceLog.Write("engine reload for take", ex); }
        });
    }

    bool IsTowerTake(long take) => take != 0 && Volatile.Read(ref _towerTake) == take;

    bool IsVoiceWakeTake(long take) => take != 0 && Volatile.Read(ref _voiceWakeTake) == take;

    /// <summary>
    /// Wake takes are the tower, voice-wake and journal kinds; unkept takes are those whose text is
    /// not kept in History or dumps.
    /// </summary>
    bool IsWakeTake(long take) => IsTowerTake(take) || IsVoiceWakeTake(take) || IsJournalTake(take);

    bool IsUnkeptTake(long take) => IsTowerTake(take) || IsJournalTake(take) || IsTryItTake(take);

    /// <summary>
    /// True only with no active, background or queued take and a state that allows a new take.
    /// </summary>
    public bool CanWake
    {
        get
        {
            lock (_gate)
            {
                return !_disposed && _activeTake == 0 && _backgroundTake == 0 && _queuedStart is null
                    && OverlayStatus.CanStartTake(State);
            }
        }
    }

    /// <summary>
    /// Returns the take number, or 0 when the session is busy or recording did not start.
    /// </summary>
    public long BeginTowerTake(RelayCapture relay, DateTimeOffset wakeAt)
    {
        lock (_gate)
        {
            if (!CanWake) return 0;
            _towerWakeAt = wakeAt;
            BeginRecord(default, targetLog: "wake", relay: relay);
            if (_activeTake == 0 || State != VoiceSessionState.Recording) return 0;
            Volatile.Write(ref _towerTake, _activeTake);
            return _activeTake;
        }
    }

    /// <summary>
    /// The foreground is captured before the lock, so the text goes to the window in use when the
    /// wake word was heard.
    /// </summary>
    public long BeginVoiceWakeTake(RelayCapture relay)
    {
        var target = CaptureForeground();
        lock (_gate)
        {
            if (!CanWake) return 0;
            BeginRecord(target, targetLog: "wake-voice", relay: relay, wakeDictation: true);
            if (_activeTake == 0 || State != VoiceSessionState.Recording) return 0;
            Volatile.Write(ref _voiceWakeTake, _activeTake);
            return _activeTake;
        }
    }

    public Task EndWakeTake(long take) => EndRecordAsync(take);

    /// <summary>
    /// Cancels only if that take is still the one recording.
    /// </summary>
    public void DropWakeTake(long take)
    {
        lock (_gate)
        {
            if (_activeTake != take || State != VoiceSessionState.Recording) return;
        }
        VoiceLog.Write("wake take dropped, no question");
        Cancel();
    }

    /// <summary>
    /// Shows a wake message through the error display when idle, so it clears after ErrorHoldMs.
    /// </summary>
    public void ShowWakeNotice(string text, string detail)
    {
        lock (_gate)
        {
            if (_disposed || _activeTake != 0 || !OverlayStatus.CanStartTake(State)) return;
            ShowErrorLocked(text, detail);
        }
    }

    /// <summary>
    /// Drops the take when ownership is lost, a lock ended it, or the cleaned question is "never
    /// mind" or empty. A refused reply becomes an error with text from TowerPipe.
    /// </summary>
    async Task<TakeError?> AskTowerAsync(long take, string transcript, CancellationToken ct)
    {
        DateTimeOffset wakeAt;
        lock (_gate)
        {
            if (_activeTake != take
                || State is not (VoiceSessionState.LoadingEngine or VoiceSessionState.Transcribing)
                || ct.IsCancellationRequested)
                return null;
            wakeAt = _towerWakeAt;
        }
        if (Volatile.Read(ref _lockEndedTake) == take)
        {
            VoiceLog.Write("wake take dropped, session locked");
            return null;
        }
        var question = TowerQuestion.Clean(TowerText(transcript));
        if (question.NeverMind)
        {
            VoiceLog.Write("wake take dropped, never mind");
            return null;
        }
        if (question.IsEmpty)
        {
            VoiceLog.Write("wake take dropped, empty question");
            return null;
        }
        var clock = Stopwatch.StartNew();
        var reply = await AskTower(question.Text, wakeAt, ct).ConfigureAwait(false);
        VoiceLog.Write($"wake question chars={question.Text.Length}" +
            (reply.Ok ? " sent" : " refused=" + reply.Error) +
            $" ms={clock.ElapsedMilliseconds}" +
            (VoiceDebug.LogText ? " text=" + question.Text : ""));
        if (reply.Ok) return null;
        return new TakeError(TowerPipe.ErrorText(reply.Error), TowerPipe.ErrorDetail(reply.Error));
    }

    /// <summary>
    /// Applies only the filler and punctuation settings plus the dictionary, with no snippets.
    /// </summary>
    internal static string TowerText(string transcript)
    {
        var cfg = VoiceConfig.Load();
        var plain = new VoiceConfig { RemoveFillers = cfg.RemoveFillers, AutoPunctuate = cfg.AutoPunctuate };
        return TranscriptPost.Apply(transcript, plain, DictionaryStore.Load(), null).Text;
    }

    bool IsTryItTake(long take) => take != 0 && Volatile.Read(ref _tryItTake) == take;

    /// <summary>
    /// A throwing claim check is logged and treated as not claimed.
    /// </summary>
    static bool Claims(Func<nint, bool> claims, nint window)
    {
        try { return claims(window); }
        catch (Exception ex)
        {
            VoiceLog.Write("try-it claims", ex);
            return false;
        }
    }

    public bool TryItRecording
    {
        get
        {
            lock (_gate) return State == VoiceSessionState.Recording && IsTryItTake(_activeTake);
        }
    }

    /// <summary>
    /// Cancels any run prompt first, then reports whether a try-it take is now recording.
    /// </summary>
    public bool BeginTryItTake()
    {
        lock (_gate)
        {
            if (!OverlayStatus.CanStartTake(State) || _activeTake != 0) return false;
            CancelPendingRun("try-it");
            BeginRecord(default, targetLog: "try-it", tryIt: true);
            return IsTryItTake(_activeTake) && State == VoiceSessionState.Recording;
        }
    }

    public Task EndTryItTakeAsync()
    {
        long take;
        lock (_gate) take = IsTryItTake(_activeTake) ? _activeTake : 0;
        return take == 0 ? Task.CompletedTask : EndRecordAsync(take);
    }

    public void CancelTryItTake()
    {
        if (TryItRecording) Cancel();
    }

    bool TryItHolding => Volatile.Read(ref _tryItHolds) > 0;

    /// <summary>
    /// Each call must be matched by disposing the returned handle; disposal also counts as engine
    /// use.
    /// </summary>
    public IDisposable HoldEnginesForTryIt()
    {
        Interlocked.Increment(ref _tryItHolds);
        return new TryItHold(this);
    }

    /// <summary>
    /// Disposal is guarded by Interlocked.Exchange, so a second Dispose does not decrement the
    /// count again.
    /// </summary>
    sealed class TryItHold(VoiceSession session) : IDisposable
    {
        int _done;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _done, 1) != 0) return;
            // A take in hand right after a long hold must not be judged idle.
            session.MarkEngineUse();
            Interlocked.Decrement(ref session._tryItHolds);
        }
    }

    public async Task PrepareForTryItAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_transcriber.IsEngineLoaded)
            await EnsureModelAsync(null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Loads the engine if needed and counts the call as engine use, outside the take path.
    /// </summary>
    public async Task<string> TranscribeForTryItAsync(float[] samples16kHzMono, CancellationToken cancellationToken)
    {
        await PrepareForTryItAsync(cancellationToken).ConfigureAwait(false);
        var text = await _transcriber.TranscribeAsync(samples16kHzMono, cancellationToken).ConfigureAwait(false);
        MarkEngineUse();
        return text;
    }

    public ILocalRewriter? Rewriter => _rewriter;

    /// <summary>
    /// Hands the raw samples to listeners without transcribing them here.
    /// </summary>
    private TakeError? HandOffTryIt(float[] samples, CancellationToken ct)
    {
        if (ct.IsCancellationRequested || samples.Length == 0)
        {
            VoiceLog.Write("try-it take dropped, empty or cancelled");
            return null;
        }
        VoiceLog.Write($"try-it take samples={samples.Length}");
        try { TryItTakeReady?.Invoke(this, samples); }
        catch (Exception ex) { VoiceLog.Write("try-it take ready", ex); }
        return null;
    }

    /// <summary>
    /// Mutable record of one take, shared between FinishTakeAsync and EndRecordAsync's finally,
    /// which reads Pending, Unsent, Elevated and HopBack from it.
    /// </summary>
    sealed class TakeRecord
    {
        public FocusSnapshot Target;
        public FocusSnapshot TakeFocus;
        public bool Focused;
        public FocusSnapshot? HopBack;
        public bool Password;
        public double DurationSeconds;
        public int TranscriptionMs;
        public PostprocessResult? Post;
        public bool Enhanced;
        public string? EnhanceEngine;
        public string? Mode;
        public string? Rewrite;
        public int? RewriteMs;
        public string? RewriteDevice;
        public bool Pending;
        public string? Unsent;
        public bool Elevated;
        public string Raw = "";
        public string Stored = "";
    }

    /// <summary>
    /// Cancelled makes no fallback copy; Failed and Elevated copy the text, and Elevated uses the
    /// admin-app wording.
    /// </summary>
    enum PayloadResult
    {
        Delivered,
        Cancelled,
        Failed,
        Elevated,
    }
}
