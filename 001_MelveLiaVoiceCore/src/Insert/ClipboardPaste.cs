/*
 * Copies text to the clipboard, or pastes it with a simulated Ctrl+V and then puts back what the
 * clipboard held. TryPaste opens the clipboard through a ClipboardOwner and saves each format that
 * ClipboardSnapshot plans to keep: raw bytes of global memory, or a copied enhanced metafile. It
 * then empties the clipboard and writes the text as UTF-16, closing the clipboard before the keys
 * go out. After a delay chosen for the foreground app, Restore rebuilds the saved formats, but
 * only if the clipboard sequence number still matches the one read after our write.
 */
using System.Runtime.InteropServices;
using MelveLia.Voice.Core.Hook;

namespace MelveLia.Voice.Core.Insert;

/// <summary>
/// The Win32 half of the clipboard paths: copy a take, or paste it with Ctrl+V and put the
/// user's clipboard back. What may be saved and when to restore is <see cref="ClipboardSnapshot"/>.
/// </summary>
internal static class ClipboardPaste
{
    /// <summary>
    /// Clipboard data must be movable global memory, which is why every copy locks the handle to
    /// get a pointer first.
    /// </summary>
    private const uint GmemMoveable = 0x0002;
    /// <summary>
    /// Combined with the 20 ms pause in Open, this gives about 200 ms of retries before the
    /// clipboard counts as busy.
    /// </summary>
    private const int OpenTries = 10;

    /// <summary>Leaves the text on the clipboard for the user to paste.</summary>
    public static bool TryCopy(string text)
    {
        using var owner = new ClipboardOwner();
        if (!owner.Open()) return false;
        Native.EmptyClipboard();
        return SetText(text);
    }

    /// <summary>
    /// Saves the clipboard, puts the text on it, presses Ctrl+V and restores the saved formats
    /// once the target had time to read them. A clipboard that can't be saved faithfully is not
    /// touched: false sends the caller to the next insert method.
    /// </summary>
    public static bool TryPaste(string text)
    {
        // Read before pasting, so the restore delay suits the app that receives the Ctrl+V.
        var process = ForegroundProcess.Name();
        List<Saved> saved;
        uint written;
        // The using block closes the clipboard before Ctrl+V is sent, so the target can open it to
        // read the text.
        using (var owner = new ClipboardOwner())
        {
            if (!owner.Open()) return false;
            if (!TrySave(out saved, out var why))
            {
                VoiceLog.Write($"paste skipped, clipboard not restorable {why}");
                return false;
            }
            Native.EmptyClipboard();
            if (!SetText(text)) return false;
        }
        // Read after closing. Restore compares against this number, so any later write by another
        // app makes the two differ.
        written = Native.GetClipboardSequenceNumber();
        // Left Ctrl down, V down, V up, Ctrl up, all in one SendInput call; success means all four
        // events were sent.
        var keys = SendInputTyper.SendKeys(
            (HotkeyChord.VkLcontrol, false), ((ushort)'V', false), ((ushort)'V', true), (HotkeyChord.VkLcontrol, true));
        Thread.Sleep(ClipboardSnapshot.RestoreDelayMs(process));
        // Runs even when fewer than four keys went in, so the user's clipboard comes back either
        // way.
        Restore(saved, written);
        return keys == 4;
    }

    private static void Restore(List<Saved> saved, uint written)
    {
        // A changed sequence number means the user or another app copied something since our
        // write, and restoring would overwrite it.
        if (!ClipboardSnapshot.ShouldRestore(written, Native.GetClipboardSequenceNumber()))
        {
            VoiceLog.Write("clipboard changed after paste, not restored");
            return;
        }
        using var owner = new ClipboardOwner();
        if (!owner.Open()) return;
        Native.EmptyClipboard();
        foreach (var s in saved)
        {
            // A saved metafile copy is handed back as is; every other format is rebuilt from its
            // saved bytes into new global memory.
            var handle = s.Keep == ClipKeep.EnhMetafile ? s.Handle : ToGlobal(s.Bytes!);
            if (handle == nint.Zero || Native.SetClipboardData(s.Format, handle) != nint.Zero) continue;
            VoiceLog.Write($"clipboard restore failed format={s.Format} win32={Marshal.GetLastWin32Error()}");
            // A refused copy stays ours to free.
            if (s.Keep != ClipKeep.EnhMetafile) Native.GlobalFree(handle);
        }
    }

