/*
 * Decides whether the keyboard target of a foreground window is a password field, trying cheap
 * synchronous checks before slow accessibility queries. Probe picks one target handle and first
 * tries the UIA describe strings, the classic Edit password style bit and the MSAA protected
 * state. Only if those miss does it run UI Automation calls on short-lived MTA threads with hard
 * timeouts, and it runs descendant searches only for the listed browser or shell window classes.
 * The first check that hits records its reason in LastReason, and every probe is logged with its
 * elapsed time. A query that times out or throws counts as "not a password".
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace MelveLia.Voice.Core.Insert;

/// <summary>
/// Detects password fields from the foreground target snapshot (Win32 style bits first,
/// then bounded UIA / MSAA / descendant walks).
/// </summary>
public static class PasswordFocus
{
    /// <summary>
    /// Reason tag of the most recent Probe on any thread ("class", "edit-style", "msaa",
    /// "uia-focused", "msaa-child", "uia-descendant" or "no"), set just before Probe returns and
    /// echoed in its log line.
    /// </summary>
    public static string LastReason { get; private set; } = "no";

    /// <summary>
    /// GWL_STYLE index for GetWindowLongPtr; the ES_PASSWORD bit below is tested against the style
    /// it returns.
    /// </summary>
    private const int GwlStyle = -16;
    private const int EsPassword = 0x0020;
    private const int ChildIdSelf = 0;
    /// <summary>
    /// STATE_SYSTEM_PROTECTED, the MSAA state bit tested in StateIsProtected.
    /// </summary>
    private const int StateSystemProtected = unchecked((int)0x20000000);
    /// <summary>
    /// OBJID_CLIENT, asking AccessibleObjectFromWindow for the window's client-area object.
    /// </summary>
    private const uint ObjidClient = 0xFFFFFFFC;
    private const int MaxMsaaChildren = 64;
    /// <summary>
    /// A single-element UIA query waits 400 ms and a descendant search 750 ms, so the up to four
    /// UIA calls in one probe can wait about 2.3 s in all (400 + 400 + 750 + 750).
    /// </summary>
    private const int UiaCallTimeoutMs = 400;
    private const int UiaWalkTimeoutMs = 750;

    /// <summary>
    /// Interface id requested from AccessibleObjectFromWindow, so the returned object is an
    /// IAccessible.
    /// </summary>
    private static readonly Guid IidIAccessible =
        new("618736E0-3C3D-11CF-810C-00AA00389B71");

    /// <summary>
    /// Per-thread count of RunUia calls in the current Probe: reset when Probe starts and
    /// incremented on the probing thread, so LastUiaCalls read there is between 0 and 4.
    /// </summary>
    [ThreadStatic]
    private static int _uiaCalls;

    internal static int LastUiaCalls => _uiaCalls;

    public static bool IsPassword()
    {
        // A fresh capture is foreground by definition, so the global UIA focused element may be
        // consulted.
        var snap = ForegroundTarget.Capture();
        return Probe(snap.Focus, snap.Caret, snap.Window, globalFocus: true);
    }

    public static bool IsPassword(FocusSnapshot target)
    {
        // An empty snapshot has nothing to probe, so the live foreground is probed instead.
        if (target.IsEmpty)
            return IsPassword();
        // globalFocus holds only while the snapshot's window is still foreground, because
        // otherwise the globally focused element may belong to another window.
        return Probe(target.Focus, target.Caret, target.Window,
            ForegroundTarget.IsForeground(target));
    }

    /// <summary>
    /// Password-bit reads first; UIA.Focused only when <paramref name="globalFocus"/> is set,
    /// descendant walks only for browser / shell hosts.
    /// </summary>
    public static bool Probe(nint focus, nint caret, nint window, bool globalFocus = true)
    {
        var sw = Stopwatch.StartNew();
        _uiaCalls = 0;
        // The most specific handle wins: caret, then focus, then window. For example, caret 0 with
        // a nonzero focus probes the focus handle.
        var target = caret != 0 ? caret : focus != 0 ? focus : window;
        var targetClass = ClassName(target);
        // An empty string stands for "no separate window", and neither class helper treats an
        // empty name as a match.
        var windowClass = window != 0 && window != target ? ClassName(window) : "";
        // A WinForms or classic edit class on either handle turns off every UIA query below, not
        // only the descendant walks.
        var skipWalk = SkipDescendantWalk(targetClass) || SkipDescendantWalk(windowClass);
        try
        {
            // Password fields can identify themselves in the UIA describe strings;
            // no UIA walk needed for those.
            if (ClassLooksLikePassword(ForegroundTarget.Describe(focus),
                    ForegroundTarget.Describe(caret)))
            {
                LastReason = "class";
                return true;
            }
            if (EditStyleIsPassword(target))
            {
                LastReason = "edit-style";
                return true;
            }
            // The top-level window is checked as well, but only when it is a distinct handle.
            if (MsaaFocusIsProtected(target) || (window != 0 && window != target &&
                MsaaFocusIsProtected(window)))
            {
                LastReason = "msaa";
                return true;
            }
            // Everything past this point goes through UIA, and a zero target has no element to
            // query.
            if (skipWalk || target == 0)
            {
                LastReason = "no";
                return false;
            }
            if (UiaElementIsPassword(target))
            {
                LastReason = "uia-focused";
                return true;
            }
            // UIA.Focused: only the global focused element, with a hard timeout. Only
            // consulted while the probed window is still foreground (Probe's callers
            // pass IsForeground via IsPassword(target)); a left-over password field
            // elsewhere on screen must not block formatting a textbox we still hold.
            if (globalFocus && UiaFocusedIsPassword())
            {
                LastReason = "uia-focused";
                return true;
            }
            // Only browser or shell classes go on to the child-window and descendant searches,
            // which are the most expensive steps.
            if (!NeedsBrowserWalk(targetClass) && !NeedsBrowserWalk(windowClass))
            {
                LastReason = "no";
                return false;
            }
            // Enumerates the window's child windows, or the target's when no window handle was
            // given.
            if (MsaaProtectedInChildren(window != 0 ? window : target))
            {
                LastReason = "msaa-child";
                return true;
            }
            if (UiaDescendantPassword(target) ||
                (window != 0 && window != target && UiaDescendantPassword(window)))
            {
                LastReason = "uia-descendant";
                return true;
            }
            LastReason = "no";
            return false;
        }
        finally
        {
            // Runs on every return path after LastReason is set, so the log always carries the
            // returned reason; skip-walk=1 marks probes that stopped before any UIA call.
            VoiceLog.Write($"password-probe ms={sw.ElapsedMilliseconds} reason={LastReason}" +
                           (skipWalk ? " skip-walk=1" : ""));
        }
    }

    /// <summary>True when either UIA describe string mentions "password".</summary>
    public static bool ClassLooksLikePassword(string focusDescribe, string caretDescribe)
        => (focusDescribe + " " + caretDescribe).ToLowerInvariant().Contains("password", StringComparison.Ordinal);

    /// <summary>
    /// WinForms, classic Edit and RichEdit hosts: no descendant walks.
    /// </summary>
    public static bool SkipDescendantWalk(string className)
    {
        // An empty class, such as a window equal to the target, never disables the walks.
        if (string.IsNullOrEmpty(className))
            return false;
        if (className.StartsWith("WindowsForms", StringComparison.OrdinalIgnoreCase))
            return true;
        if (className.Equals("Edit", StringComparison.OrdinalIgnoreCase))
            return true;
        // Prefix matches ignore case, so for example "RichEdit20W" matches here.
        if (className.StartsWith("RichEdit", StringComparison.OrdinalIgnoreCase))
            return true;
        if (className.StartsWith("RICHEDIT", StringComparison.OrdinalIgnoreCase))
            return true;
        return false;
    }

    /// <summary>Browser / shell hosts where descendant walks can still find password fields.</summary>
    public static bool NeedsBrowserWalk(string className)
    {
        if (string.IsNullOrEmpty(className))
            return false;
        return className.Equals("Chrome_WidgetWin_1", StringComparison.OrdinalIgnoreCase)
               || className.Equals("Chrome_RenderWidgetHostHWND", StringComparison.OrdinalIgnoreCase)
               || className.Equals("MozillaWindowClass", StringComparison.OrdinalIgnoreCase)
               || className.Equals("Internet Explorer_Server", StringComparison.OrdinalIgnoreCase)
               || className.Equals("ApplicationFrameWindow", StringComparison.OrdinalIgnoreCase);
    }

    private static string ClassName(nint hwnd) => WindowClass.Name(hwnd);

    /// <summary>ES_PASSWORD is the synchronous GetWindowLongPtr bit on classic Edit.</summary>
    private static bool EditStyleIsPassword(nint hwnd)
    {
        if (hwnd == 0)
            return false;
        // Only the ES_PASSWORD bit is tested; widening to Int64 keeps the test the same for either
        // pointer size.
        var style = Native.GetWindowLongPtr(hwnd, GwlStyle).ToInt64();
        return (style & EsPassword) != 0;
    }

    private static bool UiaElementIsPassword(nint hwnd)
    {
        if (hwnd == 0)
            return false;
        return RunUia("uia-focused", () =>
        {
            // Queries the element behind this exact handle, whichever element holds global focus.
            var element = System.Windows.Automation.AutomationElement.FromHandle(hwnd);
            return element?.Current.IsPassword == true;
        }, UiaCallTimeoutMs);
    }

    /// <summary>
    /// Reads the globally focused element in whatever window owns it, which is why Probe guards
    /// this call with globalFocus.
    /// </summary>
    private static bool UiaFocusedIsPassword()
        => RunUia("uia-focused",
            () => System.Windows.Automation.AutomationElement.FocusedElement?.Current.IsPassword == true,
            UiaCallTimeoutMs);

    /// <summary>
    /// Browser shell: find a descendant that is a password field. Runs on a worker
    /// thread with a timeout.
    /// </summary>
    private static bool UiaDescendantPassword(nint hwnd)
    {
        if (hwnd == 0)
            return false;
        return RunUia("uia-descendant", () =>
        {
            var element = System.Windows.Automation.AutomationElement.FromHandle(hwnd);
            if (element is null)
                return false;
            // The root element is tested before its subtree is searched.
            if (element.Current.IsPassword)
                return true;
            // FindFirst returns the first descendant whose IsPassword property is true, and the
            // whole search shares the 750 ms limit.
            return element.FindFirst(
                       System.Windows.Automation.TreeScope.Descendants,
                       new System.Windows.Automation.PropertyCondition(
                           System.Windows.Automation.AutomationElement.IsPasswordProperty, true))
                   is not null;
        }, UiaWalkTimeoutMs);
    }

    /// <summary>
    /// UIA on a fresh MTA worker thread with a hard timeout.
    /// </summary>
    private static bool RunUia(string label, Func<bool> work, int timeoutMs)
    {
        // Counted on the caller's thread, where the ThreadStatic counter lives, not on the worker.
        _uiaCalls++;
        var hit = false;
        Exception? error = null;
        // The worker signals this in its finally block, so Wait returns as soon as the work ends,
        // whether it returned or threw.
        using var done = new ManualResetEventSlim(false);
        var thread = new Thread(() =>
        {
            try
            {
                hit = work();
            }
            catch (Exception ex)
            {
                error = ex;
            }
            finally
            {
                done.Set();
            }
        })
        {
            // As a background thread, a worker still blocked in UIA after a timeout does not hold
            // the process open.
            IsBackground = true,
            Name = $"password-{label}",
        };
        thread.SetApartmentState(ApartmentState.MTA);
        thread.Start();
        // On timeout the worker is not stopped; its later result is discarded and the check counts
        // as false.
        if (!done.Wait(timeoutMs))
        {
            VoiceLog.Write($"{label} password-check timed out");
            return false;
        }
        if (error is not null)
        {
            VoiceLog.Write($"{label} password-check", error);
            return false;
        }
        return hit;
    }

    /// <summary>Checks up to MaxMsaaChildren child windows for a protected MSAA focus.</summary>
    private static bool MsaaProtectedInChildren(nint hwnd)
    {
        if (hwnd == 0)
            return false;
        var hit = false;
        var n = 0;
        // Returning false stops the enumeration, either on a hit or once n reaches 64, since the
        // 64th child is checked and then n < 64 fails.
        Native.EnumChildWindows(hwnd, (h, _) =>
        {
            n++;
            if (MsaaFocusIsProtected(h))
            {
                hit = true;
                return false;
            }
            return n < MaxMsaaChildren;
        }, 0);
        return hit;
    }

    private static bool MsaaFocusIsProtected(nint hwnd)
    {
        if (hwnd == 0)
            return false;
        try
        {
            // Copied into a local because the import takes the IID by ref.
            var iid = IidIAccessible;
            var hr = Native.AccessibleObjectFromWindow(hwnd, ObjidClient, ref iid, out var obj);
            if (hr != 0 || obj is null)
                return false;
            // dynamic lets the IAccessible members be called late-bound through COM IDispatch.
            dynamic acc = obj;
            object? focus = null;
            try
            {
                focus = acc.accFocus;
            }
            catch (Exception)
            {
                // no focus reported; fall through to the self state
            }

            // An int focus is a child id of acc, so that child's state is read from acc.
            if (focus is int child)
                return StateIsProtected(acc, child);
            // An object focus is a separate accessible, so its own state is read with the self id.
            // A focus equal to obj goes straight to the self check.
            if (focus is not null && focus != obj)
            {
                try
                {
                    if (StateIsProtected(focus, ChildIdSelf))
                        return true;
                }
                catch (Exception)
                {
                    // some accessible objects reject the self-state query
                }
            }
            // Fallback: the protected state of the client object itself.
            return StateIsProtected(acc, ChildIdSelf);
        }
        catch (Exception ex)
        {
            VoiceLog.Write("msaa password-check", ex);
            return false;
        }
    }

    /// <summary>
    /// Reads accState for <paramref name="child"/> via get_accState, falling back to the
    /// indexed property, and tests the protected bit.
    /// </summary>
    private static bool StateIsProtected(object acc, object child)
    {
        dynamic dyn = acc;
        object state;
        // If both the method and the indexed property throw, the exception reaches the catch in
        // MsaaFocusIsProtected.
        try { state = dyn.get_accState(child); }
        catch (Exception) { state = dyn.accState[child]; }
        return (Convert.ToInt32(state) & StateSystemProtected) != 0;
    }

    private static class Native
    {
        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW", SetLastError = true)]
        public static extern nint GetWindowLongPtr(nint hWnd, int nIndex);

        [DllImport("oleacc.dll")]
        public static extern int AccessibleObjectFromWindow(
            nint hwnd,
            uint dwId,
            ref Guid riid,
            [MarshalAs(UnmanagedType.IUnknown)] out object ppvObject);

        [DllImport("user32.dll")]
        public static extern bool EnumChildWindows(nint hWnd, EnumProc lpEnumFunc, nint lParam);

        public delegate bool EnumProc(nint h, nint l);
    }
}
