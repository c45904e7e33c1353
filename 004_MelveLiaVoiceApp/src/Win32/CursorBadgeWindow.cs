using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using MelveLia.Voice.Core;
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.Insert;
using MelveLia.Voice.Core.Session;
using Microsoft.UI.Dispatching;
using Microsoft.Win32;

namespace MelveLia.Voice.App.Win32;

/// <summary>The tiny status rendering at the pointer: the brand mark, or a quiet state glyph.</summary>
/// <remarks>
/// A layered, click-through window the size of its own pixels — nothing backs it, so nothing
/// opaque can ever sit over the pointer. The mark's pixels come from <see cref="CursorBadgeArt"/>
/// verbatim, and the window itself is given no region.
/// </remarks>
[SupportedOSPlatform("windows10.0.17763.0")]
internal sealed class CursorBadgeWindow : IDisposable
{
    /// <summary>
    /// Every badge window is created from this one class name, so the class is registered at most
    /// once per process and is never unregistered.
    /// </summary>
    private const string WindowClassName = "MelveLia.Voice.CursorBadge";
    /// <summary>
    /// This is process-wide and not per instance. It is set once registration has succeeded or the
    /// class already existed, so a second badge window skips RegisterClassEx.
    /// </summary>
    private static bool _classRegistered;

    /// <summary>Keeps the window-proc delegate alive for the whole process: the CLR roots native
    /// calls, but a class whose proc can be collected while windows still use it is not worth
    /// the risk, and one static delegate per process costs nothing.</summary>
    private static readonly Native.WndProc WndProcKeepAlive = StaticWndProc;

    private readonly DispatcherQueue _ui;
    private readonly VoiceSession _session;
    private readonly CursorBadgeTracker _tracker = new();
    private readonly DispatcherQueueTimer _timer;

    private nint _hwnd;
    private nint _memDc;
    private nint _bitmap;
    private nint _bits;
    private int _size;
    private uint[] _pixels = Array.Empty<uint>();
    private CursorBadgeSpot _spot = CursorBadgePlacement.DefaultSpot;
    private double _pointerScale = 1.0;
    private bool _enabled;
    private bool _disposed;

    // The monitor the last logged placement was on and the last error, so the log gets a line
    // per display change or failure rather than one per frame.
    private nint _logMonitor;
    private int _logErr;

    public CursorBadgeWindow(DispatcherQueue ui, VoiceSession session)
    {
        _ui = ui;
        _session = session;
        ReadConfig();

        _timer = ui.CreateTimer();
        _timer.Interval = TimeSpan.FromMilliseconds(16);
        _timer.Tick += (_, _) => Frame();
        _session.StateChanged += OnStateChanged;
        VoiceConfig.Changed += OnConfigChanged;
    }

    /// <summary>The overlay window handle.</summary>
    internal nint Hwnd => _hwnd;

    private void OnStateChanged(object? sender, EventArgs e)
    {
        // The shared state can move on an audio/hotkey/speech thread, but nothing draws there: the
        // state is captured here and applied on the UI dispatcher queue.
        var state = _session.State;
        UiQueue.Post(_ui, () => Observe(state));
    }

    private void OnConfigChanged(object? sender, EventArgs e)
    {
        UiQueue.Post(_ui, () =>
        {
            // Disposal can run between the post and this callback, and the window must not be
            // shown again after that.
            if (_disposed) return;
            ReadConfig();
            if (!_enabled)
            {
                Hide();
                return;
            }

            // Re-read the shared state here so the badge matches it after a settings change.
            Observe(_session.State);
        });
    }

    /// <summary>Applies an observed state and decides the overlay's visibility from it. Runs only
    /// on the UI dispatcher queue.</summary>
    private void Observe(VoiceSessionState state)
    {
        if (_disposed) return;
        // The settings are reloaded on every state change, so the badge always reflects the
        // current setting even if a config event was missed.
        ReadConfig();
        // The tracker gets its own tick count, which ties the timing of looks to the moment the
        // state was observed on the UI queue.
        var look = _tracker.Observe(state, Environment.TickCount64);
        if (!_enabled || look == CursorBadgeLook.Hidden) Hide();
        else Show();
    }

