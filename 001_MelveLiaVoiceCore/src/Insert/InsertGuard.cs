/*
 * Decides whether dictated text may be typed into a window. A lock-guarded set holds handles
 * blocked at runtime. IsBlockedWindow matches either the handle itself or its root window, so
 * blocking a top-level window also blocks its children. AllowInsertInto resolves the owning
 * process name and window class and passes them to MustNotType, which refuses classes or processes
 * claimed by AppPackCatalog and a fixed set of sign-in and consent processes.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using MelveLia.Voice.Core.Packs;

namespace MelveLia.Voice.Core.Insert;

/// <summary>
/// Decides whether a window may receive typed output (block list via BlockWindow/UnblockWindow).
/// Class and process checks stay secondary.
/// </summary>
public static class InsertGuard
{
    private const uint GaRoot = 2;
    private static readonly object Gate = new();
    /// <summary>
    /// Handles are stored exactly as given; because it is a set, repeated blocks of one handle are
    /// undone by a single unblock.
    /// </summary>
    private static readonly HashSet<nint> BlockedWindows = new();

    public static void BlockWindow(nint hwnd)
    {
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        lock (Gate)
        {
            BlockedWindows.Add(hwnd);
        }
    }

    public static void UnblockWindow(nint hwnd)
    {
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        lock (Gate)
        {
            BlockedWindows.Remove(hwnd);
        }
    }

    public static bool IsBlockedWindow(nint hwnd)
    {
        if (hwnd == IntPtr.Zero)
        {
            return false;
        }

        var root = Native.GetAncestor(hwnd, GaRoot);
        // If the root cannot be read, the handle itself is checked as its own root.
        if (root == IntPtr.Zero)
        {
            root = hwnd;
        }

        lock (Gate)
        {
            return BlockedWindows.Contains(hwnd) || BlockedWindows.Contains(root);
        }
    }

    public static bool AllowInsertInto(nint hwnd)
    {
        if (hwnd == IntPtr.Zero || IsBlockedWindow(hwnd))
        {
            return false;
        }

        Native.GetWindowThreadProcessId(hwnd, out var pid);
        if (pid == 0)
        {
            return false;
        }

        string? process = null;
        try
        {
            // A process that has exited or cannot be opened leaves the name null, and MustNotType
            // then decides from the class alone.
            process = Process.GetProcessById((int)pid).ProcessName;
        }
        catch (Exception)
        {
        }

        var cls = WindowClass.Name(hwnd);
        var className = cls.Length > 0 ? cls : null;
        return !MustNotType(process, className);
    }

    public static bool MustNotTypeForeground()
    {
        var fg = Native.GetForegroundWindow();
        if (fg == IntPtr.Zero)
        {
            // Having no foreground window is not treated as a reason to stop typing.
            return false;
        }

        return !AllowInsertInto(fg);
    }

    public static bool MustNotType(string? processName, string? className = null)
    {
        // The class check comes first, so a catalog class blocks typing even when the process name
        // is unknown.
        if (AppPackCatalog.OwnsClass(className))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(processName))
        {
            return false;
        }

        // Example: " LogonUI.exe " trims to "LogonUI.exe", loses ".exe", and lowercases to
        // "logonui", which is in the list below.
        var name = processName.Trim();
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            name = name[..^4];
        }

        name = name.ToLowerInvariant();
        if (name is "consent" or "credentialuibroker" or "logonui" or "lockapp" or
            "windows.internal.security.attestation")
        {
            return true;
        }

        return AppPackCatalog.OwnsProcess(name);
    }

    private static class Native
    {
        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern nint GetForegroundWindow();

        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern nint GetAncestor(nint hWnd, uint gaFlags);
    }
}
