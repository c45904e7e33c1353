/*
 * Turns DWM transition animations on or off for one window by setting its
 * transitions-force-disabled attribute, ignoring any failure.
 */
using System.Runtime.InteropServices;

namespace MelveLia.Voice.App.Win32;

internal static class WindowTransitions
{
    private const int DwmwaTransitionsForceDisabled = 3;

    public static void Set(nint hwnd, bool enabled)
    {
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        // Exceptions are swallowed and the returned HRESULT is discarded, so callers get no
        // failure signal.
        try
        {
            // The attribute means "disabled", so it is inverted: enabled writes 0 and disabled
            // writes 1, with size 4 for the int.
            var value = enabled ? 0 : 1;
            _ = Native.DwmSetWindowAttribute(hwnd, DwmwaTransitionsForceDisabled, ref value, 4);
        }
        catch (Exception)
        {
        }
    }

    private static class Native
    {
        [DllImport("dwmapi.dll")]
        public static extern int DwmSetWindowAttribute(nint hWnd, int attr, ref int value, int size);
    }
}