    private void ReadConfig()
    {
        var cfg = VoiceConfig.Load();
        _enabled = cfg.CursorBadge;
        _spot = CursorBadgePlacement.ParseSpot(cfg.CursorBadgeSpot);
    }

    private void Show()
    {
        // Show is idempotent, and repeated Observe calls while the badge is visible do nothing.
        if (_shown) return;
        try
        {
            // The pointer size is read once per show, so a change in pointer size takes effect at
            // the next show and not in the middle of a show.
            EnsureWindow();
            _pointerScale = ReadPointerScale();
            _level = 0;
            _logMonitor = nint.Zero;
            // This is set before Frame(), because Frame returns immediately while _shown is false.
            _shown = true;
            // The first frame is drawn before SWP_SHOWWINDOW, so the window never appears with
            // stale pixels or at its 1x1 creation size.
            Frame();
            Native.SetWindowPos(_hwnd, Native.HwndTopmost, 0, 0, 0, 0,
                Native.SwpNoSize | Native.SwpNoMove | Native.SwpNoActivate | Native.SwpShowWindow);
            _timer.Start();
        }
        catch (Exception ex)
        {
            // If anything here throws, the badge stays marked hidden so that a later Observe tries
            // again. The timer may not have started yet.
            _shown = false;
            VoiceLog.Write("cursor badge show", ex);
        }
    }

    private void Hide()
    {
        if (!_shown) return;
        _shown = false;
        _timer.Stop();
        if (_hwnd != nint.Zero) Native.ShowWindow(_hwnd, Native.SwHide);
    }

    private bool _shown;
    private double _level;
    private int _tick;

