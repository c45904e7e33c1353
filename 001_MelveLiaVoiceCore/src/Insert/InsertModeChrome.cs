using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.Hook;

namespace MelveLia.Voice.Core.Insert;

/// <summary>
/// Snapshot of the insert mode chrome (process, mode, hint text).
/// </summary>
public readonly record struct InsertModeSnapshot(
    string Id,
    string ShortLabel,
    string FullLabel,
    string Process,
    string BrushKey,
    string ColorHex,
    string Icon,
    string Hint);

public static class InsertModeChrome
{
    public const string DefaultBrushKey = "ModeDefaultBrush";
    public const string ChatBrushKey = "ModeChatBrush";
    public const string EmailBrushKey = "ModeEmailBrush";
    public const string CodeBrushKey = "ModeCodeBrush";
    public const string DefaultColorHex = "#52B78A";
    public const string ChatColorHex = "#5DB6C9";
    public const string EmailColorHex = "#D08BE0";
    public const string CodeColorHex = "#8B9FE8";
    /// <summary>
    /// Light-theme picks, deeper teal / violet / indigo read better on a pale panel.
    /// The dark theme keeps ChatColorHex, EmailColorHex and CodeColorHex.
    /// </summary>
    public const string ChatLightColorHex = "#358D9F";
    public const string EmailLightColorHex = "#BB57D2";
    public const string CodeLightColorHex = "#607CE0";
    public const string DefaultIcon = "Tag";
    public const string ChatIcon = "Message";
    public const string EmailIcon = "Email";
    public const string CodeIcon = "Terminal";
    public const string NoAppCaption = "No app focused";

    /// <summary>
    /// The focused window is elevated, our user level hook cannot reach it. One shared
    /// warning, never a per app record, so every elevated app gets the same tell.
    /// Neither dot is breaking at this size, amber reads as heads up where red reads as error.
    /// </summary>
    public const string AdminId = "admin";
    public const string AdminBrushKey = "WarningBrush";
    public const string AdminColorHex = "#ED874C";
    public const string AdminIcon = "Shield";
    public const string AdminHint =
        "Admin app: the hotkey can't reach Voice here. Click the overlay to dictate; the text is copied for you to paste.";

    /// <param name="cfg">Optional in-memory config, avoids reloading from disk on every snap.</param>
    public static InsertModeSnapshot Current(VoiceConfig? cfg = null)
    {
        // Reads from disk only when the caller passes no config.
        cfg ??= VoiceConfig.Load();
        // the hook's foreground watcher already tracks every external window, so use it
        // and only ask Win32 on a cold start, saves a GetForegroundWindow per refresh
        var target = MelveLia.Voice.Core.Hook.ForegroundWatcher.Current?.LastExternal ?? IntPtr.Zero;
        string? process = target != IntPtr.Zero
            ? ForegroundProcess.Name(target)
            : null;
        // Falls back to asking for the foreground process when the watcher has no external window
        // yet or its name didn't resolve.
        if (string.IsNullOrWhiteSpace(process))
        {
            process = ForegroundProcess.Name();
        }

        // no pack and no override ran for an elevated window, its process never resolves,
        // so without this every admin app read as "Default" with the green chrome
        if (target != IntPtr.Zero && IsElevated(target))
        {
            return Admin(process);
        }

        return From(process, cfg);
    }

    /// <summary>The admin snapshot, orange Shield chrome.</summary>
    public static InsertModeSnapshot Admin(string process)
    {
        // AppCaption blanks empty names and our own process, so the admin hint is shown without an
        // app name.
        var shownProcess = AppCaption(process);
        return new InsertModeSnapshot(AdminId, "Admin", "Admin app", shownProcess, AdminBrushKey, AdminColorHex, AdminIcon, AdminHint);
    }

    public static InsertModeSnapshot From(string process, VoiceConfig cfg)
    {
        var mode = ContextMode.Resolve(process, cfg);
        var shownProcess = AppCaption(process);
        var id = mode.Id;
        return new InsertModeSnapshot(
            id,
            ShortLabel(id),
            mode.Label,
            shownProcess,
            BrushKey(id),
            ColorHex(id),
            Icon(id),
            Hint(mode, shownProcess));
    }

    public static string ShortLabel(string id)
    {
        // Ids not listed fall back to Default, including AdminId. Admin chrome comes only from
        // Admin(). The four switches must list the same ids.
        return ContextMode.Normalize(id) switch
        {
            "chat" => "Chat",
            "email" => "Email",
            "code" => "Code",
            _ => "Default"
        };
    }

    public static string BrushKey(string id)
    {
        return ContextMode.Normalize(id) switch
        {
            "chat" => ChatBrushKey,
            "email" => EmailBrushKey,
            "code" => CodeBrushKey,
            _ => DefaultBrushKey
        };
    }

    public static string ColorHex(string id)
    {
        return ContextMode.Normalize(id) switch
        {
            "chat" => ChatColorHex,
            "email" => EmailColorHex,
            "code" => CodeColorHex,
            _ => DefaultColorHex
        };
    }

    /// <summary>
    /// Same chrome as the app pack row icons, never reuse app logos for mode tiles.
    /// </summary>
    public static string Icon(string id)
    {
        return ContextMode.Normalize(id) switch
        {
            "chat" => ChatIcon,
            "email" => EmailIcon,
            "code" => CodeIcon,
            _ => DefaultIcon
        };
    }

    public static string AppCaption(string process)
    {
        var normalized = ContextMode.NormalizeProcess(process);
        // Our own app is blanked so the hint shows only the mode label. Other names come back
        // trimmed but not normalized.
        if (normalized.Length == 0 || IsOwnProcess(normalized))
        {
            return "";
        }

        return process.Trim();
    }

    public static string Hint(ContextMode mode, string shownProcess)
    {
        // An empty caption gives the bare label. Otherwise the text reads "<label> for <process>".
        if (shownProcess.Length == 0)
        {
            return mode.Label;
        }

        return $"{mode.Label} for {shownProcess}";
    }

    public static bool IsOwnProcess(string normalizedProcess)
    {
        // Expects the ContextMode.NormalizeProcess form, as AppCaption passes it. A raw process
        // name may not match.
        return normalizedProcess == "melvelia.voice.app" ||
               normalizedProcess == "melvelia.voice";
    }

    /// <summary>
    /// Seam, the real Win32 check reads another process's token, swapped in tests.
    /// </summary>
    internal static Func<nint, bool> IsElevated { get; set; } =
        hwnd => TargetIntegrity.BlocksInput(hwnd);
}