    private static bool TrySave(out List<Saved> saved, out string why)
    {
        saved = new();
        var formats = new List<uint>();
        // EnumClipboardFormats takes the previous format and returns 0 after the last one, so
        // starting from 0 lists every format on the clipboard.
        for (var f = Native.EnumClipboardFormats(0); f != 0; f = Native.EnumClipboardFormats(f)) formats.Add(f);
        // If even one format can't be kept, the whole save fails, and the log names the format
        // that blocked it.
        if (!ClipboardSnapshot.TryPlan(formats, out var plan, out var blocking))
        {
            why = $"format=0x{blocking:X}";
            return false;
        }
        foreach (var (format, keep) in plan)
        {
            var data = Native.GetClipboardData(format);
            // A format that yields no data is skipped rather than failing the save.
            if (data == nint.Zero) continue;
            if (keep == ClipKeep.EnhMetafile)
            {
                saved.Add(new Saved(format, keep, null, Native.CopyEnhMetaFile(data, null)));
                continue;
            }
            // GlobalSize can exceed the data actually written. A block over MaxBytes aborts the
            // paste, and the log records the format and the size.
            var size = (long)Native.GlobalSize(data);
            if (size > ClipboardSnapshot.MaxBytes)
            {
                why = $"format=0x{format:X} bytes={size}";
                return false;
            }
            var bytes = new byte[size];
            var p = Native.GlobalLock(data);
            if (p == nint.Zero) continue;
            try { Marshal.Copy(p, bytes, 0, bytes.Length); }
            finally { Native.GlobalUnlock(data); }
            saved.Add(new Saved(format, keep, bytes, nint.Zero));
        }
        why = "";
        return true;
    }

    private static bool SetText(string text)
    {
        // Two bytes per UTF-16 code unit, plus two zero bytes for the terminator: "hi" becomes 6
        // bytes, with the last two left zero.
        var bytes = new byte[(text.Length + 1) * 2];
        System.Text.Encoding.Unicode.GetBytes(text, 0, text.Length, bytes, 0);
        var handle = ToGlobal(bytes);
        // Once SetClipboardData succeeds the system owns the memory.
        if (handle == nint.Zero || Native.SetClipboardData(ClipboardSnapshot.CfUnicodeText, handle) != nint.Zero) return handle != nint.Zero;
        Native.GlobalFree(handle);
        return false;
    }

    private static nint ToGlobal(byte[] bytes)
    {
        // Math.Max keeps an empty array from requesting a zero-byte block.
        var handle = Native.GlobalAlloc(GmemMoveable, (nuint)Math.Max(bytes.Length, 1));
        if (handle == nint.Zero) return nint.Zero;
        var p = Native.GlobalLock(handle);
        Marshal.Copy(bytes, 0, p, bytes.Length);
        Native.GlobalUnlock(handle);
        return handle;
    }

    private sealed record Saved(uint Format, ClipKeep Keep, byte[]? Bytes, nint Handle);

    /// <summary>
    /// A message-only window to own the clipboard: opened without an owner, EmptyClipboard leaves
    /// it ownerless and SetClipboardData fails. Another app may hold it for a moment, so opening retries.
    /// </summary>
    private sealed class ClipboardOwner : IDisposable
    {
        /// <summary>
        /// -3 is HWND_MESSAGE, so the window is message-only: it can own the clipboard but never
        /// appears.
        /// </summary>
        private static readonly nint HwndMessage = -3;
        private readonly nint _window = Native.CreateWindowEx(0, "STATIC", "", 0, 0, 0, 0, 0, HwndMessage, nint.Zero, nint.Zero, nint.Zero);
        private bool _open;

        public bool Open()
        {
            // Makes at most OpenTries attempts with 20 ms between failures; calling Open again
            // after a success returns at once.
            for (var i = 0; i < OpenTries && !_open; i++)
            {
                _open = Native.OpenClipboard(_window);
                if (!_open) Thread.Sleep(20);
            }
            if (!_open) VoiceLog.Write($"clipboard busy win32={Marshal.GetLastWin32Error()}");
            return _open;
        }

        public void Dispose()
        {
            // The clipboard is closed only if this owner opened it, so a failed Open leaves
            // nothing to close.
            if (_open) Native.CloseClipboard();
            if (_window != nint.Zero) Native.DestroyWindow(_window);
        }
    }

    private static class Native
    {
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool OpenClipboard(nint hWndNewOwner);

        [DllImport("user32.dll")]
        public static extern bool CloseClipboard();

        [DllImport("user32.dll")]
        public static extern bool EmptyClipboard();

        [DllImport("user32.dll", SetLastError = true)]
        public static extern nint SetClipboardData(uint uFormat, nint hMem);

        [DllImport("user32.dll")]
        public static extern nint GetClipboardData(uint uFormat);

        [DllImport("user32.dll")]
        public static extern uint EnumClipboardFormats(uint format);

        [DllImport("user32.dll")]
        public static extern uint GetClipboardSequenceNumber();

        [DllImport("user32.dll", EntryPoint = "CreateWindowExW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern nint CreateWindowEx(uint exStyle, string className, string windowName, uint style, int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

        [DllImport("user32.dll")]
        public static extern bool DestroyWindow(nint hWnd);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern nint GlobalAlloc(uint uFlags, nuint dwBytes);

        [DllImport("kernel32.dll")]
        public static extern nint GlobalLock(nint hMem);

        [DllImport("kernel32.dll")]
        public static extern bool GlobalUnlock(nint hMem);

        [DllImport("kernel32.dll")]
        public static extern nuint GlobalSize(nint hMem);

        [DllImport("kernel32.dll")]
        public static extern nint GlobalFree(nint hMem);

        [DllImport("gdi32.dll", EntryPoint = "CopyEnhMetaFileW", CharSet = CharSet.Unicode)]
        public static extern nint CopyEnhMetaFile(nint hemfSrc, string? lpszFile);
    }
}
