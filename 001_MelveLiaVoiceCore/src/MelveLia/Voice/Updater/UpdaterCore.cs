using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace MelveLia.Voice.Updater;

/// <summary>
/// What the updater was started with: the downloaded setup program, what to
/// relaunch afterwards, the logs, the expected hash and the pid of the Voice
/// process to wait out.
/// </summary>
internal sealed class UpdaterArgs
{
    /// <summary>The updater executable's file name.</summary>
    public const string ExeName = "MelveLia.Voice.Updater.exe";
    /// <summary>The switches Setup is always started with.</summary>
    public const string SilentSetupArgs = "/VERYSILENT /NORESTART /SUPPRESSMSGBOXES /SP-";

    /// <summary>
    /// Each path below is checked by RequirePath on parsing, so it is absolute and holds no double
    /// quote.
    /// </summary>
    public string Setup { get; set; } = "";
    public string Relaunch { get; set; } = "";
    /// <summary>Setup's own log, passed to it as <c>/LOG=</c>.</summary>
    public string SetupLog { get; set; } = "";
    public string UpdateLog { get; set; } = "";
    /// <summary>
    /// Parse refuses zero and negative values, so zero here means the switch was not given.
    /// </summary>
    public int WaitPid { get; set; }
    /// <summary>The expected sha256 of the setup file.</summary>
    public string Sha256 { get; set; } = "";
    /// <summary>
    /// Optional. When it is null or empty, ToArguments leaves --badge out entirely.
    /// </summary>
    public string? Badge { get; set; }
    /// <summary>Run without showing a window.</summary>
    public bool NoWindow { get; set; }

    /// <summary>
    /// The arguments this updater is started with - every path, the waited
    /// <em>pid</em>, the badge (if any) and <c>--no-window</c>.
    /// <see cref="Parse"/> is the reading side.
    /// </summary>
    public List<string> ToArguments()
    {
        // Every value switch is followed by its value as a separate item, which is the pairing
        // Parse expects when it reads the next item.
        var args = new List<string>
        {
            "--wait-pid", WaitPid.ToString(CultureInfo.InvariantCulture),
            "--setup", Setup,
            "--relaunch", Relaunch,
            "--setup-log", SetupLog,
            "--update-log", UpdateLog,
            "--sha256", Sha256,
        };
        // An empty badge is not passed on, because Parse would refuse an empty value as a relative
        // path.
        if (!string.IsNullOrEmpty(Badge)) { args.Add("--badge"); args.Add(Badge); }
        // This is the only switch with no value, so Parse checks for it before looking for a
        // value.
        if (NoWindow) args.Add("--no-window");
        return args;
    }

