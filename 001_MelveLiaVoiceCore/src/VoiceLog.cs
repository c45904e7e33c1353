using MelveLia.Voice.Core.Config;

namespace MelveLia.Voice.Core;

/// <summary>
/// The app's rotating log, <c>voice.log</c> in the logs folder.
///
/// Size-capped, and every failure anywhere in here is swallowed, for the reason given on
/// <see cref="RotatingLog"/>.
/// </summary>
public static class VoiceLog
{
    /// <summary>How big <c>voice.log</c> is allowed to grow before it rolls over.</summary>
    public const long DefaultMaxBytes = 2 * 1024 * 1024;

    /// <summary>
    /// This is read on every append through the log's size function, so a change made by
    /// SetMaxBytesForTests takes effect on the very next write.
    /// </summary>
    private static long _maxBytes = DefaultMaxBytes;

    /// <summary>How many times the log has created its directory.</summary>
    internal static int DirectoryCreates => Log.DirectoryCreates;

    /// <summary>Test seam only. Lets a test use a small cap instead of writing 2 MB of lines.</summary>
    public static void SetMaxBytesForTests(long? bytes) => _maxBytes = bytes ?? DefaultMaxBytes;

    private static readonly int Pid = Environment.ProcessId;

    /// <summary>
    /// The path is worked out again for each append, so a change to LogsRoot is followed. This must
    /// stay in step with FilePath.
    /// </summary>
    private static readonly RotatingLog Log = new(
        () => Path.Combine(VoicePaths.LogsRoot, "voice.log"),
        () => _maxBytes);

    public static string FilePath
    {
        get
        {
            VoicePaths.EnsureRoot();
            return Path.Combine(VoicePaths.LogsRoot, "voice.log");
        }
    }

    public static void Write(string message)
    {
        try
        {
            // Every line carries a local timestamp and the process id, so entries from several
            // instances sharing the file can be told apart.
            Log.Append($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Pid}] {message}{Environment.NewLine}");
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// A null exception is still logged, with a placeholder in its place.
    /// </summary>
    public static void Write(string message, Exception ex) => Write($"{message}: {ex?.ToString() ?? "(null exception)"}");

    /// <summary>
    /// A Win32 failure, named with the error the call left behind so the log says what went
    /// wrong rather than that something returned false.
    /// </summary>
    public static void WriteWin32(string message, int error) =>
        Write($"{message} win32={error}");

    /// <summary>
    /// Clears the log, and says whether that actually happened. See <see cref="RotatingLog.Clear"/>.
    /// </summary>
    public static bool Clear() => Log.Clear();
}
