/*
 * Captures a window's current image as one uint per pixel. It selects a 32-bit top-down DIB
 * section into a memory DC and asks PrintWindow to render into it. Pixels returns null for a zero
 * handle, an unreadable rectangle, a size outside 1..4096 on either axis, or any GDI failure. The
 * bitmap and DC are released in finally on every path after the DC is created.
 */
using System.Runtime.InteropServices;

namespace MelveLia.Voice.App.Win32;

internal static class WindowCapture
{
    private static class Native
    {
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

        [StructLayout(LayoutKind.Sequential)]
        public struct Rect
        {
            public int Left, Top, Right, Bottom;
        }

        [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr hWnd, out Rect lpRect);
        [DllImport("user32.dll")] public static extern bool PrintWindow(IntPtr hwnd, IntPtr hdcBlt, uint nFlags);
        [DllImport("gdi32.dll")] public static extern IntPtr CreateCompatibleDC(IntPtr hdc);
        [DllImport("gdi32.dll")] public static extern bool DeleteDC(IntPtr hdc);
        [DllImport("gdi32.dll", SetLastError = true)]
        public static extern IntPtr CreateDIBSection(IntPtr hdc, ref BitmapInfoHeader pbmi, uint usage, out IntPtr bits, IntPtr hSection, uint offset);
        [DllImport("gdi32.dll")] public static extern IntPtr SelectObject(IntPtr hdc, IntPtr h);
        [DllImport("gdi32.dll")] public static extern bool DeleteObject(IntPtr ho);
    }

    /// <summary>
    /// PW_RENDERFULLCONTENT, passed to PrintWindow as its flags.
    /// </summary>
    private const uint PwRenderFullContent = 2;

    internal static uint[]? Pixels(nint hwnd)
    {
        if (hwnd == IntPtr.Zero || !Native.GetWindowRect(hwnd, out var r))
        {
            return null;
        }

        var w = r.Right - r.Left;
        var h = r.Bottom - r.Top;
        // The 4096 cap bounds w*h at 16,777,216 ints (64 MiB), so the product below cannot
        // overflow int. For example, 5000×10 is rejected.
        if (w <= 0 || h <= 0 || w > 4096 || h > 4096)
        {
            return null;
        }

        var dc = Native.CreateCompatibleDC(IntPtr.Zero);
        if (dc == IntPtr.Zero)
        {
            return null;
        }

        var hBitmap = IntPtr.Zero;
        try
        {
            var header = new Native.BitmapInfoHeader
            {
                biSize = Marshal.SizeOf<Native.BitmapInfoHeader>(),
                biWidth = w,
                biHeight = -h,
                biPlanes = 1,
                biBitCount = 32,
            };
            // Usage 0 is DIB_RGB_COLORS. bits points at memory owned by the bitmap, which becomes
            // invalid once DeleteObject runs in finally.
            hBitmap = Native.CreateDIBSection(dc, ref header, 0, out var bits, IntPtr.Zero, 0);
            if (hBitmap == IntPtr.Zero || bits == IntPtr.Zero)
            {
                return null;
            }

            // PrintWindow draws into whatever bitmap is selected in the DC. The previous object is
            // selected back before the bitmap is deleted.
            var old = Native.SelectObject(dc, hBitmap);
            var ok = Native.PrintWindow(hwnd, dc, PwRenderFullContent);
            Native.SelectObject(dc, old);
            if (!ok)
            {
                return null;
            }

            // The array is row-major with w entries per row, copied out before the bitmap is
            // freed. MemoryMarshal.Cast reinterprets the ints as uints, and ToArray makes the
            // returned copy.
            var ints = new int[w * h];
            Marshal.Copy(bits, ints, 0, ints.Length);
            return MemoryMarshal.Cast<int, uint>(ints).ToArray();
        }
        finally
        {
            if (hBitmap != IntPtr.Zero) { Native.DeleteObject(hBitmap); }
            Native.DeleteDC(dc);
        }
    }
}