    private void Frame()
    {
        // A tick that is already queued can still arrive after Hide or Dispose. This guard keeps
        // it from drawing.
        if (!_shown || _hwnd == nint.Zero) return;
        var now = Environment.TickCount64;
        var look = _tracker.Look(now);
        if (!_enabled || look == CursorBadgeLook.Hidden)
        {
            Hide();
            return;
        }

        // If the pointer position or monitor cannot be read, this frame is skipped and the window
        // keeps its last image.
        if (!Native.GetCursorPos(out var pt)) return;
        var monitor = Native.MonitorFromPoint(pt, Native.MonitorDefaultToNearest);
        var mi = new Native.MonitorInfo { cbSize = Marshal.SizeOf<Native.MonitorInfo>() };
        if (!Native.GetMonitorInfo(monitor, ref mi)) return;

        // Per-monitor DPI keeps the badge physically the same size on scaled displays. Where
        // GetDpiForMonitor fails, default to 1x.
        var scale = 1.0;
        // DPI type 0 is the effective DPI. For example, 144 dpi gives a scale of 1.5, and a
        // nonzero HRESULT or a zero DPI leaves the scale at 1.0.
        if (Native.GetDpiForMonitor(monitor, 0, out var dpi, out _) == 0 && dpi > 0)
            scale = dpi / 96.0;

        var area = new CursorBadgePlacement.Area(
            mi.rcMonitor.Left, mi.rcMonitor.Top, mi.rcMonitor.Right, mi.rcMonitor.Bottom);
        var (x, y) = CursorBadgePlacement.Place(pt.X, pt.Y, area, scale, _pointerScale, _spot);
        var size = CursorBadgePlacement.SizePx(scale);

        // Level follows the mic LIVE (fast attack, slow release) inside the recording state —
        // the cursor breathes with your voice, not on a timer.
        var live = look == CursorBadgeLook.Recording ? (double)_session.MicLevel : 0.0;
        // This is fast attack and slow release. A louder sample is taken at once, and a quieter
        // one only pulls 15% of the way each frame. For example, from 0.8 with silence the level
        // goes 0.68, 0.578, and so on, and it falls below 0.1 after about 13 frames, roughly 210
        // ms at 16 ms a tick.
        _level = live > _level ? live : _level * 0.85 + live * 0.15;

        EnsureBitmap(size);
        // Rendered against LIGHT: the badge lives over the user's own cursor, and a dark-theme
        // mark inside its dark disc vanishes on a dark desktop.
        CursorBadgeArt.Render(_pixels.AsSpan(), size, look, _level, now, VoiceTheme.Light);
        // A uint[] is reinterpreted as int[] so that the Marshal.Copy overload for int arrays can
        // copy it without converting each value. The count is size*size elements, which matches
        // both _pixels and the DIB that EnsureBitmap allocated for the same size.
        Marshal.Copy((int[])(object)_pixels, 0, _bits, size * size);

        // The window carries NO GDI region: the mark is painted round against alpha.

        var ptDst = new Native.Point { X = x, Y = y };
        var ptSrc = default(Native.Point);
        var sz = new Native.Size { Cx = size, Cy = size };
        var blend = new Native.BlendFunction
        {
            BlendOp = 0, // AC_SRC_OVER
            SourceConstantAlpha = 255,
            AlphaFormat = 1, // AC_SRC_ALPHA
        };
        var ok = Native.UpdateLayeredWindow(_hwnd, nint.Zero, ref ptDst, ref sz, _memDc, ref ptSrc, 0,
            ref blend, Native.UlwAlpha);
        var err = ok ? 0 : Marshal.GetLastWin32Error();

        // This logs once per monitor change or error change. Show resets _logMonitor to zero, so
        // the first frame after each show always logs.
        if (monitor != _logMonitor || err != _logErr)
        {
            _logMonitor = monitor;
            _logErr = err;
            VoiceLog.Write(
                $"cursor badge at {x},{y} pointer={pt.X},{pt.Y} spot={CursorBadgePlacement.SpotKey(_spot)} "
                + $"size={size} scale={scale} monitor={mi.rcMonitor.Left},{mi.rcMonitor.Top},"
                + mi.rcMonitor.Right + "," + mi.rcMonitor.Bottom
                + (ok ? "" : $" error={err}"));
        }

        // Topmost can be lost to a foreground change; re-assert it now and then.
        if (++_tick % 30 == 0)
            Native.SetWindowPos(_hwnd, Native.HwndTopmost, 0, 0, 0, 0,
                Native.SwpNoSize | Native.SwpNoMove | Native.SwpNoActivate);
    }

    // ------------------------------------------------------------------ window

    private void EnsureWindow()
    {
        // The window is created lazily on the first show and reused after that, and only Dispose
        // destroys it.
        if (_hwnd != nint.Zero) return;

        var hInstance = Native.GetModuleHandle(null);
        if (!_classRegistered)
        {
            var cls = new Native.WndClassEx
            {
                cbSize = (uint)Marshal.SizeOf<Native.WndClassEx>(),
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate(WndProcKeepAlive),
                hInstance = hInstance,
                lpszClassName = WindowClassName,
            };
            if (Native.RegisterClassEx(ref cls) == 0)
            {
                var err = Marshal.GetLastWin32Error();
                // ERROR_CLASS_ALREADY_EXISTS is treated as success, because the existing class
                // uses the same name and window procedure.
                if (err != Native.ErrorClassAlreadyExists)
                    throw new Win32Exception(err, "RegisterClassEx failed for the pointer badge.");
            }
            _classRegistered = true;
        }

        // The window is layered so its pixels carry per-pixel alpha, transparent so clicks pass
        // through it, a tool window so it stays off the taskbar, and no-activate so it never takes
        // focus.
        const uint exStyle = Native.WsExLayered | Native.WsExToolwindow | Native.WsExTopmost
            | Native.WsExTransparent | Native.WsExNoActivate;
        _hwnd = Native.CreateWindowEx(exStyle, WindowClassName, "MelveLia Voice status",
            Native.WsPopup, 0, 0, 1, 1, nint.Zero, nint.Zero, hInstance, nint.Zero);
        if (_hwnd == nint.Zero)
            throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateWindowEx failed for the pointer badge.");

        // The overlay must never be a text-insertion target.
        InsertGuard.BlockWindow(_hwnd);
        VoiceLog.Write("cursor badge window created");
    }

