using MelveLia.Voice.Core.Config;

namespace MelveLia.Voice.Core.Transcribe;

/// <summary>
/// The drop zone: files handed to the app from outside land as batch files in a
/// folder beside the other voice data, one file per drop, one path per line,
/// and the app takes them from there into its queue.
/// </summary>
public static class TranscribeInbox
{
    /// <summary>The command-line flag that the paths to transcribe follow.</summary>
    public const string Arg = "--transcribe";

    /// <summary>The drop zone folder.</summary>
    public static string Dir => Path.Combine(VoicePaths.Root, "transcribe", "inbox");

    /// <summary>
    /// The paths in an argv: everything after <see cref="Arg"/> that is not
    /// itself a flag, dropped or double-clicked files alike.
    /// </summary>
    public static List<string> PathsIn(IReadOnlyList<string>? args)
    {
        var paths = new List<string>();
        if (args is null) return paths;
        bool Wanted = false;
        foreach (var arg in args)
        {
            string a = arg?.Trim() ?? "";
            // Any number of paths may follow the flag; later flags are skipped without ending the
            // list.
            if (a.Equals(Arg, StringComparison.OrdinalIgnoreCase)) Wanted = true;
            else if (Wanted && a.Length > 0 && !a.StartsWith("--", StringComparison.Ordinal))
                paths.Add(a.Trim('"'));
        }
        return paths;
    }

    /// <summary>Drops a batch into the zone; the name sorts as the order dropped.</summary>
    public static void Drop(IEnumerable<string> paths)
    {
        var list = paths.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        if (list.Count == 0) return;
        Directory.CreateDirectory(Dir);
        // Twenty-digit zero-padded ticks make ordinal name order the drop order; the random suffix
        // keeps two drops in the same tick apart.
        string name = DateTime.UtcNow.Ticks.ToString("D20", System.Globalization.CultureInfo.InvariantCulture)
            + "-" + Guid.NewGuid().ToString("N")[..8];
        string tmp = Path.Combine(Dir, name + ".tmp");
        // Written under .tmp and then renamed, so Take, which lists only .txt, never reads a batch
        // half written.
        File.WriteAllLines(tmp, list);
        File.Move(tmp, Path.Combine(Dir, name + ".txt"));
    }

    /// <summary>Takes every dropped batch, oldest first, and deletes what it read.</summary>
    public static List<string> Take()
    {
        var paths = new List<string>();
        if (!Directory.Exists(Dir)) return paths;
        foreach (string file in Directory.GetFiles(Dir, "*.txt").Order(StringComparer.Ordinal))
        {
            try
            {
                // The file is deleted only after its lines are added; if the delete fails the
                // paths are still returned and the file stays, so a later Take reads them again.
                paths.AddRange(File.ReadAllLines(file).Where(l => !string.IsNullOrWhiteSpace(l)));
                File.Delete(file);
            }
            // A batch that cannot be read or removed just now is logged and left.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                VoiceLog.Write("transcribe inbox", ex);
            }
        }
        return paths;
    }
}
