/*
 * Computes a screen position for an overlay next to the taskbar's notification area. TryPlace
 * reads the taskbar rectangle and finds its edge, asking the shell first and otherwise letting
 * OverlayTrayDock infer it from the rectangle. It then picks an anchor window and passes both
 * rectangles and the edge to OverlayTrayDock.Place. FindAnchor enumerates the notification area's
 * visible child windows into a list through a static callback, lets OverlayTrayDock.PickOverflow
 * choose one, and maps that choice back to a window handle. When no better anchor is found it
 * falls back to the notification area or the taskbar itself.
 */
using System.Runtime.InteropServices;
using MelveLia.Voice.Core;
using Windows.Graphics;

namespace MelveLia.Voice.App.Win32;

internal static class OverlayTrayAnchor
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint FindWindow(string lpClassName, string? lpWindowName);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint FindWindowEx(nint hwndParent, nint hwndChildAfter, string lpszClass, string? lpszWindow);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hWnd, out Rect lpRect);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hWnd);
    [DllImport("user32.dll")] private static extern bool EnumChildWindows(nint hWndParent, EnumChildProc lpEnumFunc, nint lParam);
    [DllImport("shell32.dll")] private static extern nuint SHAppBarMessage(uint dwMessage, ref AppBarData pData);

    private delegate bool EnumChildProc(nint hwnd, nint lParam);

    /// <summary>
    /// The delegate lives in a static field so it stays reachable while native code calls it during
    /// EnumChildWindows.
    /// </summary>
    private static readonly EnumChildProc CollectKidsProc = CollectKids;

    /// <summary>
    /// ABM_GETTASKBARPOS for SHAppBarMessage. The four ABE constants are the uEdge values it can
    /// report.
    /// </summary>
    private const uint AbmGetTaskbarPos = 5;
    private const uint AbeLeft = 0;
    private const uint AbeTop = 1;
    private const uint AbeRight = 2;
    private const uint AbeBottom = 3;

    /// <summary>
    /// The sequential layout is what SHAppBarMessage reads. cbSize has to be filled in before the
    /// call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AppBarData
    {
        public int cbSize;
        public nint hWnd;
        public uint uCallbackMessage;
        public uint uEdge;
        public Rect rc;
        public int lParam;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    /// <summary>
    /// On any failure this returns false with pos left at default, so callers must check the result
    /// before using pos.
    /// </summary>
    public static bool TryPlace(int overlayWidth, int overlayHeight, out PointInt32 pos)
    {
        pos = default;
        var tray = FindWindow("Shell_TrayWnd", null);
        if (tray == IntPtr.Zero || !GetWindowRect(tray, out var th))
        {
            return false;
        }

        // A null from the shell query falls through to inferring the edge from the taskbar
        // rectangle.
        var edge = EdgeFromAppBar() ?? OverlayTrayDock.InferEdge(th.Left, th.Top, th.Right, th.Bottom);
        var anchor = FindAnchor(tray, edge);
        if (anchor == IntPtr.Zero || !GetWindowRect(anchor, out var ov))
        {
            return false;
        }

        (var x, var y) = OverlayTrayDock.Place(overlayWidth, overlayHeight, th.Left, th.Top, th.Right, th.Bottom, ov.Left, ov.Top, ov.Right, ov.Bottom, edge);
        pos = new PointInt32(x, y);
        return true;
    }

    private static IntPtr FindAnchor(IntPtr tray, TaskbarEdge edge)
    {
        // Without a TrayNotifyWnd child, the whole taskbar becomes the anchor.
        var notify = FindWindowEx(tray, IntPtr.Zero, "TrayNotifyWnd", null);
        if (notify == IntPtr.Zero)
        {
            return tray;
        }

        var collected = new List<(nint Handle, OverlayTrayChild Child)>();
        // The GCHandle carries the managed list through EnumChildWindows' lParam. It is freed in
        // finally even if enumeration throws.
        var collectHandle = GCHandle.Alloc(collected);
        try
        {
            EnumChildWindows(notify, CollectKidsProc, GCHandle.ToIntPtr(collectHandle));
        }
        finally
        {
            if (collectHandle.IsAllocated)
            {
                collectHandle.Free();
            }
        }

        // PickOverflow sees only class names and rectangles, so its pick has to be matched back to
        // a handle below.
        var picked = OverlayTrayDock.PickOverflow(edge, collected.ConvertAll(c => c.Child));
        if (!picked.HasValue)
        {
            return notify;
        }

        foreach ((var handle, var child) in collected)
        {
            // Matching uses class name plus top-left corner, and the first matching child wins if
            // several share them.
            if (child.ClassName == picked.Value.ClassName && child.Left == picked.Value.Left && child.Top == picked.Value.Top)
            {
                return handle;
            }
        }

        return notify;
    }

    /// <summary>
    /// Returning false stops the enumeration, which happens only if the handle target is not the
    /// expected list. Invisible windows, unreadable rectangles and empty class names are skipped
    /// while the enumeration continues.
    /// </summary>
    private static bool CollectKids(nint hwnd, nint data)
    {
        var target = GCHandle.FromIntPtr(data).Target;
        if (target is not List<(nint, OverlayTrayChild)> list)
        {
            return false;
        }
        if (!IsWindowVisible(hwnd) || !GetWindowRect(hwnd, out var r))
        {
            return true;
        }
        var name = WindowClass.Name(hwnd);
        if (name.Length == 0)
        {
            return true;
        }
        list.Add((hwnd, new OverlayTrayChild(name, r.Left, r.Top, r.Right, r.Bottom)));
        return true;
    }

    private static TaskbarEdge? EdgeFromAppBar()
    {
        var data = new AppBarData { cbSize = Marshal.SizeOf<AppBarData>() };
        // A zero result means the query failed. The method then returns null so the caller infers
        // the edge instead.
        if (SHAppBarMessage(AbmGetTaskbarPos, ref data) == UIntPtr.Zero)
        {
            return null;
        }

        // An edge value outside the four known ones also yields null.
        return data.uEdge switch
        {
            AbeLeft => TaskbarEdge.Left,
            AbeTop => TaskbarEdge.Top,
            AbeRight => TaskbarEdge.Right,
            AbeBottom => TaskbarEdge.Bottom,
            _ => null,
        };
    }
}
