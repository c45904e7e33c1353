using System.Globalization;
using System.Text.RegularExpressions;

namespace MelveLia.Voice.Core.Config;

/// <summary>
/// Startup retention for what is left behind in the user's data folders: temp files from
/// failed atomic writes, and records set aside as corrupt or unreadable. Only files whose
/// names match one of those shapes are ever deleted.
/// </summary>
public static partial class StoreSweep
{
    /// <summary>How long corrupt or unreadable records are kept aside before they are deleted.</summary>
    public static readonly TimeSpan KeepAside = TimeSpan.FromDays(30);

    /// <summary>A temp away from its record is a failed write; one mid-write is never that old.</summary>
    public static readonly TimeSpan TempAge = TimeSpan.FromHours(1);

    /// <summary>Speaker temp folder; every file in it older than <see cref="TempAge"/> is swept.</summary>
    public static string SpeakerTempDir => Path.Combine(VoicePaths.Root, "transcribe", "tmp");

    /// <summary>Temp names end in <c>.tmp.</c> followed by 32 lowercase hex digits.</summary>
    [GeneratedRegex(@"\.tmp\.[0-9a-f]{32}$", RegexOptions.CultureInvariant)]
    private static partial Regex TempName();

    /// <summary>Corrupt records end in <c>.corrupt-</c> plus a <c>yyyyMMdd-HHmmss</c> stamp,
    /// optionally followed by a <c>-{8 hex}</c> disambiguator.</summary>
    [GeneratedRegex(@"\.corrupt-(\d{8}-\d{6})(-[0-9a-f]{8})?$", RegexOptions.CultureInvariant)]
    private static partial Regex CorruptName();

    /// <summary>Unreadable records end in <c>.unreadable-</c> plus 8 hex digits.</summary>
    [GeneratedRegex(@"\.unreadable-[0-9a-f]{8}$", RegexOptions.CultureInvariant)]
    private static partial Regex UnreadableName();

    /// <summary>Deletes every due file and returns how many were removed.</summary>
    public static int Run(DateTime? nowUtc = null)
    {
        var now = nowUtc ?? DateTime.UtcNow;
        var removed = 0;
        // Only the top level of each folder is scanned, not subfolders; a missing or unlistable
        // folder is skipped and the other folder is still swept.
        foreach (var dir in new[] { VoicePaths.Root, VoicePaths.UpdatesRoot })
        {
            IEnumerable<string> paths;
            try
            {
                if (!Directory.Exists(dir)) continue;
                // ToList takes the whole listing inside the try, so a listing failure is caught
                // here and deletions never run against a live enumeration.
                paths = Directory.EnumerateFiles(dir).ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                VoiceLog.Write("store sweep list failed", ex);
                continue;
            }

            foreach (var path in paths)
                if (Due(path, now) && TryDelete(path)) removed++;
        }

        // One listing or timestamp failure here ends the speaker sweep for this pass, but files
        // already deleted stay counted.
        try
        {
            if (Directory.Exists(SpeakerTempDir))
                foreach (var path in Directory.EnumerateFiles(SpeakerTempDir).ToList())
                    if (now - File.GetLastWriteTimeUtc(path) >= TempAge && TryDelete(path)) removed++;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            VoiceLog.Write("store sweep list failed", ex);
        }

        if (removed > 0) VoiceLog.Write($"store sweep deleted={removed}");
        return removed;
    }

    /// <summary>By name, not the bare suffix -- a file that matches none of the patterns is never
    /// mistaken for collectable.</summary>
    private static bool Due(string path, DateTime now)
    {
        var name = Path.GetFileName(path);
        try
        {
            // A temp file is judged by its last write time, so a write still in progress is left
            // alone until it is an hour stale.
            if (TempName().IsMatch(name)) return now - File.GetLastWriteTimeUtc(path) >= TempAge;
            var corrupt = CorruptName().Match(name);
            if (corrupt.Success)
            {
                // The stamp is read as local time and converted to UTC, so it compares with the
                // UTC now; e.g. a stamp of 20240101-120000 written at UTC+2 becomes 10:00 UTC.
                var aside = DateTime.TryParseExact(corrupt.Groups[1].Value, "yyyyMMdd-HHmmss",
                        CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeLocal, out var parsed)
                    ? parsed
                    : File.GetLastWriteTimeUtc(path); // stamp is not a valid date: age off mtime
                return now - aside >= KeepAside;
            }
            // Unreadable names carry no stamp, so their age comes from the last write time.
            if (UnreadableName().IsMatch(name)) return now - File.GetLastWriteTimeUtc(path) >= KeepAside;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // a file that cannot be inspected is simply skipped this pass, not reported
        }
        // A name that matches no pattern, or a file that cannot be inspected, is never due.
        return false;
    }

    private static bool TryDelete(string path)
    {
        try
        {
            File.Delete(path);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            VoiceLog.Write($"store sweep delete failed {Path.GetFileName(path)}", ex);
            // A failed delete is logged and not counted; the sweep goes on with the next file.
            return false;
        }
    }
}
