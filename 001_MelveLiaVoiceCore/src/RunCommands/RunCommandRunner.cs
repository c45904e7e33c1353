/*
 * Launches a configured run-command entry and reports the outcome as a Started flag plus a short
 * Detail code. Start asks TryBuildStartInfo for a ProcessStartInfo, starts it, logs the pid
 * through VoiceLog, and returns "ok". TryBuildStartInfo resolves the entry's path through
 * RunCommandStore and picks the program to run by file extension: PowerShell for .ps1, cmd.exe for
 * .cmd and .bat, and the file itself otherwise. The working directory is always the resolved
 * file's folder. Failures return Detail "path", "start", or the type name of the exception thrown.
 */
using System.Diagnostics;

namespace MelveLia.Voice.Core.Text;

public readonly record struct RunCommandStartResult(bool Started, string Detail);

/// <summary>Launch a configured program or script (Windows).</summary>
public static class RunCommandRunner
{
    public static RunCommandStartResult Start(RunCommandEntry entry)
    {
        // An unresolvable path is reported as "path", and no process is attempted.
        if (!TryBuildStartInfo(entry, out var psi, out var ext) || psi is null)
            return new RunCommandStartResult(false, "path");

        try
        {
            // The using statement disposes only the Process handle after the pid is logged; the
            // launched program keeps running.
            using var proc = Process.Start(psi);
            if (proc is null)
                return new RunCommandStartResult(false, "start");
            VoiceLog.Write(
                "run start cue=" + RunCommandStore.NormalizeCue(entry.Cue) +
                " pid=" + proc.Id + " ext=" + ext.TrimStart('.') + " window=" + RunCommandStore.NormalizeWindow(entry.Window));
            return new RunCommandStartResult(true, "ok");
        }
        catch (Exception ex)
        {
            VoiceLog.Write("run start failed cue=" + RunCommandStore.NormalizeCue(entry.Cue), ex);
            // A launch that throws is reduced to the exception's type name, so callers get a short
            // code instead of a message.
            return new RunCommandStartResult(false, ex.GetType().Name);
        }
    }

    public static bool TryBuildStartInfo(RunCommandEntry entry, out ProcessStartInfo? psi, out string ext)
    {
        psi = null;
        ext = "";
        if (!RunCommandStore.TryResolvePath(entry.Path, out var resolved) || resolved is null)
            return false;
        var args = RunCommandStore.SanitizeArguments(entry.Arguments);
        ext = Path.GetExtension(resolved);

        string file;
        string cmdArgs;
        if (ext.Equals(".ps1", StringComparison.OrdinalIgnoreCase))
        {
            // Prefers PowerShell 7 under Program Files and falls back to Windows PowerShell in
            // System32.
            file = FindPwsh() ?? WindowsPowerShell();
            cmdArgs = $"-NoProfile -ExecutionPolicy Bypass -File \"{resolved}\"";
            if (args.Length > 0) cmdArgs += " " + args;
        }
        else if (ext.Equals(".cmd", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".bat", StringComparison.OrdinalIgnoreCase))
        {
            file = System32("cmd.exe");
            // With /s, cmd strips the outermost pair of quotes, so the quoted path and its
            // arguments are wrapped once more; C:\x\a.bat with -v becomes /d /s /c ""C:\x\a.bat"
            // -v".
            cmdArgs = $"/d /s /c \"\"{resolved}\"";
            if (args.Length > 0) cmdArgs += " " + args;
            cmdArgs += "\"";
        }
        else
        {
            file = resolved;
            cmdArgs = args;
        }

        // Hidden entries skip the shell and get no console window.
        var hidden = RunCommandStore.IsHidden(entry);
        psi = new ProcessStartInfo
        {
            FileName = file,
            Arguments = cmdArgs,
            WorkingDirectory = Path.GetDirectoryName(resolved) ?? "",
            UseShellExecute = !hidden,
            CreateNoWindow = hidden,
        };
        return true;
    }

    private static string System32(string exe) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), exe);

    private static string WindowsPowerShell() =>
        System32(Path.Combine("WindowsPowerShell", "v1.0", "powershell.exe"));

    private static string? FindPwsh()
    {
        var p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "PowerShell", "7", "pwsh.exe");
        return File.Exists(p) ? p : null;
    }
}
