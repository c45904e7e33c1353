namespace MelveLia.Voice.Core;

/// <summary>
/// Which launches are automatic ones, and whether a launch may ask the running copy to show its
/// window.
/// </summary>
public static class RelaunchPolicy
{
    /// <summary>
    /// The marker added to the Run-key command, so a launch at sign-in can tell itself apart from
    /// one the user started.
    /// </summary>
    public const string AutoStartArg = "--autostart";

    /// <summary>The marker carried by a relaunch made to apply a theme change.</summary>
    public const string ThemeRestartArg = "--theme-restart";

    /// <summary>The Run-key command for the given executable, carrying the autostart marker.</summary>
    public static string RunValue(string exePath) => $"\"{exePath.Trim().Trim('"')}\" {AutoStartArg}";

    /// <summary>
    /// Whether the Run key's command has to be brought up to date with the one that would write it
    /// today.
    ///
    /// It corrects a command that is ours and is missing the marker, and leaves one pointing
    /// anywhere else alone.
    /// </summary>
    /// <param name="runValue">What the Run key holds now.</param>
    /// <param name="exePath">Where this copy is installed to.</param>
    public static bool NeedsAutoStartTag(string runValue, string exePath)
    {
        // When either value is empty, nothing is rewritten.
        if (string.IsNullOrWhiteSpace(runValue) || string.IsNullOrWhiteSpace(exePath))
        {
            return false;
        }

        // The path is compared whole rather than searched for, so a command that points at another
        // executable whose path merely contains this one is left alone.
        var value = runValue.Trim();
        // A command that already carries the marker anywhere in it is left as it is.
        if (value.Contains(AutoStartArg, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The match is the whole path, without its quotes, compared case-insensitively. A command
        // that has arguments other than the marker therefore never matches.
        return value.Trim('"').Trim().Equals(exePath.Trim().Trim('"'), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The command line carries the autostart marker.</summary>
    public static bool IsAutoStart(IReadOnlyList<string> args)
    {
        if (args == null)
        {
            return false;
        }
        foreach (var arg in args)
        {
            // Accepts -autostart and /autostart as well as the double-dash form.
            // Null or blank entries are skipped. Every leading dash or slash is trimmed off, so
            // "---autostart" matches as well.
            if (!string.IsNullOrWhiteSpace(arg) && arg.Trim().TrimStart('-', '/').Equals("autostart", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Whether a second launch should ask the running instance to show its window.
    ///
    /// Automatic launches do not, because there is nothing to show the user at sign-in.
    /// </summary>
    public static bool ShouldSignalRunningInstance(IReadOnlyList<string> args) => !IsAutoStart(args);

    /// <summary>
    /// Whether this launch is a relaunch made to apply a theme change, marked by
    /// <see cref="ThemeRestartArg"/>.
    /// </summary>
    public static bool IsThemeRestart(IReadOnlyList<string> args) =>
        args is not null && args.Any(a => string.Equals(a?.Trim(), ThemeRestartArg, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The named event a launch signals to have the running copy show its dashboard.
    /// </summary>
    public const string ShowEventName = @"Local\MelveLia.Voice.ShowDashboard";
}