    private void EnsureBitmap(int size)
    {
        // Bitmaps are reused while the pixel size stays the same, and they are reallocated only
        // when the DPI or scale changes the size.
        if (size == _size && _bitmap != nint.Zero) return;
        FreeBitmap();

        // The DC comes first because CreateDIBSection and SelectObject both need it.
        _memDc = Native.CreateCompatibleDC(nint.Zero);
        var bi = new Native.BitmapInfoHeader
        {
            biSize = Marshal.SizeOf<Native.BitmapInfoHeader>(),
            biWidth = size,
            biHeight = -size, // top-down, so pixel (0,0) is the window's top-left
            biPlanes = 1,
            biBitCount = 32,
        };
        _bitmap = Native.CreateDIBSection(_memDc, ref bi, 0, out _bits, nint.Zero, 0);
        if (_bitmap == nint.Zero || _bits == nint.Zero)
            throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateDIBSection failed for the pointer badge.");
        Native.SelectObject(_memDc, _bitmap);
        _size = size;
        // The managed buffer must always be exactly size*size, because Render and Marshal.Copy
        // both depend on it.
        _pixels = new uint[size * size];
    }

    private void FreeBitmap()
    {
        // The DC is deleted before the bitmap so that the bitmap is no longer selected into a live
        // DC when DeleteObject runs.
        if (_memDc != nint.Zero) Native.DeleteDC(_memDc);
        if (_bitmap != nint.Zero) Native.DeleteObject(_bitmap);
        _memDc = nint.Zero;
        _bitmap = nint.Zero;
        _bits = nint.Zero;
        _size = 0;
    }

    private static double ReadPointerScale()
    {
        try
        {
            using var cursors = Registry.CurrentUser.OpenSubKey(@"Control Panel\Cursors");
            // For example, a CursorBaseSize of 48 gives a pointer scale of 1.5. Values that are
            // missing, not an int, or zero or less fall back to 1.0.
            if (cursors?.GetValue("CursorBaseSize") is int size && size > 0)
                return size / 32.0;
        }
        catch (Exception)
        {
            // Fall through to 1.0 — an unreadable setting means the default size.
        }
        return 1.0;
    }

    /// <summary>Click-through and never activated: hit tests fall through and mouse activation
    /// is refused.</summary>
    private static nint StaticWndProc(nint hWnd, uint msg, nint wParam, nint lParam)
    {
        // HTTRANSPARENT sends mouse input to whatever window lies underneath.
        if (msg == Native.WmNcHitTest) return Native.HtTransparent;
        if (msg == Native.WmMouseActivate) return Native.MaNoActivate;
        return Native.DefWindowProc(hWnd, msg, wParam, lParam);
    }

    public void Dispose()
    {
        // Dispose is idempotent. It unhooks the events first so that no new posts arrive while the
        // handles are being released.
        if (_disposed) return;
        _disposed = true;
        _session.StateChanged -= OnStateChanged;
        VoiceConfig.Changed -= OnConfigChanged;
        try { _timer.Stop(); } catch (Exception) { /* best effort */ }
        if (_hwnd != nint.Zero)
        {
            // The window is unblocked while the handle is still valid, before it is destroyed.
            InsertGuard.UnblockWindow(_hwnd);
            Native.DestroyWindow(_hwnd);
            _hwnd = nint.Zero;
        }
        FreeBitmap();
    }

    // ------------------------------------------------------------------ native

