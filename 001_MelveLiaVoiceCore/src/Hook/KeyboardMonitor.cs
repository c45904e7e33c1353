using System.Runtime.InteropServices;
using MelveLia.Voice.Core.Insert;

namespace MelveLia.Voice.Core.Hook;

/// <summary>
/// The global hotkeys: a low-level keyboard hook on its own thread whose state machine turns key
/// events into <see cref="Hotkey"/> actions, and, while <see cref="Capturing"/>, into the chord
/// the user pressed (<see cref="Captured"/>).
/// </summary>
/// <remarks>
/// The state machine is the <see cref="IHookClient"/> half: it sees only key events, timer ticks
/// and resets, does its Win32 work through <see cref="IHookEffects"/> and times through
/// <see cref="IHookTimers"/>, so a test drives it with recorders. Events are raised off the hook
/// thread, in order, because the hook has about a second before Windows drops it.
/// </remarks>
public sealed partial class KeyboardMonitor : IHookClient, IDisposable
{
    /// <summary>The reset reason the hook thread gives when the session locks.</summary>
    internal const string LockReason = "session lock";

    internal const int HoldTimer = 1;

    private const int WmKeyUp = 0x0101;
    private const int WmSysKeyUp = 0x0105;
    private const uint LlkhfInjected = 0x10;

    private readonly HotkeyChord _ptt, _toggle, _correct, _polish, _capture, _confirmRun;
    private readonly bool _winGesture;
    private readonly WinPttGesture _gesture = new();
    private IHookEffects _effects;
    private IHookTimers _timers;
    private readonly Action<Action> _raise;

    // Keys held as the hook saw them, folded with HotkeyChord.Normalize.
    private readonly HashSet<ushort> _down = new();
    // Keys whose press was swallowed, so their release is swallowed too.
    private readonly HashSet<ushort> _swallowed = new();
    private readonly HashSet<ushort> _captureKeys = new();
    private bool _pttHeld;
    private bool _captureHeld;
    // A chord fired while a Win key that went through is still down, so its release would open Start.
    private bool _neutralizeWin;
    private long _now;
    // Set from the UI thread, read on the hook thread.
    private volatile bool _capturing;
    private volatile bool _swallowCancel;
    private volatile bool _confirmRunActive;

    public event EventHandler<VoiceHotkeyEvent>? Hotkey;
    public event EventHandler<HotkeyChord>? Captured;

    /// <summary>While true every key is taken for the shortcut being recorded, and none fires an action.</summary>
    public bool Capturing
    {
        get => _capturing;
        set => _capturing = value;
    }

    /// <summary>Escape cancels and is kept from the app while the session is busy.</summary>
    public bool SwallowCancel
    {
        get => _swallowCancel;
        set => _swallowCancel = value;
    }

    /// <summary>The confirm-run chord fires only while a run waits for confirmation.</summary>
    public bool ConfirmRunActive
    {
        get => _confirmRunActive;
        set => _confirmRunActive = value;
    }

    public KeyboardMonitor(HotkeyChord ptt, HotkeyChord toggle, HotkeyChord correct, HotkeyChord polish, HotkeyChord capture, HotkeyChord confirmRun)
        : this(ptt, toggle, correct, polish, capture, confirmRun, null, null)
    {
        StartThread();
    }

    /// <summary>Test seam: the state machine alone, with recording effects and timers and events raised inline.</summary>
    internal KeyboardMonitor(HotkeyChord ptt, HotkeyChord toggle, HotkeyChord correct, HotkeyChord polish, HotkeyChord capture, HotkeyChord confirmRun,
        IHookEffects? effects, IHookTimers? timers)
    {
        _ptt = ptt;
        _toggle = toggle;
        _correct = correct;
        _polish = polish;
        _capture = capture;
        _confirmRun = confirmRun;
        // Ctrl+Win held is push-to-talk and Ctrl with Win double-tapped toggles (WinPttGesture).
        _winGesture = ptt == HotkeyChord.DefaultPushToTalk;
        _effects = effects ?? new NativeEffects();
        _timers = timers!;
        _raise = effects is null ? Serial() : static a => a();
    }

