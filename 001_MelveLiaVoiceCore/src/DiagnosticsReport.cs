using System.Text;
using System.Text.Json;
using MelveLia.Voice.Core.Config;

namespace MelveLia.Voice.Core;

/// <summary>
/// What "Copy diagnostics" puts on the clipboard for a support request: the version and system,
/// the settings, and the ends of the app's log and update log. Dictated text reaches the log only
/// while text logging is on, which the report says first.
/// </summary>
public static class DiagnosticsReport
{
    /// <summary>Lines kept from the end of each log.</summary>
    public const int TailLines = 200;

    public static string Build(string version, VoiceConfig config, bool logText, string logFile, string updateLogFile)
    {
        var report = new StringBuilder()
            .AppendLine("MelveLia Voice " + version)
            .AppendLine("OS: " + Environment.OSVersion + ", .NET " + Environment.Version)
            .AppendLine("Text in log: " + (logText ? "yes" : "no"))
            .AppendLine()
            .AppendLine("Settings:")
            .AppendLine(JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true }));
        Tail(report, "Log", logFile);
        Tail(report, "Update log", updateLogFile);
        return report.ToString();
    }

    static void Tail(StringBuilder report, string title, string path)
    {
        report.AppendLine().AppendLine(title + " (" + path + "):");
        try
        {
            // Shared read: the log is still being written while it is copied.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var lines = new StreamReader(stream).ReadToEnd().Split('\n');
            foreach (var line in lines.Skip(Math.Max(0, lines.Length - TailLines))) report.AppendLine(line.TrimEnd('\r'));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            report.AppendLine("(not readable: " + ex.GetType().Name + ")");
        }
    }
}