    /// <summary>The overlay's own Win32 surface, kept in one place.</summary>
    private static class Native
    {
        public const uint WsPopup = 0x80000000;
        public const uint WsExTopmost = 0x00000008;
        public const uint WsExTransparent = 0x00000020;
        public const uint WsExToolwindow = 0x00000080;
        public const uint WsExLayered = 0x00080000;
        public const uint WsExNoActivate = 0x08000000;
        public const uint WmNcHitTest = 0x0084;
        public static readonly nint HtTransparent = -1;
        public const uint WmMouseActivate = 0x0021;
        public static readonly nint MaNoActivate = 3;
        public const uint SwpNoSize = 0x0001;
        public const uint SwpNoMove = 0x0002;
        public const uint SwpNoActivate = 0x0010;
        public const uint SwpShowWindow = 0x0040;
        public const int SwHide = 0;
        public static readonly nint HwndTopmost = -1;
        public const uint UlwAlpha = 0x00000002;
        public const uint MonitorDefaultToNearest = 0x00000002;
        public const int ErrorClassAlreadyExists = 1410;

        public delegate nint WndProc(nint hWnd, uint msg, nint wParam, nint lParam);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WndClassEx
        {
            public uint cbSize;
            public uint style;
            public nint lpfnWndProc;
            public int cbClsExtra;
            public int cbWndExtra;
            public nint hInstance;
            public nint hIcon;
            public nint hCursor;
            public nint hbrBackground;
            public string? lpszMenuName;
            public string lpszClassName;
            public nint hIconSm;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MonitorInfo
        {
            public int cbSize;
            public Rect rcMonitor;
            public Rect rcWork;
            public uint dwFlags;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern nint GetModuleHandle(string? lpModuleName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern ushort RegisterClassEx(ref WndClassEx lpwcx);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern nint CreateWindowEx(uint dwExStyle, string lpClassName, string? lpWindowName,
            uint dwStyle, int x, int y, int nWidth, int nHeight,
            nint hWndParent, nint hMenu, nint hInstance, nint lpParam);

        [DllImport("user32.dll")]
        public static extern bool DestroyWindow(nint hWnd);

        [DllImport("user32.dll")]
        public static extern nint DefWindowProc(nint hWnd, uint uMsg, nint wParam, nint lParam);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(nint hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter,
            int x, int y, int cx, int cy, uint flags);

        [DllImport("user32.dll")]
        public static extern bool GetCursorPos(out Point lpPoint);

        [DllImport("user32.dll")]
        public static extern nint MonitorFromPoint(Point pt, uint dwFlags);

        [DllImport("user32.dll")]
        public static extern bool GetMonitorInfo(nint hMonitor, ref MonitorInfo lpmi);

        [DllImport("shcore.dll")]
        public static extern int GetDpiForMonitor(nint hmonitor, int dpiType, out uint dpiX, out uint dpiY);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool UpdateLayeredWindow(nint hwnd, nint hdcDst,
            ref Point pptDst, ref Size psize, nint hdcSrc, ref Point pptSrc,
            uint crKey, ref BlendFunction pblend, uint dwFlags);

        [DllImport("gdi32.dll")]
        public static extern nint CreateCompatibleDC(nint hdc);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteDC(nint hdc);

        [DllImport("gdi32.dll", SetLastError = true)]
        public static extern nint CreateDIBSection(nint hdc, ref BitmapInfoHeader pbmi, uint usage,
            out nint bits, nint hSection, uint offset);

        [DllImport("gdi32.dll")]
        public static extern nint SelectObject(nint hdc, nint h);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(nint ho);

        [StructLayout(LayoutKind.Sequential)]
        public struct Rect { public int Left, Top, Right, Bottom; }

        [StructLayout(LayoutKind.Sequential)]
        public struct Point { public int X, Y; }

        [StructLayout(LayoutKind.Sequential)]
        public struct Size { public int Cx, Cy; }

        [StructLayout(LayoutKind.Sequential)]
        public struct BitmapInfoHeader
        {
            public int biSize;
            public int biWidth;
            public int biHeight;
            public short biPlanes;
            public short biBitCount;
            public int biCompression;
            public int biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public int biClrUsed;
            public int biClrImportant;
        }

        /// <summary>
        /// Pack = 1 keeps the struct at four bytes, matching BLENDFUNCTION.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct BlendFunction
        {
            public byte BlendOp;
            public byte BlendFlags;
            public byte SourceConstantAlpha;
            public byte AlphaFormat;
        }
    }
}
