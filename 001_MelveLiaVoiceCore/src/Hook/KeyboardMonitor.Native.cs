using System.Runtime.InteropServices;
using MelveLia.Voice.Core.Insert;

namespace MelveLia.Voice.Core.Hook;

// The Win32 half: the hook thread with its message loop, a message-only window for raw input,
// timers and session-lock notices, and the effects the state machine asks for.
public sealed partial class KeyboardMonitor
{
    private const int WhKeyboardLl = 13;
    private const uint WmTimer = 0x0113;
    private const uint WmInput = 0x00FF;
    private const uint WmWtsSessionChange = 0x02B1;
    private const uint WmQuit = 0x0012;
    private const int WtsSessionLock = 0x7;
    private const uint NotifyForThisSession = 0;
    private const uint RidevInputSink = 0x00000100;
    private const uint RidInput = 0x10000003;
    private const uint RimTypeKeyboard = 1;
    private const string WindowClass = "MelveLiaVoiceKeyboardMonitor";
    private static readonly nint HwndMessage = -3;

    // The monitor whose hook thread this is, so the shared window procedure finds its client.
    [ThreadStatic] private static KeyboardMonitor? t_monitor;
    private static readonly Native.WndProc WindowProc = OnWindowMessage;

    private Native.HookProc? _proc;
    private Thread? _thread;
    private uint _threadId;
    private nint _hookHandle;
    private nint _window;
    private volatile string _status = "not started";

    public bool IsInstalled => _hookHandle != nint.Zero;

    /// <summary>What the hook thread last reported, for the shortcuts page and the log.</summary>
    public string Status => _status;

    private void StartThread()
    {
        // Not disposed: after a timed-out wait the hook thread still sets it.
        var ready = new ManualResetEventSlim();
        _thread = new Thread(() => Run(ready)) { IsBackground = true, Name = "voice keyboard hook" };
        _thread.Start();
        // The caller reads IsInstalled next, so it waits for the install to finish.
        ready.Wait(TimeSpan.FromSeconds(5));
    }

    private void Run(ManualResetEventSlim ready)
    {
        t_monitor = this;
        _threadId = Native.GetCurrentThreadId();
        try
        {
            _window = CreateWindow();
            _timers = new NativeTimers(_window);
            if (_window != nint.Zero)
            {
                RegisterRawInput(_window);
                Native.WTSRegisterSessionNotification(_window, NotifyForThisSession);
            }
            _proc = OnHook;
            _hookHandle = Native.SetWindowsHookEx(WhKeyboardLl, _proc, Native.GetModuleHandle(null), 0);
            _status = _hookHandle != nint.Zero ? "installed" : $"SetWindowsHookEx failed win32={Marshal.GetLastWin32Error()}";
        }
        catch (Exception ex)
        {
            _status = "failed " + ex.Message;
        }
        finally
        {
            ready.Set();
        }
        VoiceLog.Write($"keyboard hook {_status}");
        while (Native.GetMessage(out var msg, nint.Zero, 0, 0) > 0)
        {
            Native.TranslateMessage(ref msg);
            Native.DispatchMessage(ref msg);
        }
        if (_hookHandle != nint.Zero) Native.UnhookWindowsHookEx(_hookHandle);
        _hookHandle = nint.Zero;
        if (_window != nint.Zero)
        {
            Native.WTSUnRegisterSessionNotification(_window);
            Native.DestroyWindow(_window);
        }
        _status = "stopped";
    }

    private nint OnHook(int nCode, nint wParam, nint lParam)
    {
        try
        {
            if (nCode >= 0 && ((IHookClient)this).OnKeyboard(wParam, lParam)) return 1;
        }
        catch (Exception ex)
        {
            VoiceLog.Write("keyboard hook", ex);
        }
        return Native.CallNextHookEx(nint.Zero, nCode, wParam, lParam);
    }

