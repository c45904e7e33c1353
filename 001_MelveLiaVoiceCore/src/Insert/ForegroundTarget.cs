/*
 * Restores keyboard input to a previously captured window so dictated text can be typed there.
 * Capture or CaptureWindow records a FocusSnapshot holding the top-level window, the focus and
 * caret handles of its GUI thread, and the caret rectangle. Restore later brings that window
 * forward and joins this thread's input to the target's thread. It then retries SetFocus on the
 * best inner handle and, if focus still looks wrong, clicks at the caret position before detaching
 * again. Format and Describe turn snapshots and handles into log text.
 */
using System.Runtime.InteropServices;

namespace MelveLia.Voice.Core.Insert;

public static class ForegroundTarget
{
    /// <summary>
    /// Passed to AllowSetForegroundWindow; -1 lets any process set the foreground window, not only
    /// one named process.
    /// </summary>
    private const int AsfwAny = -1;
    /// <summary>
    /// GetAncestor flag that asks for the root window, used to compare the top-level owners of two
    /// handles.
    /// </summary>
    private const uint GaRoot = 2;

    public static FocusSnapshot Capture()
    {
        return CaptureWindow(Native.GetForegroundWindow());
    }

    public static FocusSnapshot CaptureWindow(nint window)
    {
        // A zero handle yields the default snapshot, so every field, the window included, is zero
        // and Restore later returns false.
        if (window == IntPtr.Zero)
        {
            return default;
        }

        var tid = Native.GetWindowThreadProcessId(window, out _);
        // GetGUIThreadInfo requires cbSize to be set to the structure size before the call.
        var info = new Native.GuiThreadInfo { cbSize = (uint)Marshal.SizeOf<Native.GuiThreadInfo>() };
        if (!Native.GetGUIThreadInfo(tid, ref info))
        {
            // When thread info is unavailable the window is still kept, so Restore can bring it
            // forward and fall back to focusing the top-level handle itself.
            return new FocusSnapshot(window, IntPtr.Zero, IntPtr.Zero, 0, 0, 0, 0);
        }

        return new FocusSnapshot(
            window,
            info.hwndFocus,
            info.hwndCaret,
            info.rcCaret.left,
            info.rcCaret.top,
            info.rcCaret.right,
            info.rcCaret.bottom);
    }

    public static bool IsOwnProcess(nint hwnd)
    {
        if (hwnd == IntPtr.Zero)
        {
            return false;
        }

        Native.GetWindowThreadProcessId(hwnd, out var pid);
        return (int)pid == Environment.ProcessId;
    }

    public static string Format(FocusSnapshot snap)
    {
        return $"window={Describe(snap.Window)} focus={Describe(snap.Focus)} caret={Describe(snap.Caret)} " +
               $"rc={snap.CaretLeft},{snap.CaretTop}-{snap.CaretRight},{snap.CaretBottom}";
    }

    /// <summary>
    /// Zero prints as "0"; any other handle prints as hex plus its window class, for example
    /// 0x1A2B/Edit.
    /// </summary>
    public static string Describe(nint hwnd)
    {
        if (hwnd == IntPtr.Zero)
        {
            return "0";
        }

        return $"0x{hwnd.ToString("X")}/{ClassName(hwnd)}";
    }

    /// <summary>
    /// True only while the captured window still exists and is the current foreground window.
    /// </summary>
    public static bool IsForeground(FocusSnapshot snap)
    {
        return snap.Window != IntPtr.Zero &&
               Native.IsWindow(snap.Window) &&
               Native.GetForegroundWindow() == snap.Window;
    }

