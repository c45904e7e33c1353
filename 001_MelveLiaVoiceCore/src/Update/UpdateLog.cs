using MelveLia.Voice.Core.Config;

namespace MelveLia.Voice.Core.Update;

/// <summary>
/// <c>update.log</c>, the log the app's update checks and the updater both write, so one file
/// tells an update's whole story. Lines take the updater's form: an ISO-8601 stamp, then the
/// message.
/// </summary>
public static class UpdateLog
{
    /// <summary>The cap before the file rolls over to <c>update.log.1</c>.</summary>
    public const long MaxBytes = 512 * 1024;

    // The path is read on each append, so a test root set later is followed.
    private static readonly RotatingLog Log = new(() => VoicePaths.UpdateLogFile, MaxBytes);

    /// <summary>Never throws, because it is called from inside catch blocks.</summary>
    public static void Write(string message) =>
        Log.Append(DateTimeOffset.Now.ToString("o") + " " + message + Environment.NewLine);
}
