/*
 * Resolves two debug switches, saving recordings and logging transcript text, from three sources
 * in order: launch flags, then environment variables, then a fallback. ApplyLaunchArgs stores flag
 * results in static fields, so it must run before the properties are read for the flags to count.
 * The properties re-read the environment on every access. When nothing else decides,
 * SaveRecordings loads the config and LogText follows SaveRecordings.
 */
using MelveLia.Voice.Core.Config;

namespace MelveLia.Voice.Core.Config;

/// <summary>
/// Reads MELVELIA_VOICE_SAVE_RECORDINGS / MELVELIA_VOICE_LOG_TEXT and CLI flags.
/// Env wins when present; otherwise falls back to config.json save_recordings.
/// </summary>
public static class VoiceDebug
{
    public const string SaveRecordingsEnv = "MELVELIA_VOICE_SAVE_RECORDINGS";
    public const string LogTextEnv = "MELVELIA_VOICE_LOG_TEXT";

    private static bool? _saveRecordingsCli;
    private static bool? _logTextCli;

    public static void ApplyLaunchArgs(IReadOnlyList<string> args)
    {
        if (args is null) return;
        for (var i = 0; i < args.Count; i++)
        {
            var arg = args[i];
            if (string.IsNullOrWhiteSpace(arg)) continue;
            // Leading dashes and slashes are stripped, so "--log-text", "-log-text" and
            // "/log-text" all match. Unknown arguments are ignored, and a later flag overrides an
            // earlier one for the same switch.
            var flag = arg.Trim().TrimStart('-', '/');
            if (flag.Equals("save-recordings", StringComparison.OrdinalIgnoreCase)
                || flag.Equals("save-recordings=on", StringComparison.OrdinalIgnoreCase)
                || flag.Equals("dump-audio", StringComparison.OrdinalIgnoreCase))
            {
                _saveRecordingsCli = true;
            }
            else if (flag.Equals("save-recordings=off", StringComparison.OrdinalIgnoreCase)
                     || flag.Equals("no-save-recordings", StringComparison.OrdinalIgnoreCase))
            {
                _saveRecordingsCli = false;
            }
            else if (flag.Equals("log-text", StringComparison.OrdinalIgnoreCase)
                     || flag.Equals("log-text=on", StringComparison.OrdinalIgnoreCase))
            {
                _logTextCli = true;
            }
            else if (flag.Equals("log-text=off", StringComparison.OrdinalIgnoreCase)
                     || flag.Equals("no-log-text", StringComparison.OrdinalIgnoreCase))
            {
                _logTextCli = false;
            }
        }
    }

    public static bool SaveRecordings
    {
        get
        {
            if (_saveRecordingsCli is { } cli) return cli;
            var env = Environment.GetEnvironmentVariable(SaveRecordingsEnv);
            // Values outside both the truthy and falsy sets, such as "maybe", fall through to the
            // config file.
            if (IsTruthy(env)) return true;
            if (IsFalsy(env)) return false;
            return VoiceConfig.Load().SaveRecordings;
        }
    }

    /// <summary>Persist transcript text in short-audio.events.jsonl (default: on when recordings are saved).</summary>
    public static bool LogText
    {
        get
        {
            if (_logTextCli is { } cli) return cli;
            var env = Environment.GetEnvironmentVariable(LogTextEnv);
            if (IsTruthy(env)) return true;
            if (IsFalsy(env)) return false;
            // With no flag or environment setting, text logging follows SaveRecordings, so it
            // inherits that property's own flag, environment and config chain.
            return SaveRecordings;
        }
    }

    /// <summary>
    /// Clears only the flag overrides; environment variables still apply afterwards.
    /// </summary>
    public static void ResetForTests()
    {
        _saveRecordingsCli = null;
        _logTextCli = null;
    }

    /// <summary>
    /// Matching ignores case but not surrounding whitespace, so " on" is neither truthy nor falsy.
    /// </summary>
    private static bool IsTruthy(string? value)
        => value is not null
           && (value.Equals("1", StringComparison.OrdinalIgnoreCase)
               || value.Equals("true", StringComparison.OrdinalIgnoreCase)
               || value.Equals("yes", StringComparison.OrdinalIgnoreCase)
               || value.Equals("on", StringComparison.OrdinalIgnoreCase));

    private static bool IsFalsy(string? value)
        => value is not null
           && (value.Equals("0", StringComparison.OrdinalIgnoreCase)
               || value.Equals("false", StringComparison.OrdinalIgnoreCase)
               || value.Equals("no", StringComparison.OrdinalIgnoreCase)
               || value.Equals("off", StringComparison.OrdinalIgnoreCase));
}
