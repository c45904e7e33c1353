using System.Diagnostics;
using System.Runtime.InteropServices;

namespace MelveLia.Voice.Core.Insert;

/// <summary>
/// Foreground process name for default-mode browser vs desktop-app decisions — kept separate so
/// mode resolution never touches clipboard / insert pacing code.
/// </summary>
public static class ForegroundProcess
{
    internal static Func<string?>? NameForTests { get; set; }

    public static string? Name()
    {
        // A test hook, when set, replaces the Win32 lookup entirely.
        if (NameForTests is { } probe) return probe();
        return Name(Native.GetForegroundWindow());
    }

    public static string? Name(nint hwnd)
    {
        if (hwnd == nint.Zero) return null;
        Native.GetWindowThreadProcessId(hwnd, out var pid);
        // A zero pid means the window handle was no longer valid.
        if (pid == 0) return null;
        // The process can exit between the two calls, so any lookup failure returns null instead
        // of throwing.
        try { return Process.GetProcessById((int)pid).ProcessName; }
        catch (Exception) { return null; }
    }

    private static class Native
    {
        [DllImport("user32.dll")]
        public static extern nint GetForegroundWindow();

        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);
    }
}
