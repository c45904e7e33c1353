using Microsoft.Win32;

namespace MelveLia.Voice.Core;

/// <summary>
/// Launch at sign-in: the per-user Run value, holding the command <see cref="RelaunchPolicy"/>
/// words (this exe with the autostart marker), so a launch at sign-in stays quiet.
/// </summary>
public static class AutoStart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "MelveLia Voice";

    /// <summary>Whether a Run value is set. A registry that can't be read counts as off.</summary>
    public static bool IsEnabled() => !string.IsNullOrWhiteSpace(Command());

    /// <summary>Writes or removes the Run value. Failures reach the caller, which reports them.</summary>
    public static void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
        if (enabled) key.SetValue(ValueName, RelaunchPolicy.RunValue(ExePath()));
        else key.DeleteValue(ValueName, throwOnMissingValue: false);
    }

    /// <summary>
    /// Adds the autostart marker to a Run value written before it existed, so that launch is told
    /// apart from one the user started. A value naming another exe is left alone.
    /// </summary>
    public static void EnsureTagged()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (exe is null || Command() is not { } value || !RelaunchPolicy.NeedsAutoStartTag(value, exe)) return;
            using var key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
            key.SetValue(ValueName, RelaunchPolicy.RunValue(exe));
            VoiceLog.Write("autostart tagged");
        }
        catch (Exception ex)
        {
            // A start-up tidy-up: the launch goes on without it.
            VoiceLog.Write("autostart tag failed", ex);
        }
    }

    /// <summary>The Run value's command, or null when it is missing or can't be read.</summary>
    internal static string? Command()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(ValueName) as string;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string ExePath() =>
        Environment.ProcessPath ?? throw new InvalidOperationException("No executable path to start at sign-in.");
}
