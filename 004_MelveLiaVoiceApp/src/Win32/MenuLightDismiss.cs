using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using MelveLia.Voice.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls.Primitives;
using CoreHook = MelveLia.Voice.Core.Hook;

namespace MelveLia.Voice.App.Win32;

/// <summary>A light-dismissing tray menu that actually dismisses.</summary>
/// <remarks>
/// The tray menus are flyouts. WinUI 3 shows flyouts as Popup windows WITHOUT activating them,
/// and its built-in light dismissal needs WM_ACTIVATE / WM_ACTIVATEAPP notifications that never
/// arrive for a non-activating window — so the menu stayed open after every choice and after a
/// click anywhere else. Two independent dismissal paths: a WH_MOUSE_LL hook closes the flyout on
/// any click that lands in another process, and the foreground watcher closes it on any
/// foreground change the hook cannot see (app re-activation, alt-tab, a notification).
/// Keyboard navigation still dismisses natively; Closed disarms both paths.
/// </remarks>
[SupportedOSPlatform("windows10.0.17763.0")]
internal static class MenuLightDismiss
{
    /// <summary>Rebound by every Arm to the current flyout and dispatcher queue; the static
    /// hook procedure reads them through to whoever is open right now.</summary>
    private static FlyoutBase? _flyout;
    private static DispatcherQueue? _ui;
    private static nint _hook;
    /// <summary>
    /// The process id is compared as an unsigned value, matching what GetWindowThreadProcessId
    /// returns.
    /// </summary>
    private static readonly uint OwnPid = unchecked((uint)Environment.ProcessId);

    // The cached WH_MOUSE_LL procedure must outlive the hook — referenced for native callers only.
    private static readonly LowLevelMouseProc Proc = OnMouse;

    /// <summary>Idempotent: disarms any previous menu, rebinds to the current flyout and
    /// dispatcher queue, watches foreground changes, then arms the mouse hook. The order
    /// matters — bind and watch before hooking, so no foreground change or outside click can
    /// run against a half-armed session.</summary>
    internal static void Arm(FlyoutBase flyout, DispatcherQueue ui)
    {
        // Arming a new flyout first unhooks the previous one, so at most one hook and one Closed
        // subscription exist at any time.
        Disarm();

        _flyout = flyout;
        _ui = ui;
        flyout.Closed += OnClosed;
        var watcher = CoreHook.ForegroundWatcher.Current;
        if (watcher is not null) watcher.Changed += OnForegroundChanged;
        // The thread id 0 makes this a global low-level hook. A failed hook returns zero, and then
        // only the foreground path dismisses the menu.
        _hook = SetWindowsHookEx(WhMouseLl, Proc, GetModuleHandle(null), 0);
        VoiceLog.Write($"menu dismiss armed hook={_hook != nint.Zero}");
    }

    private static void Disarm()
    {
        if (_flyout is not null) _flyout.Closed -= OnClosed;
        var watcher = CoreHook.ForegroundWatcher.Current;
        if (watcher is not null) watcher.Changed -= OnForegroundChanged;

        // Capture before unhooking: the handle is cleared on unhook, so a later read would
        // report hook=False.
        var hasHook = _hook != nint.Zero;
        if (hasHook)
        {
            UnhookWindowsHookEx(_hook);
            _hook = nint.Zero;
        }

        if (_flyout is not null) VoiceLog.Write($"menu dismiss disarmed hook={hasHook}");
        _flyout = null;
        _ui = null;
    }

    private static void OnClosed(object? sender, object e) => Disarm();

    /// <summary>A foreground change anywhere — normally another application taking focus —
    /// closes the menu. Hiding a menu that is already closed is a no-op.</summary>
    private static void OnForegroundChanged(object? sender, EventArgs e) => Dismiss("foreground");

    /// <summary>
    /// The hook and the watcher can fire off the UI thread. The flyout is touched only inside the
    /// posted callback, which reads _flyout again because Disarm may have cleared it in the
    /// meantime.
    /// </summary>
    private static void Dismiss(string why)
    {
        var ui = _ui;
        if (ui is null) return;
        UiQueue.Post(ui, () =>
        {
            var flyout = _flyout;
            // Both dismissal paths can fire for the same click, and this guard makes the second
            // Hide do nothing.
            if (flyout is null || !flyout.IsOpen) return;
            VoiceLog.Write($"menu dismiss {why}");
            try
            {
                flyout.Hide();
            }
            catch (Exception ex)
            {
                VoiceLog.Write("menu dismiss hide", ex);
            }
        });
    }

    private static nint OnMouse(int nCode, nint wParam, nint lParam)
    {
        // Only button-down messages are checked. Negative codes must go straight to the next hook
        // without being processed.
        if (nCode >= 0 && IsButtonDown((int)wParam))
        {
            var info = Marshal.PtrToStructure<MsLlHookStruct>(lParam);
            // WindowFromPoint is only a best-effort outside test; the click itself is always
            // passed on, never consumed.
            _ = GetWindowThreadProcessId(WindowFromPoint(info.Pt), out var pid);
            // A click on a point with no window gives pid 0, which also counts as outside.
            if (pid != OwnPid)
                Dismiss("outside click");
        }
        // The click is always passed on, whether or not the menu is being dismissed.
        return CallNextHookEx(nint.Zero, nCode, wParam, lParam);
    }

    private static bool IsButtonDown(int msg) => msg is WmLButtonDown or WmRButtonDown or WmMButtonDown
        or WmXButtonDown or WmNcLButtonDown or WmNcRButtonDown;

    ////////////////////////////
    // Win32

    private delegate nint LowLevelMouseProc(int nCode, nint wParam, nint lParam);
    private const int WhMouseLl = 14;
    private const int WmLButtonDown = 0x0201;
    private const int WmRButtonDown = 0x0204;
    private const int WmMButtonDown = 0x0207;
    private const int WmXButtonDown = 0x020B;
    private const int WmNcLButtonDown = 0x00A1;
    private const int WmNcRButtonDown = 0x00A4;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int idHook, LowLevelMouseProc lpfn, nint hMod, uint dwThreadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hhk);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? lpModuleName);

    [DllImport("user32.dll")]
    private static extern nint WindowFromPoint(Point pt);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    private struct Point { public int X; public int Y; }
    private struct MsLlHookStruct
    {
        public Point Pt;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }
}
