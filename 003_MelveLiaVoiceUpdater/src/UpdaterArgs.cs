/*
 * Holds the settings the updater is started with and converts them both ways. ToArguments writes
 * them as a flat list of flag and value pairs. Parse reads such a list back, rejecting unknown
 * flags, a flag with no value, malformed values and any missing required setting. When every value
 * passes Parse's checks, a list from ToArguments parses back to the same settings.
 * SetupCommandLine builds setup's silent command line, with the log path in quotes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MelveLia.Voice.Updater;

// What Voice hands the Updater. The Updater is spawned as its own process, so
// these cannot be in-memory: they are the one contract between the two.
internal sealed class UpdaterArgs
{
    // The Updater's own exe name.
    public const string ExeName = "MelveLia.Voice.Updater.exe";

    // /VERYSILENT and not /SILENT: Setup shows no progress bar of its own.
    public const string SilentSetupArgs = "/VERYSILENT /NORESTART /SUPPRESSMSGBOXES /SP-";

    /// <summary>
    /// Zero means unset. Parse rejects zero and negative ids, so a parsed instance always has a
    /// positive pid.
    /// </summary>
    public int WaitPid { get; set; }
    public string Setup { get; set; } = "";
    public string Relaunch { get; set; } = "";
    public string SetupLog { get; set; } = "";
    public string UpdateLog { get; set; } = "";
    /// <summary>
    /// Only Badge may stay null, because it is optional. ToArguments leaves it out when it is null
    /// or empty.
    /// </summary>
    public string Badge { get; set; }
    public bool NoWindow { get; set; }
    public string Sha256 { get; set; } = "";

    public List<string> ToArguments()
    {
        var a = new List<string>
        {
            "--wait-pid", WaitPid.ToString(CultureInfo.InvariantCulture),
            "--setup", Setup,
            "--relaunch", Relaunch,
            "--setup-log", SetupLog,
            "--update-log", UpdateLog,
            "--sha256", Sha256,
        };
        if (!string.IsNullOrEmpty(Badge)) { a.Add("--badge"); a.Add(Badge); }
        if (NoWindow) a.Add("--no-window");
        return a;
    }

    public static UpdaterArgs Parse(IList<string> args)
    {
        var u = new UpdaterArgs();
        // Flags may come in any order, and a repeated flag overwrites the earlier value.
        for (int i = 0; i < args.Count; i++)
        {
            string flag = args[i];
            // --no-window is the only flag without a value, so it is checked before a value is
            // consumed.
            if (flag == "--no-window") { u.NoWindow = true; continue; }
            if (i + 1 >= args.Count)
                throw new FormatException(flag + " needs a value");
            // The pre-increment consumes the value, so the loop's own increment lands on the next
            // flag. For example, with ["--setup", "C:\s.exe", ...], i goes from 0 to 1 here, then
            // to 2.
            string v = args[++i];
            switch (flag)
            {
                case "--wait-pid":
                    // NumberStyles.None allows digits only, so signs, spaces and separators fail,
                    // while "007" parses to 7.
                    if (!int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out int pid) || pid <= 0)
                        throw new FormatException("--wait-pid is not a process id: " + v);
                    u.WaitPid = pid;
                    break;
                case "--setup": u.Setup = RequirePath(flag, v); break;
                case "--relaunch": u.Relaunch = RequirePath(flag, v); break;
                case "--setup-log": u.SetupLog = RequirePath(flag, v); break;
                case "--update-log": u.UpdateLog = RequirePath(flag, v); break;
                case "--badge": u.Badge = RequirePath(flag, v); break;
                case "--sha256":
                    // The value must be exactly 64 hex characters, in either case, meaning 32
                    // bytes. The case is kept as given.
                    if (v.Length != 64 || !IsHex(v))
                        throw new FormatException("--sha256 is not a sha256: " + v);
                    u.Sha256 = v;
                    break;
                default:
                    throw new FormatException("unknown argument " + flag);
            }
        }
        // A half-filled contract is a bug, not a fallback.
        if (u.WaitPid == 0 || u.Setup.Length == 0 || u.Relaunch.Length == 0
            || u.SetupLog.Length == 0 || u.UpdateLog.Length == 0 || u.Sha256.Length == 0)
            throw new FormatException("--wait-pid, --setup, --relaunch, --setup-log, --update-log and --sha256 are required");
        return u;
    }

    private static bool IsHex(string s) => s.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'));

    /// <summary>
    /// RequirePath rejects double quotes in paths, so the quoted log path cannot close its quotes
    /// early. For example, C:\Logs\setup.log gives /LOG="C:\Logs\setup.log".
    /// </summary>
    public string SetupCommandLine() =>
        SilentSetupArgs + " /LOG=\"" + SetupLog + "\"";

    // A relative path written into the contract would resolve against the
    // Updater's cwd instead of Voice's.
    private static string RequirePath(string name, string value)
    {
        if (value.IndexOf('"') >= 0 || !IsFullyQualified(value))
            throw new FormatException(name + " must be an absolute path: " + value);
        return value;
    }

    /// <summary>
    /// Accepts "C:\x", "d:/x" and "\\host\share\x". Rejects "C:x", "\x" and "logs\x".
    /// </summary>
    private static bool IsFullyQualified(string p) =>
        // C:\..., C:/..., \\server\share\...
        p.StartsWith("\\\\", StringComparison.Ordinal)
        || (p.Length >= 3 && char.IsLetter(p[0]) && p[1] == ':' && (p[2] == '\\' || p[2] == '/'));
}