    /// <summary>
    /// Reads the list written by ToArguments in any order. An unknown switch, a switch with no
    /// value, or a bad value throws FormatException. When a switch repeats, the last value wins.
    /// </summary>
    public static UpdaterArgs Parse(IList<string> args)
    {
        var a = new UpdaterArgs();
        for (var i = 0; i < args.Count; i++)
        {
            var name = args[i];
            // This must come before the value check, or a trailing --no-window would be reported
            // as needing a value.
            if (name == "--no-window") { a.NoWindow = true; continue; }
            if (i + 1 >= args.Count) throw new FormatException(name + " needs a value");
            // The index advances past the value, so the loop resumes at the next switch.
            var value = args[++i];
            switch (name)
            {
                case "--wait-pid":
                    // NumberStyles.None refuses signs, spaces and separators, so only plain digits
                    // parse. A value above int.MaxValue fails TryParse and is refused too.
                    if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var pid) || pid <= 0)
                        throw new FormatException("--wait-pid is not a process id: " + value);
                    a.WaitPid = pid;
                    break;
                case "--setup":
                    a.Setup = RequirePath(name, value);
                    break;
                case "--relaunch":
                    a.Relaunch = RequirePath(name, value);
                    break;
                case "--setup-log":
                    a.SetupLog = RequirePath(name, value);
                    break;
                case "--update-log":
                    a.UpdateLog = RequirePath(name, value);
                    break;
                case "--badge":
                    a.Badge = RequirePath(name, value);
                    break;
                case "--sha256":
                    // The value must be exactly 64 hex digits, so an empty or short value never
                    // reaches the check at the end.
                    if (value.Length != 64 || !IsHex(value)) throw new FormatException("--sha256 is not a sha256: " + value);
                    a.Sha256 = value;
                    break;
                default:
                    throw new FormatException("unknown argument " + name);
            }
        }
        // Badge and --no-window are optional. Every other switch must have appeared, and each is
        // checked by the sentinel it keeps when it was absent.
        if (a.WaitPid == 0 || a.Setup.Length == 0 || a.Relaunch.Length == 0
            || a.SetupLog.Length == 0 || a.UpdateLog.Length == 0 || a.Sha256.Length == 0)
            throw new FormatException("--wait-pid, --setup, --relaunch, --setup-log, --update-log and --sha256 are required");
        return a;
    }

    /// <summary>Case does not matter.</summary>
    private static bool IsHex(string s)
    {
        foreach (var c in s)
            if (c is not (>= '0' and <= '9') and not (>= 'a' and <= 'f') and not (>= 'A' and <= 'F')) return false;
        return true;
    }

    /// <summary>
    /// The silent install's whole command line, log included. <c>/LOG=</c>
    /// takes a path written quoted.
    /// </summary>
    public string SetupCommandLine() => SilentSetupArgs + " /LOG=\"" + SetupLog + "\"";

    /// <summary>
    /// A path this process will pass on, so it must be absolute and hold no quote.
    /// </summary>
    private static string RequirePath(string name, string value)
    {
        // A quote is refused because SetupCommandLine wraps the setup log in quotes. One inside
        // the path would end the quoted path early.
        if (value.IndexOf('"') >= 0 || !IsFullyQualified(value))
            throw new FormatException(name + " must be an absolute path: " + value);
        return value;
    }

    /// <summary>Drive-rooted or UNC. Relative spellings and plain drive letters are refused.</summary>
    private static bool IsFullyQualified(string p)
        => p.StartsWith(@"\\", StringComparison.Ordinal)
           || (p.Length >= 3 && char.IsLetter(p[0]) && p[1] == ':' && (p[2] == '\\' || p[2] == '/'));
}

/// <summary>The text pair and easing maths. Static so headline, body and motion are testable.</summary>
internal static class UpdaterText
{
    /// <summary>Where the bar eases toward while Voice is closing.</summary>
    public const double ClosingTarget = 0.12;

    /// <summary>
    /// Where the bar eases toward while Setup installs. Setup's real progress
    /// is not reported, so the bar eases rather than tracks.
    /// </summary>
    public const double InstallingTarget = 0.90;

    /// <summary>Ease rate: the fraction of what is left that is closed per tick.</summary>
    public const double EaseRate = 0.045;

    public static string Headline(UpdaterStage stage) => stage switch
    {
        UpdaterStage.Updated => "Updated",
        UpdaterStage.Failed => "Update not installed",
        _ => "Updating…",
    };

    public static string Body(UpdaterStage stage) => stage switch
    {
        UpdaterStage.Installing => "Installing the new version…",
        UpdaterStage.Updated => "Updated successfully.",
        UpdaterStage.Failed => "MelveLia Voice is starting again on the version you had.",
        _ => "Closing MelveLia Voice…",
    };

    /// <summary>What the bar eases toward in each stage.</summary>
    public static double Target(UpdaterStage stage) => stage switch
    {
        UpdaterStage.Closing => ClosingTarget,
        UpdaterStage.Installing => InstallingTarget,
        _ => 1.0,
    };

    /// <summary>
    /// One ease step: close the fraction <paramref name="rate"/> of the way from
    /// <paramref name="current"/>, clamped to 0..1, to <paramref name="target"/>.
    /// A rate of zero or less jumps straight to the target.
    /// </summary>
    public static double EaseToward(double current, double target, double rate)
    {
        // A step from a value outside 0..1 is measured from the clamped value. For example,
        // current 0.5, target 0.9 and rate 0.045 give 0.5 + 0.4 × 0.045 = 0.518.
        if (rate <= 0) return target;
        if (current < 0) current = 0;
        if (current > 1) current = 1;
        return current + (target - current) * rate;
    }
}