    public static bool Restore(FocusSnapshot snap)
    {
        if (snap.Window == IntPtr.Zero || !Native.IsWindow(snap.Window))
        {
            return false;
        }

        // our own panel has no caret to restore into, just put it back up front, no focus changes
        Native.GetWindowThreadProcessId(snap.Window, out var targetPid);
        // A zero process id means the window's owner could not be read, so restore gives up before
        // any attach or focus change.
        if (targetPid == 0)
        {
            return false;
        }

        // A window of this process is only brought to the front; no thread attach, SetFocus or
        // click is attempted for it.
        if ((int)targetPid == Environment.ProcessId)
        {
            if (Native.GetForegroundWindow() == snap.Window)
            {
                return true;
            }

            Native.AllowSetForegroundWindow(AsfwAny);
            Native.SetForegroundWindow(snap.Window);
            return Native.GetForegroundWindow() == snap.Window;
        }

        // Caret handle first, then focus handle, then the top-level window, each chosen only if it
        // is still a live window.
        var want = PreferInner(snap);
        // Joining this thread's input to the target's thread is what lets SetFocus act on another
        // thread's window. This returns false when both threads are the same or the target thread
        // is unknown, and then nothing is detached later.
        var attached = Attach(snap.Window);
        try
        {
            Native.AllowSetForegroundWindow(AsfwAny);
            Native.SetForegroundWindow(snap.Window);

            // never call SetFocus on a Chrome top-level, browsers keep DOM focus on child windows
            // only set focus when it is both not already right and we know a concrete inner hwnd
            var skipped = 0;
            // Handles with a browser top-level class are never given SetFocus. Otherwise SetFocus
            // is called only when the target thread's focus is not already the wanted handle, and
            // each check that finds it already correct increments skipped for the log.
            if (!IsBrowserTopLevel(want))
            {
                if (AlreadyHasFocus(want, CurrentFocus(snap.Window))) { skipped++; }
                else { TrySetFocus(want); }
            }

            // Short pause before a second identical attempt, so focus that moved while the window
            // was activating is corrected; skipped can reach 2 when both checks find focus already
            // right.
            Thread.Sleep(40);

            if (!IsBrowserTopLevel(want))
            {
                if (AlreadyHasFocus(want, CurrentFocus(snap.Window))) { skipped++; }
                else { TrySetFocus(want); }
            }

            var after = CurrentFocus(snap.Window);
            if (skipped > 0)
            {
                VoiceLog.Write($"SetFocus skipped={skipped} want={Describe(want)} after={Describe(after)}");
            }

            // The click fallback runs when focus is empty though a target was known, when focus
            // sits on a handle that was neither wanted nor captured, or when it sits on a combo
            // box, toolbar or similar class, even if that handle was the wanted one.
            if (NeedClick(want, after, snap))
            {
                VoiceLog.Write($"focus-mismatch want={Describe(want)} after={Describe(after)}");
                // Only a successful click gets the wait and a third SetFocus attempt; a skipped
                // click leaves after unchanged.
                if (ClickCaret(snap))
                {
                    Thread.Sleep(30);
                    TrySetFocus(want);
                    after = CurrentFocus(snap.Window);
                }

                // never overwrite a control we deliberately landed on
                if (FocusOnOtherControl(want, after, snap))
                {
                    VoiceLog.Write($"focus not restored want={Describe(want)} after={Describe(after)}");
                    return false;
                }
            }

            // Success is judged by foreground ownership alone, so empty focus after all attempts
            // still counts as restored.
            return Native.GetForegroundWindow() == snap.Window;
        }
        finally
        {
            // Detaches only when the attach above succeeded, and also when an exception leaves the
            // try block.
            if (attached)
            {
                Attach(snap.Window, attach: false);
            }
        }
    }

    /// <summary>
    /// The hwnd that should own input, not necessarily the top-level window.
    /// </summary>
    private static nint PreferInner(FocusSnapshot snap)
    {
        if (snap.Caret != IntPtr.Zero && Native.IsWindow(snap.Caret))
        {
            return snap.Caret;
        }

        if (snap.Focus != IntPtr.Zero && Native.IsWindow(snap.Focus))
        {
            return snap.Focus;
        }

        return snap.Window;
    }

    internal static bool AlreadyHasFocus(nint want, nint current)
    {
        return want != IntPtr.Zero && current == want;
    }

    /// <summary>
    /// True when focus is not already on a control we can type into after restore.
    /// </summary>
    private static bool NeedClick(nint want, nint after, FocusSnapshot snap)
    {
        // With no focused handle, a click is only worth trying when there was a handle to aim for.
        if (after == IntPtr.Zero)
        {
            return want != IntPtr.Zero;
        }

        // LooksLikeChrome forces a click even when after equals want, so a captured focus on a
        // combo box or toolbar is not accepted as a typing target.
        return (after != want && after != snap.Caret && after != snap.Focus) || LooksLikeChrome(after);
    }

