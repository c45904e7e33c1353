/*
 * Keeps one notification-area icon per instance by calling the Windows shell directly.
 * EnsureWindow creates a hidden, zero-size owner window whose class is registered once per
 * process. Show loads the idle and recording icons and adds the icon with NIM_ADD. SetTip,
 * SetListening and ShowBalloon then modify that icon in place, but until Show succeeds they only
 * record state. Shell callbacks, the global hotkey and the taskbar-restart broadcast all arrive
 * through one static window procedure, which finds the owning instance in a handle-keyed table and
 * raises its events. After each add, a registry pass marks the executable's notification-area
 * entry as promoted.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using MelveLia.Voice.Core;
using Microsoft.Win32;

namespace MelveLia.Voice.App;

/// <summary>
/// Self-hosted notification-area icon via raw <c>Shell_NotifyIconW</c>.
///
/// Uses a normal visible <c>NIF_ICON</c> (not <c>NIF_STATE</c> +
/// <c>HIDDEN</c> — hidden icons stay in the overflow), explicit
/// <c>LoadImage</c> of the shipped .ico path, and a hidden owner
/// window.
///
/// <para>The callback pointer is pinned in a static delegate reference
/// (<see cref="WndProcKeepAlive"/>) so the garbage collector never frees
/// it while the window exists.</para>
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class AppTray : IDisposable
{
    private const string WindowClassName = "MelveLia.Voice.Tray.NotifyWindow";
    private const string DefaultTip = "MelveLia Voice";

    /// <summary>
    /// Win32 constants, structures and imports. cbSize fields are filled with Marshal.SizeOf of
    /// these managed layouts, so adding, removing or reordering fields changes the structure size
    /// the shell is given.
    /// </summary>
    private static class Native
    {
        public const uint NimAdd = 0x00000000;
        public const uint NimModify = 0x00000001;
        public const uint NimDelete = 0x00000002;
        public const uint NimSetversion = 0x00000004;
        public const uint NotifyIconVersion4 = 4;

        public const uint NifMessage = 0x00000001;
        public const uint NifIcon = 0x00000002;
        public const uint NifTip = 0x00000004;
        public const uint NifInfo = 0x00000010;
        public const uint NifShowTip = 0x00000080;

        public const uint NiifInfo = 0x00000001;

        public const uint ImageIcon = 1;
        public const uint LrLoadFromFile = 0x0010;
        public const int SmCxSmIcon = 49;
        public const int SmCySmIcon = 50;

        public const int SwHide = 0;

        public const uint WmNull = 0x0000;
        public const uint WmDestroy = 0x0002;
        public const uint WmHotkey = 0x0312;
        public const int HotkeyWidget = 1;
        public const uint ModControl = 0x0002;
        public const uint ModShift = 0x0004;
        public const uint ModNorepeat = 0x4000;
        public const uint VkSpace = 0x20;

        public const uint WmContextMenu = 0x007B;
        public const uint WmLButtonUp = 0x0202;
        public const uint WmRButtonUp = 0x0205;
        public const uint WmApp = 0x8000;
        /// <summary>
        /// Private callback message (0x8001) that the shell sends to the owner window for mouse and
        /// keyboard activity on the icon; HandleMessage matches it.
        /// </summary>
        public const uint WmTrayIcon = WmApp + 0x1;
        public const uint WmUser = 0x0400;
        /// <summary>
        /// NIN_SELECT is 0x0400 and NIN_KEYSELECT is 0x0401; both count as a left click in
        /// HandleMessage.
        /// </summary>
        public const uint NinSelect = WmUser + 0;
        public const uint NinKeySelect = WmUser + 1;

        public const uint WsPopup = 0x80000000;
        public const uint WsExToolwindow = 0x00000080;
        public const uint WsExNoActivate = 0x08000000;

        public const int ErrorClassAlreadyExists = 1410;
        public const uint MsgfltAllow = 1;

        public static readonly IntPtr IdiApplication = 32512;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct NotifyIconData
        {
            public int cbSize;
            public IntPtr hWnd;
            public uint uID;
            public uint uFlags;
            public uint uCallbackMessage;
            public IntPtr hIcon;
            /// <summary>
            /// The 128-character buffer is why BuildData clips the tip to 127 characters, leaving
            /// room for the terminator.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szTip;
            public uint dwState;
            public uint dwStateMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string szInfo;
            public uint uTimeout;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string szInfoTitle;
            public uint dwInfoFlags;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool Shell_NotifyIcon(uint dwMessage, ref NotifyIconData lpData);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr ExtractIcon(IntPtr hInst, string lpszExeFileName, int nIconIndex);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern ushort RegisterClassEx(ref WndClassEx lpwcx);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr CreateWindowEx(
            uint dwExStyle,
            string lpClassName,
            string lpWindowName,
            uint dwStyle,
            int x,
            int y,
            int nWidth,
            int nHeight,
            IntPtr hWndParent,
            IntPtr hMenu,
            IntPtr hInstance,
            IntPtr lpParam);

        [DllImport("user32.dll")]
        public static extern bool DestroyWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr DefWindowProc(IntPtr hWnd, uint uMsg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr LoadIcon(IntPtr hInstance, IntPtr lpIconName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr LoadImage(IntPtr hInst, string name, uint type, int cx, int cy, uint fuLoad);

        [DllImport("user32.dll")]
        public static extern int GetSystemMetrics(int nIndex);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern uint RegisterWindowMessage(string lpString);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool ChangeWindowMessageFilterEx(
            IntPtr hWnd,
            uint message,
            uint action,
            IntPtr pChangeFilterStruct);

        [StructLayout(LayoutKind.Sequential)]
        public struct NOTIFYICONIDENTIFIER
        {
            public uint cbSize;
            public IntPtr hWnd;
            public uint uID;
            public Guid guidItem;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        [DllImport("shell32.dll")]
        public static extern int Shell_NotifyIconGetRect(
            ref NOTIFYICONIDENTIFIER identifier,
            out RECT iconLocation);

        [DllImport("user32.dll")]
        public static extern bool DestroyIcon(IntPtr hIcon);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr GetModuleHandle(string lpModuleName);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WndClassEx
        {
            public uint cbSize;
            public uint style;
            public IntPtr lpfnWndProc;
            public int cbClsExtra;
            public int cbWndExtra;
            public IntPtr hInstance;
            public IntPtr hIcon;
            public IntPtr hCursor;
            public IntPtr hbrBackground;
            public string lpszMenuName;
            public string lpszClassName;
            public IntPtr hIconSm;
        }

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        public delegate IntPtr WndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
    }

    /// <summary>
    /// Paired with _hwnd, this identifies the icon in every Shell_NotifyIcon call and in
    /// Shell_NotifyIconGetRect.
    /// </summary>
    private readonly uint _iconId;
    private string _tip;
    private nint _hwnd;
    private nint _icon;          // current icon handle (idle or recording)
    private nint _iconIdle;
    private nint _iconHot;
    /// <summary>
    /// True when the handle came from LoadImage or ExtractIcon and Dispose must destroy it; false
    /// for the shared stock icon.
    /// </summary>
    private bool _ownsIdle;
    private bool _ownsHot;
    /// <summary>
    /// _listening is kept even before Show, so the first add picks the right icon. _visible records
    /// that NIM_ADD succeeded and gates every later NIM_MODIFY.
    /// </summary>
    private bool _listening;
    private bool _visible;
    private bool _disposed;

    /// <summary>
    /// Id of the registered TaskbarCreated message, shared by all instances; while it is 0, the
    /// message-filter step and the re-add are skipped.
    /// </summary>
    private static uint _taskbarCreated;

    public AppTray(string? tip = null)
    {
        // A tip of "  Ready  " is stored as "Ready"; a null or blank tip falls back to DefaultTip.
        _tip = string.IsNullOrWhiteSpace(tip) ? DefaultTip : tip.Trim();
        // _nextIconId starts at 1 and is pre-incremented, so the first tray gets uID 2 and the
        // next gets 3.
        _iconId = (uint)Interlocked.Increment(ref _nextIconId);
    }

    /// <summary>
    /// Held in a static field, so the delegate behind the native function pointer stays reachable
    /// for the life of the process.
    /// </summary>
    private static readonly Native.WndProc WndProcKeepAlive = StaticWndProc;
    /// <summary>
    /// Maps window handles to instances for StaticWndProc. Code locks on the dictionary itself
    /// because the window procedure, EnsureWindow and Dispose all use it.
    /// </summary>
    private static readonly Dictionary<IntPtr, AppTray> Windows = new();
    private static int _nextIconId = 1;
    private static bool _classRegistered;
    private static IntPtr _wndProcPtr;

    /// <summary>Fired on left click or icon selection.</summary>
    public event EventHandler? LeftClicked;

    /// <summary>Fired on right click or context menu request.</summary>
    public event EventHandler? RightClicked;

    /// <summary>Fired on Ctrl+Shift+Space anywhere.</summary>
    public event EventHandler? WidgetHotkey;

    public void Show()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Repeat calls do nothing. The TaskbarCreated handler clears _visible first so that this
        // check lets a fresh add through.
        if (_visible)
        {
            return;
        }

        EnsureWindow();

        // Icons are loaded once and reused when the icon is added again after a TaskbarCreated
        // broadcast.
        if (_iconIdle == IntPtr.Zero)
        {
            _iconIdle = LoadNamedIcon("voice.ico", out _ownsIdle);
        }

        if (_iconHot == IntPtr.Zero)
        {
            _iconHot = LoadNamedIcon("voice-recording.ico", out _ownsHot);
        }

        // Uses the idle icon when not listening, or when the recording icon failed to load.
        _icon = _listening && _iconHot != IntPtr.Zero ? _iconHot : _iconIdle;

        VoiceLog.Write($"tray hwnd=0x{_hwnd.ToString("X")} icon=0x{_icon.ToString("X")} uid={_iconId}");

        var data = BuildData();
        // On failure _visible stays false, so a later Show tries the add again.
        if (!Native.Shell_NotifyIcon(Native.NimAdd, ref data))
        {
            int err = Marshal.GetLastWin32Error();
            VoiceLog.WriteWin32("NIM_ADD failed", err);
            throw new Win32Exception(err, "Shell_NotifyIcon NIM_ADD failed.");
        }

        _visible = true;

        // Diagnostic: where the shell actually drew the icon (0,0,0,0
        // means the shell ignored it and it is in the overflow).
        Native.NOTIFYICONIDENTIFIER identifier = new()
        {
            cbSize = (uint)Marshal.SizeOf<Native.NOTIFYICONIDENTIFIER>(),
            hWnd = _hwnd,
            uID = _iconId,
        };
        int hr = Native.Shell_NotifyIconGetRect(ref identifier, out Native.RECT rect);
        VoiceLog.Write($"NIM_ADD ok getrect hr=0x{hr.ToString("X")} rect={rect.left},{rect.top}-{rect.right},{rect.bottom}");
        // Promotes now, then again 800 ms later on a pool thread, because the registry entry may
        // only appear after the shell has processed the add.
        PromoteInNotificationArea();
        ThreadPool.QueueUserWorkItem(_ =>
        {
            Thread.Sleep(800);
            PromoteInNotificationArea();
        });
    }

    public void SetTip(string tip)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        string normalized = string.IsNullOrWhiteSpace(tip) ? DefaultTip : tip.Trim();
        // Unchanged text skips the shell call. A new tip is stored even while hidden, and
        // BuildData sends it with the next add.
        if (normalized == _tip)
        {
            return;
        }

        _tip = normalized;
        if (!_visible || _hwnd == IntPtr.Zero)
        {
            return;
        }

        var data = BuildData();
        // Narrowed to NIF_TIP, so the shell updates only the text and leaves the icon and callback
        // message as they are.
        data.uFlags = Native.NifTip;
        Native.Shell_NotifyIcon(Native.NimModify, ref data);
    }

    /// <summary>Swap to the red recording icon while the mic is live.</summary>
    public void SetListening(bool listening)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_listening == listening)
        {
            return;
        }

        _listening = listening;
        // With listening=true and a loaded recording icon, this picks _iconHot. Before Show both
        // handles are zero, so next falls back to _icon (also zero) and Show chooses later from
        // _listening.
        nint next = listening && _iconHot != IntPtr.Zero ? _iconHot : _iconIdle;
        if (next == IntPtr.Zero)
        {
            next = _icon;
        }

        _icon = next;

        if (!_visible || _hwnd == IntPtr.Zero)
        {
            return;
        }

        var data = BuildData();
        // NIF_TIP is sent along with NIF_ICON, so the current tip goes out together with the icon
        // swap.
        data.uFlags = Native.NifIcon | Native.NifTip;
        Native.Shell_NotifyIcon(Native.NimModify, ref data);
        VoiceLog.Write($"tray listening={listening}");
    }

    public void ShowBalloon(string title, string body)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_visible || _hwnd == IntPtr.Zero)
        {
            return;
        }

        var data = BuildData();
        // NIF_INFO is added on top of the default flags, so the icon and tip are resent along with
        // the balloon.
        data.uFlags |= Native.NifInfo;
        data.szInfoTitle = Clip(title, 63);
        // A blank body reuses the title as the balloon text. Title and text are cut to 63 and 255
        // characters, fitting the 64- and 256-character buffers with their terminators.
        data.szInfo = Clip(string.IsNullOrWhiteSpace(body) ? title : body, 255);
        data.dwInfoFlags = Native.NiifInfo;
        Native.Shell_NotifyIcon(Native.NimModify, ref data);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Deleting the icon needs the window handle, which is still valid at this point.
        RemoveIcon();

        if (_ownsIdle && _iconIdle != IntPtr.Zero)
        {
            Native.DestroyIcon(_iconIdle);
        }

        // The inequality check prevents destroying the same handle twice if both fields hold it.
        if (_ownsHot && _iconHot != IntPtr.Zero && _iconHot != _iconIdle)
        {
            Native.DestroyIcon(_iconHot);
        }

        _icon = IntPtr.Zero;
        _iconIdle = IntPtr.Zero;
        _iconHot = IntPtr.Zero;
        _ownsIdle = false;
        _ownsHot = false;

        if (_hwnd != IntPtr.Zero)
        {
            Native.UnregisterHotKey(_hwnd, Native.HotkeyWidget);
            // The handle leaves the table before DestroyWindow, so the WM_DESTROY for it goes to
            // DefWindowProc, not HandleMessage.
            lock (Windows)
            {
                Windows.Remove(_hwnd);
            }

            Native.DestroyWindow(_hwnd);
            _hwnd = IntPtr.Zero;
        }
    }

    private void EnsureWindow()
    {
        if (_hwnd != IntPtr.Zero)
        {
            return;
        }

        // A null name gives the handle of the process executable, used as both the class and the
        // window instance.
        IntPtr module = Native.GetModuleHandle(null);

        lock (Windows)
        {
            // The class is registered once per process under the table lock. Error 1410 (class
            // already exists) is accepted, so an existing class of this name is reused instead of
            // causing a throw.
            if (!_classRegistered)
            {
                _wndProcPtr = Marshal.GetFunctionPointerForDelegate(WndProcKeepAlive);

                Native.WndClassEx wc = new()
                {
                    cbSize = (uint)Marshal.SizeOf<Native.WndClassEx>(),
                    lpfnWndProc = _wndProcPtr,
                    hInstance = module,
                    lpszClassName = WindowClassName,
                };

                if (Native.RegisterClassEx(ref wc) == 0)
                {
                    int err = Marshal.GetLastWin32Error();
                    if (err != Native.ErrorClassAlreadyExists)
                    {
                        throw new Win32Exception(err, "RegisterClassEx failed for the MelveLia Voice tray window.");
                    }
                }

                _classRegistered = true;
            }
        }

        // A zero-size WS_POPUP window that is never shown. WS_EX_TOOLWINDOW keeps it off the
        // taskbar and WS_EX_NOACTIVATE stops it from taking focus; it only receives the tray,
        // hotkey and broadcast messages.
        _hwnd = Native.CreateWindowEx(
            Native.WsExNoActivate | Native.WsExToolwindow,
            WindowClassName,
            "MelveLiaVoiceTray",
            Native.WsPopup,
            0,
            0,
            0,
            0,
            IntPtr.Zero,
            IntPtr.Zero,
            module,
            IntPtr.Zero);

        if (_hwnd == IntPtr.Zero)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateWindowEx failed for the MelveLia Voice tray window.");
        }

        // RegisterWindowMessage returns the same id for the same string across the session, so it
        // is fetched once and compared in HandleMessage.
        if (_taskbarCreated == 0)
        {
            _taskbarCreated = Native.RegisterWindowMessage("TaskbarCreated");
        }

        // Lets the broadcast pass the user-interface privilege message filter, which can block it
        // when the process runs elevated.
        if (_taskbarCreated != 0)
        {
            Native.ChangeWindowMessageFilterEx(_hwnd, _taskbarCreated, Native.MsgfltAllow, IntPtr.Zero);
        }

        // The window is mapped only after creation, so messages sent during CreateWindowEx get
        // default processing.
        lock (Windows)
        {
            Windows[_hwnd] = this;
        }

        // Ctrl+Shift+Space is registered system-wide, and MOD_NOREPEAT stops a held key from
        // firing repeatedly. A failure is only logged, so the tray works without the hotkey.
        if (!Native.RegisterHotKey(
                _hwnd,
                Native.HotkeyWidget,
                Native.ModControl | Native.ModShift | Native.ModNorepeat,
                Native.VkSpace))
        {
            VoiceLog.WriteWin32("RegisterHotKey Ctrl+Shift+Space failed", Marshal.GetLastWin32Error());
        }
        else
        {
            VoiceLog.Write("hotkey Ctrl+Shift+Space registered");
        }

        VoiceLog.Write($"tray window created hwnd=0x{_hwnd.ToString("X")} taskbarCreated={_taskbarCreated}");
    }

    /// <summary>
    /// Builds the full add/modify payload from the current state, and callers narrow or extend
    /// uFlags. The info strings are empty, so no balloon appears unless ShowBalloon fills them.
    /// </summary>
    private Native.NotifyIconData BuildData()
    {
        // No NIF_STATE: the icon is always added as a normal visible icon.
        return new Native.NotifyIconData
        {
            cbSize = Marshal.SizeOf<Native.NotifyIconData>(),
            hWnd = _hwnd,
            uID = _iconId,
            uFlags = Native.NifMessage | Native.NifIcon | Native.NifTip,
            uCallbackMessage = Native.WmTrayIcon,
            hIcon = _icon,
            szTip = Clip(_tip, 127),
            szInfo = "",
            szInfoTitle = "",
        };
    }

    private void RemoveIcon()
    {
        // When the icon was never added or the window is gone, there is nothing to delete, but
        // _visible is still cleared.
        if (!_visible || _hwnd == IntPtr.Zero)
        {
            _visible = false;
            return;
        }

        var data = BuildData();
        Native.Shell_NotifyIcon(Native.NimDelete, ref data);
        _visible = false;
        VoiceLog.Write("NIM_DELETE");
    }

    /// <summary>
    /// One window procedure serves every instance, reached through the registered function pointer;
    /// handles not in the table get default processing.
    /// </summary>
    private static nint StaticWndProc(nint hWnd, uint msg, nint wParam, nint lParam)
    {
        AppTray? owner;
        lock (Windows)
        {
            Windows.TryGetValue(hWnd, out owner);
        }

        if (owner is null)
        {
            return Native.DefWindowProc(hWnd, msg, wParam, lParam);
        }

        return owner.HandleMessage(hWnd, msg, wParam, lParam);
    }

    private nint HandleMessage(nint hWnd, uint msg, nint wParam, nint lParam)
    {
        // Sent when Explorer restarts and the old icon is gone. _visible is cleared to get past
        // Show's early return, and exceptions are logged because they must not escape a window
        // procedure.
        if (_taskbarCreated != 0 && msg == _taskbarCreated)
        {
            VoiceLog.Write("TaskbarCreated — re-adding icon");
            _visible = false;
            try
            {
                Show();
            }
            catch (Exception ex)
            {
                VoiceLog.Write("tray re-add failed", ex);
            }

            return IntPtr.Zero;
        }

        if (msg == Native.WmTrayIcon)
        {
            // The low 32 bits of lParam hold the notification code that is compared below.
            uint eventId = unchecked((uint)(long)lParam);

            // NIN_SELECT/KEYSELECT/LBUTTONUP => left;
            // CONTEXTMENU/RBUTTONUP => right.
            bool left = eventId is Native.WmLButtonUp
                || eventId is Native.NinSelect or Native.NinKeySelect;

            bool right = eventId is Native.WmContextMenu or Native.WmRButtonUp;

            // Codes in neither set, such as mouse moves, raise no event but still return 0.
            if (left)
            {
                LeftClicked?.Invoke(this, EventArgs.Empty);
            }
            else if (right)
            {
                RightClicked?.Invoke(this, EventArgs.Empty);
            }

            return IntPtr.Zero;
        }

        // Only the id registered in EnsureWindow is handled here; other hotkeys fall through to
        // DefWindowProc.
        if (msg == Native.WmHotkey && wParam == Native.HotkeyWidget)
        {
            WidgetHotkey?.Invoke(this, EventArgs.Empty);
            return IntPtr.Zero;
        }

        // Reached only while the handle is still mapped, that is, when the window is destroyed
        // outside Dispose; the icon is removed while the handle is valid.
        if (msg == Native.WmDestroy)
        {
            RemoveIcon();
            return IntPtr.Zero;
        }

        return Native.DefWindowProc(hWnd, msg, wParam, lParam);
    }

    /// <summary>
    /// Returns a handle from the first source that works: LoadImage of the copied file at
    /// small-icon size, ExtractIcon of that file, ExtractIcon of the running executable, then the
    /// stock application icon.
    /// </summary>
    private static nint LoadNamedIcon(string fileName, out bool ownsIcon)
    {
        // Copy to LocalAppData first: file paths under Apps-and-
        // services AppX read-only dirs can confuse the Shell icon manager.
        string? path = StableIcoPath(fileName);

        VoiceLog.Write($"tray ico path={path} exists={File.Exists(path ?? "")}");

        if (path is not null)
        {
            int cx = Native.GetSystemMetrics(Native.SmCxSmIcon);
            int cy = Native.GetSystemMetrics(Native.SmCySmIcon);
            // GetSystemMetrics returns 0 on failure, and 16x16 is used in that case.
            if (cx <= 0)
            {
                cx = 16;
            }

            if (cy <= 0)
            {
                cy = 16;
            }

            nint hIcon = Native.LoadImage(
                0, // IntPtr.Zero
                path,
                Native.ImageIcon,
                cx,
                cy,
                Native.LrLoadFromFile);

            VoiceLog.Write($"LoadImage ico=0x{hIcon.ToString("X")} {cx}x{cy}");

            if (hIcon != 0)
            {
                ownsIcon = true;
                return hIcon;
            }

            // Fallback: first icon group in the file.
            nint fromFile = Native.ExtractIcon(Native.GetModuleHandle(null), path, 0);
            // The code treats both 0 and 1 as "no icon" and moves on to the next source.
            if (fromFile != 0 && fromFile != 1)
            {
                ownsIcon = true;
                return fromFile;
            }
        }

        // Reached when the asset is missing or neither load from the file produced an icon.
        string? exe = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(exe))
        {
            nint fromExe = Native.ExtractIcon(Native.GetModuleHandle(null), exe, 0);
            VoiceLog.Write($"ExtractIcon exe=0x{fromExe.ToString("X")}");
            if (fromExe != 0 && fromExe != 1)
            {
                ownsIcon = true;
                return fromExe;
            }
        }

        // The stock icon is shared by the system, so ownsIcon is false and Dispose does not
        // destroy it.
        ownsIcon = false;
        nint stock = Native.LoadIcon(0, Native.IdiApplication);
        VoiceLog.Write($"LoadIcon IDI_APPLICATION=0x{stock.ToString("X")}");
        return stock;
    }

    /// <summary>
    /// Returns the per-user copy of Assets\fileName, null when the asset does not exist, or the
    /// asset path itself when copying fails.
    /// </summary>
    private static string? StableIcoPath(string fileName)
    {
        string source = Path.Combine(AppContext.BaseDirectory, "Assets", fileName);
        if (!File.Exists(source))
        {
            return null;
        }

        try
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MelveLia",
                "Voice");
            Directory.CreateDirectory(dir);
            string dest = Path.Combine(dir, fileName);
            // Copies when the per-user copy is missing or older. An asset rewritten after the last
            // copy replaces it, while an unchanged asset is not copied again.
            if (!File.Exists(dest) || File.GetLastWriteTimeUtc(source) > File.GetLastWriteTimeUtc(dest))
            {
                File.Copy(source, dest, overwrite: true);
            }

            return dest;
        }
        catch (Exception)
        {
            // Any I/O or permission error here falls back to loading the icon from the install
            // folder.
            return source;
        }
    }

    /// <summary>
    /// Windows 11 boots new tray icons in the hidden overflow unless the
    /// per-app <c>ExecutablePath</c> key under
    /// <c>Control Panel\NotifyIconSettings</c> has <c>IsPromoted=1</c>.
    /// That key is created when the shell first sees the icon, so we
    /// promote it right after <c>NIM_ADD</c>. Keys hold full paths, so
    /// match by exe name suffix as well as equality with
    /// <c>Environment.ProcessPath</c>.
    /// </summary>
    private static void PromoteInNotificationArea()
    {
        // Runs on both the UI thread and a pool thread. Every exception is logged and swallowed,
        // so a promotion problem never reaches Show.
        try
        {
            string? exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe))
            {
                return;
            }

            using RegistryKey? root = Registry.CurrentUser.OpenSubKey(
                @"Control Panel\NotifyIconSettings",
                writable: true);
            if (root is null)
            {
                VoiceLog.Write("tray promote: NotifyIconSettings missing");
                return;
            }

            int matched = 0;
            int changed = 0;

            foreach (string subName in root.GetSubKeyNames())
            {
                using RegistryKey? sub = root.OpenSubKey(subName, writable: true);
                if (sub is null)
                {
                    continue;
                }

                if (sub.GetValue("ExecutablePath") is not string executable)
                {
                    continue;
                }

                // Either check is enough: an entry matches on the exact process path or on a path
                // ending in the app's executable name.
                if (!executable.Equals(exe, StringComparison.OrdinalIgnoreCase)
                    && !executable.EndsWith(
                        "MelveLia.Voice.App.exe",
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                matched++;
                object? current = sub.GetValue("IsPromoted");
                // An existing DWORD 1 is counted as matched but not rewritten; any other value or
                // type is overwritten with DWORD 1 and counted as changed.
                if (current is int c && c == 1)
                {
                    continue;
                }

                sub.SetValue("IsPromoted", 1, RegistryValueKind.DWord);
                changed++;
            }

            // Zero matches usually means the shell has not yet written an entry, which the delayed
            // second pass from Show can pick up.
            if (matched == 0)
            {
                VoiceLog.Write($"tray promote: no NotifyIconSettings key for {exe}");
            }
            else
            {
                VoiceLog.Write($"tray promoted keys={matched} changed={changed}");
            }
        }
        catch (Exception ex)
        {
            VoiceLog.Write("tray promote failed", ex);
        }
    }

    /// <summary>
    /// Null or empty becomes "". Longer strings keep their first max characters, so a 200-character
    /// tip clipped to 127 keeps characters 0 through 126.
    /// </summary>
    private static string Clip(string? value, int max)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }

        return value.Length <= max ? value : value[..max];
    }
}