    bool IHookClient.OnKeyboard(nint wParam, nint lParam)
    {
        var k = Marshal.PtrToStructure<KbdLlHookStruct>(lParam);
        // Our own typing and replays come back injected; they are never hotkeys.
        if ((k.Flags & LlkhfInjected) != 0) return false;
        var key = HotkeyChord.Normalize(k.VkCode, k.Flags);
        if (key == 0) return false;
        _now = k.Time;
        return (int)wParam is WmKeyUp or WmSysKeyUp ? KeyUp(key) : KeyDown(key);
    }

    void IHookClient.OnRawKeyUp(ushort vkey, ushort makeCode, ushort flags, uint time)
    {
        // The hook saw most releases already; one it missed (a stalled hook, a secure desktop)
        // would leave push-to-talk held, so raw input ends it.
        var key = RawKeys.Normalize(vkey, makeCode, flags);
        if (!RawKeys.IsUp(flags) || key == 0 || !_down.Contains(key)) return;
        _now = time;
        KeyUp(key);
    }

    void IHookClient.OnTimer(int id)
    {
        if (id != HoldTimer) return;
        _timers.Stop(HoldTimer);
        // Ctrl goes through to Windows, so its real state also catches a release the hook missed.
        var ctrl = _down.Any(HotkeyChord.IsCtrlKey) && _effects.IsKeyDown(HotkeyChord.VkControl);
        Gesture(_gesture.OnHoldElapsed(_now, ctrl, _down.Any(HotkeyChord.IsWinKey)));
    }

    void IHookClient.OnReset(string reason)
    {
        // The lock screen takes the releases of whatever was held, so nothing held is kept.
        _down.Clear();
        _swallowed.Clear();
        _captureKeys.Clear();
        _gesture.Reset();
        _timers.Stop(HoldTimer);
        _pttHeld = _captureHeld = _neutralizeWin = false;
        _effects.LiftModifiers();
        if (reason == LockReason) Raise(VoiceHotkeyEventKind.SessionLocked);
    }

    private bool KeyDown(ushort key)
    {
        var repeat = !_down.Add(key);
        if (_capturing) return CaptureDown(key);
        // Auto-repeat does what the first press did.
        if (repeat) return _swallowed.Contains(key);

        if (key == HotkeyChord.VkEscape)
        {
            Raise(VoiceHotkeyEventKind.Cancel);
            return SwallowCancel && _swallowed.Add(key);
        }
        // The capture chord is checked first: Ctrl+Alt+Win holds Ctrl+Win too.
        if (!_captureHeld && Completes(_capture, key))
        {
            _captureHeld = true;
            _gesture.Reset();
            _timers.Stop(HoldTimer);
            return Fire(VoiceHotkeyEventKind.CaptureTaskDown, _capture, key);
        }
        if (_winGesture && HotkeyChord.IsWinKey(key))
        {
            var g = _gesture.OnWinDown(_down.Any(HotkeyChord.IsCtrlKey), _now);
            if (g == WinPttGesture.Kind.Swallow) _timers.Start(HoldTimer, WinPttGesture.HoldMs);
            Gesture(g);
            return g != WinPttGesture.Kind.None && _swallowed.Add(key);
        }
        if (!_winGesture && !_pttHeld && Completes(_ptt, key))
        {
            _pttHeld = true;
            return Fire(VoiceHotkeyEventKind.PushToTalkDown, _ptt, key);
        }
        if (Completes(_toggle, key)) return Fire(VoiceHotkeyEventKind.Toggle, _toggle, key);
        if (Completes(_correct, key)) return Fire(VoiceHotkeyEventKind.CorrectLast, _correct, key);
        if (Completes(_polish, key)) return Fire(VoiceHotkeyEventKind.PolishLast, _polish, key);
        if (ConfirmRunActive && Completes(_confirmRun, key)) return Fire(VoiceHotkeyEventKind.ConfirmRun, _confirmRun, key);
        return false;
    }

