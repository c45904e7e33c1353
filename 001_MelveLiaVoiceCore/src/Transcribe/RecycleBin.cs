using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace MelveLia.Voice.Core.Transcribe;

/// <summary>
/// Two primitives for deleting a transcribed file. One sends it to the
/// Recycle Bin. The other puts back what only the bin knows. Anything either
/// cannot do returns false.
/// </summary>
public static class RecycleBin
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileOp
    {
        public IntPtr Hwnd;
        public uint Func;
        public string From;
        public string To;
        public ushort Flags;
        [MarshalAs(UnmanagedType.Bool)] public bool AnyAborted;
        public IntPtr NameMappings;
        public string ProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperationW(ref ShFileOp op);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern void SHChangeNotify(int eventId, uint flags, string item1, IntPtr item2);

    private const uint FoDelete = 3;
    private const ushort FofSilent = 0x0004, FofNoConfirmation = 0x0010,
        FofAllowUndo = 0x0040, FofNoErrorUi = 0x0400, FofWantNukeWarning = 0x4000;
    private const int ShcneCreate = 0x00000002;
    private const uint ShcnfPathW = 0x0005;

    /// <summary>
    /// Only an existing file on a <b>fixed</b> local drive is taken. Files on
    /// removable drives, network drives and UNC paths are not.
    /// </summary>
    public static bool CanTake(string path)
    {
        try
        {
            if (!File.Exists(path) || path.StartsWith(@"\\", StringComparison.Ordinal)) return false;
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            return !string.IsNullOrEmpty(root)
                && new DriveInfo(root).DriveType == DriveType.Fixed;
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Sends the file to the Recycle Bin and reports whether it got there.
    /// ShFileOperation wants a single-threaded-apartment caller. Off an STA
    /// thread, this steps onto a dedicated STA thread.
    /// </summary>
    public static bool Send(string path)
    {
        if (!CanTake(path)) return false;
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
        {
            var sent = false;
            // The recursive call runs on an STA thread and so goes straight to the shell call.
            var thread = new Thread(() => sent = Send(path))
            {
                IsBackground = true, Name = "Recycle"
            };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            return sent;
        }
        var op = new ShFileOp
        {
            Func = FoDelete,
            From = Path.GetFullPath(path) + '\0',
            Flags = FofAllowUndo | FofNoConfirmation | FofSilent | FofNoErrorUi | FofWantNukeWarning
        };
        var code = SHFileOperationW(ref op);
        // A zero code with AnyAborted set still means the file was not deleted.
        if (code != 0 || op.AnyAborted)
        {
            VoiceLog.Write($"transcribe recycle failed code={code}{(op.AnyAborted ? " aborted" : "")}");
            return false;
        }
        // Success is judged by the file being gone, since the call can return zero without moving
        // it.
        return !File.Exists(path);
    }

    /// <summary>
    /// Puts back a file <see cref="Send"/> took. It uses the copy in this
    /// user's bin ($I/$R) whose original path matches and which was deleted
    /// at or after <paramref name="since"/>, less a few seconds. Read failures
    /// mean "false".
    /// </summary>
    public static bool Restore(string path, DateTimeOffset since)
    {
        try
        {
            var full = Path.GetFullPath(path);
            var root = Path.GetPathRoot(full);
            var sid = string.IsNullOrEmpty(root) ? null : WindowsIdentity.GetCurrent().User;
            // With no root or no user SID there is no bin to look in, so only a file already back
            // in place counts as restored.
            if (sid is null) return File.Exists(full);
            var restored = Restore(full, since, Path.Combine(root, "$Recycle.Bin", sid.Value));
            // The shell does not see the file come back on its own, so tell it.
            if (restored) SHChangeNotify(ShcneCreate, ShcnfPathW, full, IntPtr.Zero);
            return restored;
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException or
            ArgumentException or NotSupportedException)
        {
            VoiceLog.Write("transcribe unrecycle", x);
            return false;
        }
    }

    /// <summary>
    /// The same, against a bin directory ($&lt;root&gt;\$Recycle.Bin\&lt;sid&gt;).
    /// The newest matching $I record wins, and its $R file is moved back. The
    /// $I record parses in two versions. Version 2 carries the original path as
    /// a counted UTF-16 string. Version 1 carries it in a 520-byte UTF-16 field.
    /// </summary>
    internal static bool Restore(string path, DateTimeOffset since, string bin)
    {
        // A file already at the path counts as restored and nothing in the bin is touched.
        if (File.Exists(path)) return true;
        if (!Directory.Exists(Path.GetDirectoryName(path)) || !Directory.Exists(bin)) return false;
        // The bin's record time and the caller's clock may differ slightly, so five seconds of
        // slack keep the copy just sent from being missed.
        var after = since - TimeSpan.FromSeconds(5);
        var hit = Directory.EnumerateFiles(bin, "$I*")
            .Select(i => (Info: i, Read: ReadInfoAt(i), Data: Path.Combine(bin,
                "$R" + Path.GetFileName(i)[2..])))
            .Where(p => p.Read is { } r && r.When >= after
                && string.Equals(r.Original, path, StringComparison.OrdinalIgnoreCase)
                && File.Exists(p.Data))
            .OrderByDescending(p => p.Read!.Value.When)
            .Select(p => (p.Info, p.Data))
            .FirstOrDefault();
        if (hit.Info is null) return false;
        // The data file is moved before the record is deleted, so a failed move leaves the bin
        // entry whole.
        File.Move(hit.Data, path);
        File.Delete(hit.Info);
        return true;
    }

    /// <summary>
    /// The record's two fields: the path it left and when it was deleted
    /// (FILETIME). Returns nothing when the record is not in a shape the bin
    /// writes.
    /// </summary>
    private static (string Original, DateTimeOffset When)? ReadInfoAt(string info)
    {
        try { return ReadInfo(File.ReadAllBytes(info)); }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException) { return null; }
    }

    internal static (string Original, DateTimeOffset When)? ReadInfo(byte[] record)
    {
        if (record.Length < 24) return null;
        var version = BitConverter.ToInt64(record, 0);
        var ticks = BitConverter.ToInt64(record, 16);
        string name;
        // Version 1 keeps the path in a fixed 520-byte field, 260 UTF-16 characters padded with
        // nulls.
        if (version == 1 && record.Length >= 24 + 520)
            name = System.Text.Encoding.Unicode.GetString(record, 24, 520);
        else if (version == 2 && record.Length >= 28)
        {
            var chars = BitConverter.ToInt32(record, 24);
            // The count is widened to long so a large count cannot overflow the length check.
            if (chars < 0 || record.Length < 28 + chars * 2L) return null;
            name = System.Text.Encoding.Unicode.GetString(record, 28, chars * 2);
        }
        else return null;
        var end = name.IndexOf('\0');
        var original = end < 0 ? name : name[..end];
        // Ticks out of FILETIME's range would make the conversion throw, so such a record is
        // rejected.
        if (original.Length == 0 || ticks < 0 || ticks > DateTime.MaxValue.ToFileTimeUtc()) return null;
        return (original, DateTimeOffset.FromFileTime(ticks));
    }
}