/// <summary>
/// The whole updater, with the process and UI kept behind <see cref="IUpdaterHost"/>
/// so the order of operations is testable.
/// </summary>
internal static class UpdaterFlow
{
    /// <summary>
    /// How long Voice gets to close itself before Setup is left to close it.
    /// </summary>
    public static readonly TimeSpan VoiceExitTimeout = TimeSpan.FromMinutes(2);

    /// <summary>
    /// The order is: show Closing, wait for Voice, hold and check Setup, run it, show the outcome,
    /// then relaunch. The relaunch happens whether or not the install worked, so Voice always comes
    /// back. Returns 0 only when Setup exited with 0.
    /// </summary>
    public static int Run(UpdaterArgs a, IUpdaterHost host)
    {
        host.Show(UpdaterStage.Closing);
        host.Log("updater waiting for pid=" + a.WaitPid.ToString(CultureInfo.InvariantCulture));
        // A timeout does not stop the update. It is logged and the run continues to Setup.
        if (!host.WaitForExit(a.WaitPid, VoiceExitTimeout))
            host.Log("updater: Voice still running after " + VoiceExitTimeout.TotalMinutes.ToString(CultureInfo.InvariantCulture)
                     + " min; Setup closes it");

        host.Show(UpdaterStage.Installing);
        int status;
        // The held file stays open until Setup has finished running, so Setup runs the bytes that
        // were checked.
        using (var held = host.HoldSetup(a.Setup, a.Sha256, out var problem))
        {
            if (held is null)
            {
                host.Log("updater refused setup: " + problem);
                // -2 marks a setup that was refused before it was run. Any nonzero status shows
                // Failed and makes Run return 1.
                status = -2;
            }
            else
            {
                host.Log("updater checked setup: sha256 and signer match");

                var started = DateTime.UtcNow;
                status = host.RunSetup(a.Setup, a.SetupCommandLine());
                host.Log("updater setup exit=" + status.ToString(CultureInfo.InvariantCulture)
                         + " ms=" + ((long)(DateTime.UtcNow - started).TotalMilliseconds).ToString(CultureInfo.InvariantCulture));
            }
        }
        // Failed is shown before the relaunch, which matches the Failed body text saying Voice is
        // starting again on the version you had.
        host.Show(status == 0 ? UpdaterStage.Updated : UpdaterStage.Failed);
        host.Log(host.Start(a.Relaunch) ? "updater relaunched Voice" : "updater could not relaunch Voice");
        return status == 0 ? 0 : 1;
    }
}

/// <summary>
/// Whether the downloaded file is the pinned setup, both its bytes and its signer.
/// </summary>
internal static class SetupCheck
{
    /// <summary>The signer the setup program must carry.</summary>
    public const string PinnedSigner = "CN=Sample Signer, O=Sample Signer, L=Sampletown, S=WA, C=US";
    /// <summary>
    /// Opens the file and keeps it open, shared for reading only, so the bytes
    /// that were checked are the ones Setup runs.
    /// </summary>
    public static FileStream Hold(string path)
        => new(path, FileMode.Open, FileAccess.Read, FileShare.Read);