    private bool KeyUp(ushort key)
    {
        _down.Remove(key);
        var swallowed = _swallowed.Remove(key);
        if (_capturing) return CaptureUp(key) || swallowed;

        if (_winGesture && HotkeyChord.IsWinKey(key))
        {
            _timers.Stop(HoldTimer);
            Gesture(_gesture.OnWinUp(_down.Any(HotkeyChord.IsCtrlKey), _now));
        }
        else if (_winGesture && HotkeyChord.IsCtrlKey(key) && !_down.Any(HotkeyChord.IsCtrlKey))
        {
            _timers.Stop(HoldTimer);
            Gesture(_gesture.OnCtrlLost());
        }
        if (_pttHeld && _ptt.Involves(key))
        {
            _pttHeld = false;
            Raise(VoiceHotkeyEventKind.PushToTalkUp);
        }
        if (_captureHeld && _capture.Involves(key))
        {
            _captureHeld = false;
            Raise(VoiceHotkeyEventKind.CaptureTaskUp);
        }
        if (HotkeyChord.IsWinKey(key) && !swallowed && _neutralizeWin)
        {
            _neutralizeWin = false;
            _effects.NeutralizeWinStart();
        }
        return swallowed;
    }

    private bool CaptureDown(ushort key)
    {
        if (key == HotkeyChord.VkEscape)
        {
            EndCapture(default);
            _swallowed.Add(key);
            return true;
        }
        if (key == HotkeyChord.VkTab)
        {
            // Tab moves focus in the page that is recording. A Shift taken for the chord turns
            // it into Shift+Tab, so the Shift goes back to Windows with it and leaves the chord.
            var shift = _captureKeys.FirstOrDefault(HotkeyChord.IsShiftKey);
            if (shift == 0) return false;
            _captureKeys.Remove(shift);
            _effects.ReplayShiftTab(shift);
            _swallowed.Add(key);
            return true;
        }
        _captureKeys.Add(key);
        _swallowed.Add(key);
        return true;
    }

    // The chord is what was held when the first of its keys is let go.
    private bool CaptureUp(ushort key)
    {
        if (!_captureKeys.Contains(key)) return false;
        EndCapture(HotkeyChord.FromHeld(_captureKeys));
        return true;
    }

    private void EndCapture(HotkeyChord chord)
    {
        _capturing = false;
        _captureKeys.Clear();
        _raise(() => Captured?.Invoke(this, chord));
    }

    private bool Completes(HotkeyChord chord, ushort key) =>
        chord.IsSet && chord.Involves(key) && chord.IsComplete(_down);

    // Raises a chord's action. Its trigger key is kept from the app unless it is a modifier, and a
    // Win key always is, so Start never sees it.
    private bool Fire(VoiceHotkeyEventKind kind, HotkeyChord chord, ushort key)
    {
        Raise(kind, CaptureTarget());
        var swallow = HotkeyChord.IsWinKey(key) || (key == chord.VirtualKey && !HotkeyChord.IsModifierKey(key));
        if (!swallow && _down.Any(k => HotkeyChord.IsWinKey(k) && !_swallowed.Contains(k))) _neutralizeWin = true;
        return swallow && _swallowed.Add(key);
    }

    private void Gesture(WinPttGesture.Kind kind)
    {
        switch (kind)
        {
            case WinPttGesture.Kind.PttDown:
                Raise(VoiceHotkeyEventKind.PushToTalkDown, CaptureTarget());
                break;
            case WinPttGesture.Kind.PttUp:
                Raise(VoiceHotkeyEventKind.PushToTalkUp);
                break;
            case WinPttGesture.Kind.Toggle:
                Raise(VoiceHotkeyEventKind.Toggle, CaptureTarget());
                break;
        }
    }

    // Taken on the hook thread, at the key press, before the session can change the foreground.
    private FocusSnapshot CaptureTarget() => _effects.CaptureForeground() ?? default;

    private void Raise(VoiceHotkeyEventKind kind, FocusSnapshot target = default)
    {
        var e = new VoiceHotkeyEvent(kind, target);
        _raise(() => Hotkey?.Invoke(this, e));
    }

    // Runs handlers one after another on the thread pool, in the order the keys came.
    private static Action<Action> Serial()
    {
        var tail = Task.CompletedTask;
        var gate = new object();
        return action =>
        {
            lock (gate)
            {
                tail = tail.ContinueWith(_ =>
                {
                    try { action(); }
                    catch (Exception ex) { VoiceLog.Write("hotkey handler", ex); }
                }, TaskScheduler.Default);
            }
        };
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct KbdLlHookStruct
    {
        public uint VkCode;
        public uint ScanCode;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }
}
