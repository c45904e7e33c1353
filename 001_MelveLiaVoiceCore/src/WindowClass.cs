using System.Runtime.InteropServices;
using System.Text;

namespace MelveLia.Voice.Core;

/// <summary>
/// Reads a window's Win32 <i>class name</i>.
/// </summary>
public static class WindowClass
{
    [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint hWnd, StringBuilder lpClassName, int nMaxCount);

    /// <summary>The class name of <paramref name="hwnd"/>, or an empty string when there is none to read.</summary>
    public static string Name(nint hwnd)
    {
        if (hwnd == IntPtr.Zero)
        {
            return "";
        }

        // Class names are limited to 256 characters, so this buffer always holds the full name.
        var buffer = new StringBuilder(256);
        // A return of 0 means the call failed, and that gives an empty string.
        int length = GetClassName(hwnd, buffer, buffer.Capacity);
        if (length > 0)
        {
            return buffer.ToString(0, Math.Min(length, buffer.Length));
        }

        return "";
    }
}