    /// <summary>
    /// True when focus ended on a control we did not target, eg combobox or filter.
    /// </summary>
    internal static bool FocusOnOtherControl(nint want, nint after, FocusSnapshot snap)
    {
        // Zero focus is not treated as a wrong control; ending on the wanted, caret or focus
        // handle is accepted, and anything else is not.
        if (after == IntPtr.Zero)
        {
            return false;
        }

        if (after == want || after == snap.Caret || after == snap.Focus)
        {
            return false;
        }

        return true;
    }

    private static bool LooksLikeChrome(nint hwnd)
    {
        var cls = ClassName(hwnd);
        // Case-insensitive substring match, so any class name containing one of these words
        // counts, for example a custom class ending in Button.
        return cls.Contains("ComboBox", StringComparison.OrdinalIgnoreCase) ||
               cls.Contains("DropDown", StringComparison.OrdinalIgnoreCase) ||
               cls.Contains("Button", StringComparison.OrdinalIgnoreCase) ||
               cls.Contains("Toolbar", StringComparison.OrdinalIgnoreCase) ||
               cls.Contains("MenuBar", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsBrowserTopLevel(nint hwnd)
    {
        var cls = ClassName(hwnd);
        // Exact, case-insensitive class names; only these three mark a handle on which Restore
        // never calls SetFocus.
        return cls.Equals("Chrome_WidgetWin_1", StringComparison.OrdinalIgnoreCase) ||
               cls.Equals("Chrome_RenderWidgetHostHWND", StringComparison.OrdinalIgnoreCase) ||
               cls.Equals("MozillaWindowClass", StringComparison.OrdinalIgnoreCase);
    }

    private static void TrySetFocus(nint hwnd)
    {
        if (hwnd == IntPtr.Zero || !Native.IsWindow(hwnd))
        {
            return;
        }

        Native.SetFocus(hwnd);
    }

    /// <summary>
    /// Reads the focus handle of the window's GUI thread, or zero when the thread info cannot be
    /// read.
    /// </summary>
    private static nint CurrentFocus(nint window)
    {
        var tid = Native.GetWindowThreadProcessId(window, out _);
        var info = new Native.GuiThreadInfo { cbSize = (uint)Marshal.SizeOf<Native.GuiThreadInfo>() };
        if (!Native.GetGUIThreadInfo(tid, ref info))
        {
            return IntPtr.Zero;
        }

        return info.hwndFocus;
    }

    /// <summary>
    /// A point inside the caret rect, must land inside the window bounds.
    /// </summary>
    internal static (int x, int y)? CaretClickPoint(FocusSnapshot snap, int originX, int originY, ScreenRect bounds)
    {
        // Inverted rectangles are rejected; a zero-width or zero-height caret passes here and is
        // handled below.
        if (snap.CaretRight < snap.CaretLeft || snap.CaretBottom < snap.CaretTop)
        {
            return null;
        }

        // An all-zero rectangle, which CaptureWindow stores when thread info fails, gives no click
        // point.
        if (snap.CaretRight == 0 && snap.CaretBottom == 0 && snap.CaretLeft == 0 && snap.CaretTop == 0)
        {
            return null;
        }

        // The caret rectangle is in the caret window's client coordinates. A thin caret is offset
        // one pixel right and two down; otherwise the centre is used. For example, caret
        // 10,20-10,36 with client origin 100,200 gives dx 11 and dy 28, so the point is 111,228,
        // returned only if it lies inside the caret window's screen rectangle.
        var dx = snap.CaretLeft == snap.CaretRight ? snap.CaretLeft + 1 : (snap.CaretLeft + snap.CaretRight) / 2;
        var dy = snap.CaretTop == snap.CaretBottom ? snap.CaretTop + 2 : (snap.CaretTop + snap.CaretBottom) / 2;

        var px = originX + dx;
        var py = originY + dy;
        if (!bounds.Contains(px, py))
        {
            return null;
        }

        return (px, py);
    }

    private static bool ClickCaret(FocusSnapshot snap)
    {
        if (snap.Caret == IntPtr.Zero || !Native.IsWindow(snap.Caret))
        {
            VoiceLog.Write("focus-click skipped, no caret");
            return false;
        }

        var origin = new Native.Point();
        // ClientToScreen on point 0,0 yields the caret window's client origin in screen
        // coordinates; if either call fails, the handle is treated as gone.
        if (!Native.ClientToScreen(snap.Caret, ref origin) || !Native.GetWindowRect(snap.Caret, out var wr))
        {
            VoiceLog.Write("focus-click skipped, caret window gone");
            return false;
        }

        var point = CaretClickPoint(snap, origin.X, origin.Y, new ScreenRect(wr.left, wr.top, wr.right, wr.bottom));
        if (point is null)
        {
            VoiceLog.Write($"focus-click skipped, caret outside window rc={snap.CaretLeft},{snap.CaretTop}-{snap.CaretRight},{snap.CaretBottom}");
            return false;
        }

        var (px, py) = point.Value;

        // never park the click on another app or our own panel, verify the real window at that pixel
        var at = Native.WindowFromPoint(new Native.Point { X = px, Y = py });
        // The click proceeds only when the pixel's root window is the same as the captured
        // window's root, so an overlapping window of another app or of this app stops it.
        var atRoot = at == IntPtr.Zero ? IntPtr.Zero : Native.GetAncestor(at, GaRoot);
        if (atRoot == IntPtr.Zero || atRoot != Native.GetAncestor(snap.Window, GaRoot))
        {
            VoiceLog.Write($"focus-click skipped, point {px},{py} over {Describe(atRoot)}");
            return false;
        }

        VoiceLog.Write($"focus-click {px},{py}");

        // save the real mouse position and put it back, the user is actively moving it
        Native.GetCursorPos(out var saved);
        // Moving the cursor and then sending a left down and a left up makes one click at that
        // point before the saved position is put back.
        Native.SetCursorPos(px, py);
        Native.mouse_event(Native.MouseeventfLeftdown, 0, 0, 0, UIntPtr.Zero);
        Native.mouse_event(Native.MouseeventfLeftup, 0, 0, 0, UIntPtr.Zero);
        Native.SetCursorPos(saved.X, saved.Y);
        return true;
    }

    private static bool Attach(nint hwnd, bool attach = true)
    {
        var ours = Native.GetCurrentThreadId();
        var theirs = Native.GetWindowThreadProcessId(hwnd, out _);
        // Attaching a thread to itself or to an unknown thread is not attempted, and returning
        // false keeps Restore from detaching later.
        if (ours == theirs || theirs == 0)
        {
            return false;
        }

        return Native.AttachThreadInput(ours, theirs, attach);
    }

    private static string ClassName(nint hwnd)
    {
        return WindowClass.Name(hwnd);
    }

    private static class Native
    {
        public const uint MouseeventfLeftdown = 0x0002;
        public const uint MouseeventfLeftup = 0x0004;

        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern nint GetForegroundWindow();

        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern bool SetForegroundWindow(nint hWnd);

        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern bool IsWindow(nint hWnd);

        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern bool AllowSetForegroundWindow(int dwProcessId);

        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern nint SetFocus(nint hWnd);

        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern bool GetGUIThreadInfo(uint idThread, ref GuiThreadInfo pgui);

        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern bool GetWindowRect(nint hWnd, out Rect lpRect);

        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern bool GetCursorPos(out Point lpPoint);

        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern bool ClientToScreen(nint hWnd, ref Point lpPoint);

        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern nint WindowFromPoint(Point point);

        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern nint GetAncestor(nint hwnd, uint gaFlags);

        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern bool SetCursorPos(int x, int y);

        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern void mouse_event(uint dwFlags, uint dx, uint dy, uint dwData, nuint dwExtraInfo);

        [DllImport("kernel32.dll", ExactSpelling = true)]
        public static extern uint GetCurrentThreadId();

        /// <summary>
        /// Layout mirrors the native GUITHREADINFO, so field order and types must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct GuiThreadInfo
        {
            public uint cbSize;
            public uint flags;
            public nint hwndActive;
            public nint hwndFocus;
            public nint hwndCapture;
            public nint hwndMenuOwner;
            public nint hwndMoveSize;
            public nint hwndCaret;
            public Rect rcCaret;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct Point
        {
            public int X;
            public int Y;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct Rect
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }
    }
}
