using System.Runtime.InteropServices;
using MelveLia.Voice.Core.Insert;

namespace MelveLia.Voice.Core.Hook;

/// <summary>
/// Follows the foreground window with a WinEvent hook, so the last window of another app is known
/// even after one of our own windows (the overlay, the dashboard, a menu) took the foreground.
/// </summary>
/// <remarks>
/// The hook is out of context: Windows calls back on the thread that started it, through that
/// thread's message loop, so <see cref="Start"/> belongs on the UI thread.
/// </remarks>
public sealed class ForegroundWatcher : IDisposable
{
    private const uint EventSystemForeground = 0x0003;
    private const uint WineventOutOfContext = 0x0000;

    /// <summary>The watcher the app started, or null before start and after dispose.</summary>
    public static ForegroundWatcher? Current { get; private set; }

    // Kept in a field so the GC never collects the delegate Windows still calls.
    private readonly Native.WinEventProc _proc;
    private nint _hook;

    /// <summary>The last foreground window that belongs to another process, or zero.</summary>
    public nint LastExternal { get; private set; }

    /// <summary>Raised on every foreground change, ours included, on the starting thread.</summary>
    public event EventHandler? Changed;

    private ForegroundWatcher()
    {
        _proc = OnEvent;
        Note(Native.GetForegroundWindow());
        _hook = Native.SetWinEventHook(EventSystemForeground, EventSystemForeground, nint.Zero, _proc, 0, 0, WineventOutOfContext);
        VoiceLog.Write($"foreground watcher hook={_hook != nint.Zero}");
    }

    public static ForegroundWatcher Start()
    {
        // A second start replaces the first, so only one hook follows the foreground.
        Current?.Dispose();
        var watcher = new ForegroundWatcher();
        Current = watcher;
        return watcher;
    }

    private void Note(nint hwnd)
    {
        if (hwnd != nint.Zero && !ForegroundTarget.IsOwnProcess(hwnd)) LastExternal = hwnd;
    }

    private void OnEvent(nint hook, uint evt, nint hwnd, int idObject, int idChild, uint thread, uint time)
    {
        Note(hwnd);
        try { Changed?.Invoke(this, EventArgs.Empty); }
        catch (Exception ex) { VoiceLog.Write("foreground changed", ex); }
    }

    public void Dispose()
    {
        if (_hook != nint.Zero)
        {
            Native.UnhookWinEvent(_hook);
            _hook = nint.Zero;
        }
        if (Current == this) Current = null;
    }

    private static class Native
    {
        public delegate void WinEventProc(nint hWinEventHook, uint eventType, nint hwnd, int idObject, int idChild, uint idEventThread, uint dwmsEventTime);

        [DllImport("user32.dll")]
        public static extern nint SetWinEventHook(uint eventMin, uint eventMax, nint hmodWinEventProc, WinEventProc pfnWinEventProc, uint idProcess, uint idThread, uint dwFlags);

        [DllImport("user32.dll")]
        public static extern bool UnhookWinEvent(nint hWinEventHook);

        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern nint GetForegroundWindow();
    }
}