    private static nint OnWindowMessage(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        var client = (IHookClient?)t_monitor;
        try
        {
            switch (msg)
            {
                case WmTimer when client is not null:
                    client.OnTimer((int)wParam);
                    return 0;
                case WmWtsSessionChange when client is not null && (int)wParam == WtsSessionLock:
                    client.OnReset(LockReason);
                    return 0;
                case WmInput when client is not null:
                    ReadRawKey(client, lParam);
                    break;
            }
        }
        catch (Exception ex)
        {
            VoiceLog.Write("keyboard hook window", ex);
        }
        return Native.DefWindowProc(hwnd, msg, wParam, lParam);
    }

    private static void ReadRawKey(IHookClient client, nint lParam)
    {
        var size = 0u;
        var header = (uint)Marshal.SizeOf<RawInputHeader>();
        Native.GetRawInputData(lParam, RidInput, nint.Zero, ref size, header);
        if (size == 0) return;
        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            if (Native.GetRawInputData(lParam, RidInput, buffer, ref size, header) != size) return;
            var input = Marshal.PtrToStructure<RawInputKeyboard>(buffer);
            if (input.Header.Type != RimTypeKeyboard) return;
            var k = input.Keyboard;
            if (RawKeys.IsUp(k.Flags)) client.OnRawKeyUp(k.VKey, k.MakeCode, k.Flags, Native.GetMessageTime());
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static nint CreateWindow()
    {
        var cls = new Native.WndClassEx
        {
            Size = (uint)Marshal.SizeOf<Native.WndClassEx>(),
            WndProc = Marshal.GetFunctionPointerForDelegate(WindowProc),
            Instance = Native.GetModuleHandle(null),
            ClassName = WindowClass,
        };
        // A second monitor (after a rebind) finds the class already registered, which is fine.
        Native.RegisterClassEx(ref cls);
        return Native.CreateWindowEx(0, WindowClass, "", 0, 0, 0, 0, 0, HwndMessage, nint.Zero, cls.Instance, nint.Zero);
    }

    // Raw input reaches the window even in the background (RIDEV_INPUTSINK), so releases the hook
    // missed still arrive.
    private static void RegisterRawInput(nint window)
    {
        var device = new[] { new RawInputDevice { UsagePage = 0x01, Usage = 0x06, Flags = RidevInputSink, Target = window } };
        if (!Native.RegisterRawInputDevices(device, 1, (uint)Marshal.SizeOf<RawInputDevice>()))
            VoiceLog.Write($"raw input register failed win32={Marshal.GetLastWin32Error()}");
    }

    public void Dispose()
    {
        var thread = _thread;
        if (thread is null) return;
        _thread = null;
        Native.PostThreadMessage(_threadId, WmQuit, nint.Zero, nint.Zero);
        if (thread != Thread.CurrentThread) thread.Join(TimeSpan.FromSeconds(2));
    }

    private sealed class NativeTimers(nint window) : IHookTimers
    {
        public void Start(int id, int ms) => Native.SetTimer(window, (nuint)id, (uint)ms, nint.Zero);

        public void Stop(int id) => Native.KillTimer(window, (nuint)id);
    }

    private sealed class NativeEffects : IHookEffects
    {
        // A press of an unassigned key between Win's press and release: Windows then reads the
        // Win release as part of a shortcut and leaves Start closed.
        public void NeutralizeWinStart() =>
            SendInputTyper.SendKeys((SendInputTyper.VkMask, false), (SendInputTyper.VkMask, true));

        public void LiftModifiers() => SendInputTyper.LiftModifiers();

        public void ReplayShiftTab(ushort shift) =>
            SendInputTyper.SendKeys((shift, false), (HotkeyChord.VkTab, false), (HotkeyChord.VkTab, true), (shift, true));

        public FocusSnapshot? CaptureForeground()
        {
            var snap = ForegroundTarget.Capture();
            return snap.IsEmpty ? null : snap;
        }

        public bool IsKeyDown(ushort vk) => SendInputTyper.IsDown(vk);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RawInputDevice
    {
        public ushort UsagePage;
        public ushort Usage;
        public uint Flags;
        public nint Target;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RawInputHeader
    {
        public uint Type;
        public uint Size;
        public nint Device;
        public nint WParam;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RawKeyboard
    {
        public ushort MakeCode;
        public ushort Flags;
        public ushort Reserved;
        public ushort VKey;
        public uint Message;
        public uint ExtraInformation;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RawInputKeyboard
    {
        public RawInputHeader Header;
        public RawKeyboard Keyboard;
    }

    private static class Native
    {
        public delegate nint HookProc(int nCode, nint wParam, nint lParam);
        public delegate nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WndClassEx
        {
            public uint Size;
            public uint Style;
            public nint WndProc;
            public int ClsExtra;
            public int WndExtra;
            public nint Instance;
            public nint Icon;
            public nint Cursor;
            public nint Background;
            public string? MenuName;
            public string ClassName;
            public nint IconSm;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct Msg
        {
            public nint Hwnd;
            public uint Message;
            public nint WParam;
            public nint LParam;
            public uint Time;
            public int PtX;
            public int PtY;
        }

        [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW", SetLastError = true)]
        public static extern nint SetWindowsHookEx(int idHook, HookProc lpfn, nint hMod, uint dwThreadId);

        [DllImport("user32.dll")]
        public static extern bool UnhookWindowsHookEx(nint hhk);

        [DllImport("user32.dll")]
        public static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

        [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
        public static extern nint GetModuleHandle(string? lpModuleName);

        [DllImport("kernel32.dll")]
        public static extern uint GetCurrentThreadId();

        [DllImport("user32.dll", EntryPoint = "GetMessageW")]
        public static extern int GetMessage(out Msg lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

        [DllImport("user32.dll")]
        public static extern bool TranslateMessage(ref Msg lpMsg);

        [DllImport("user32.dll", EntryPoint = "DispatchMessageW")]
        public static extern nint DispatchMessage(ref Msg lpMsg);

        [DllImport("user32.dll", EntryPoint = "PostThreadMessageW")]
        public static extern bool PostThreadMessage(uint idThread, uint msg, nint wParam, nint lParam);

        [DllImport("user32.dll")]
        public static extern uint GetMessageTime();

        [DllImport("user32.dll", EntryPoint = "RegisterClassExW", CharSet = CharSet.Unicode)]
        public static extern ushort RegisterClassEx(ref WndClassEx lpwcx);

        [DllImport("user32.dll", EntryPoint = "CreateWindowExW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern nint CreateWindowEx(uint exStyle, string className, string windowName, uint style, int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

        [DllImport("user32.dll")]
        public static extern bool DestroyWindow(nint hWnd);

        [DllImport("user32.dll", EntryPoint = "DefWindowProcW")]
        public static extern nint DefWindowProc(nint hWnd, uint msg, nint wParam, nint lParam);

        [DllImport("user32.dll")]
        public static extern nuint SetTimer(nint hWnd, nuint nIDEvent, uint uElapse, nint lpTimerFunc);

        [DllImport("user32.dll")]
        public static extern bool KillTimer(nint hWnd, nuint uIDEvent);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool RegisterRawInputDevices(RawInputDevice[] pRawInputDevices, uint uiNumDevices, uint cbSize);

        [DllImport("user32.dll")]
        public static extern uint GetRawInputData(nint hRawInput, uint uiCommand, nint pData, ref uint pcbSize, uint cbSizeHeader);

        [DllImport("wtsapi32.dll")]
        public static extern bool WTSRegisterSessionNotification(nint hWnd, uint dwFlags);

        [DllImport("wtsapi32.dll")]
        public static extern bool WTSUnRegisterSessionNotification(nint hWnd);
    }
}