    /// <summary>null on success, otherwise the reason.</summary>
    public static string? Verify(FileStream held, string path, string expectedSha256, string signer)
    {
        string hash;
        using (var sha = System.Security.Cryptography.SHA256.Create())
        {
            // The stream is rewound so the hash always covers the whole file, whatever was read
            // from it before.
            held.Position = 0;
            hash = Hex(sha.ComputeHash(held));
        }

        // Hex yields lowercase, so the comparison ignores case. The expected value is trimmed, and
        // null is treated as empty, which never matches.
        if (!string.Equals(hash, (expectedSha256 ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            return "sha256 " + hash + " is not the verified " + expectedSha256;

        // WinVerifyTrust is given the held handle along with the path, so the signature is checked
        // on the file that is held open.
        var rc = WinTrust.VerifyEmbedded(path, held.SafeFileHandle.DangerousGetHandle());
        if (rc != 0) return "Authenticode refused it (0x" + rc.ToString("X8", CultureInfo.InvariantCulture) + ")";

        string subject;
        try
        {
            // Authenticode having passed, the signer's subject is read from the same file. A file
            // with no certificate throws, and that becomes the refusal reason.
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            subject = certificate.Subject;
        }
        catch (CryptographicException ex)
        {
            return "no signer certificate: " + ex.Message;
        }
        // The subject must equal the pinned string exactly, including case and order of its parts.
        return string.Equals(subject, signer, StringComparison.Ordinal)
            ? null : "signed by " + subject + ", not " + signer;
    }

    private static string Hex(byte[] bytes)
    {
        var h = new char[bytes.Length * 2];
        for (var i = 0; i < bytes.Length; i++)
        {
            // The high nibble comes first. For example, the byte 0xA7 becomes "a7".
            h[2 * i] = "0123456789abcdef"[bytes[i] >> 4];
            h[2 * i + 1] = "0123456789abcdef"[bytes[i] & 0xF];
        }
        return new string(h);
    }

    /// <summary>
    /// The documented WINTRUST_FILE_INFO + WINTRUST_DATA calling convention for
    /// verifying a file (wintrust.h, adapted to .NET).
    /// </summary>
    private static class WinTrust
    {
        /// <summary>
        /// The field order and types follow the native structure. The native code reads the memory
        /// by position, so it must not be reordered.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FileInfo
        {
            public uint CbStruct;
            public IntPtr FilePath;
            public IntPtr File;
            public IntPtr KnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct Data
        {
            public uint CbStruct;
            public IntPtr PolicyCallbackData;
            public IntPtr SipClientData;
            public uint UiChoice;
            public uint RevocationChecks;
            public uint UnionChoice;
            public IntPtr Choice;
            public uint StateAction;
            public IntPtr StateData;
            public IntPtr UrlReference;
            public uint ProvFlags;
            public uint UiContext;
            public IntPtr SignatureSettings;
        }

        private const uint UiNone = 2;
        private const uint RevokeNone = 0;
        private const uint ChoiceFile = 1;

        private const uint StateVerify = 1;
        private const uint StateClose = 2;

        /// <summary>
        /// URL retrieval is limited to the cache, so verification does not go to the network.
        /// </summary>
        private const uint CacheOnlyUrlRetrieval = 0x00001000;
        private static readonly IntPtr NoWindow = new(-1);

        // WINTRUST_ACTION_GENERIC_VERIFY_V2
        private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [DllImport("wintrust.dll", SetLastError = false, ExactSpelling = true)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref Data data);

        public static int VerifyEmbedded(string path, IntPtr handle)
        {
            var info = new FileInfo
            {
                CbStruct = (uint)Marshal.SizeOf<FileInfo>(),
                FilePath = Marshal.StringToHGlobalUni(path),
                File = handle,
            };
            // FileInfo is copied to unmanaged memory because Data carries it only as a pointer.
            var infoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfo>());
            try
            {
                Marshal.StructureToPtr(info, infoPtr, false);
                var data = new Data
                {
                    CbStruct = (uint)Marshal.SizeOf<Data>(),
                    UiChoice = UiNone,
                    RevocationChecks = RevokeNone,
                    UnionChoice = ChoiceFile,
                    Choice = infoPtr,
                    StateAction = StateVerify,
                    ProvFlags = CacheOnlyUrlRetrieval,
                };
                var action = GenericVerifyV2;
                // The result of the verify call is what is returned. The close call that follows
                // releases the state that verify kept, and its own result is not used.
                var rc = WinVerifyTrust(NoWindow, ref action, ref data);
                data.StateAction = StateClose;
                WinVerifyTrust(NoWindow, ref action, ref data);
                return rc;
            }
            finally
            {
                // Both the structure and the path string it points to were allocated here, so both
                // are freed, even if the call throws.
                Marshal.FreeHGlobal(infoPtr);
                Marshal.FreeHGlobal(info.FilePath);
            }
        }
    }
}
