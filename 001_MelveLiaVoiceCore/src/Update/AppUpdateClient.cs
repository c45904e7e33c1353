using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace MelveLia.Voice.Core.Update;

/// Reads the public feed and decides whether the installer beats this
/// running copy. No auth: the feed is public like every other download
/// the install page offers, so the client is a plain GET with no token.
/// <summary>The outcome of one feed GET: the manifest when it parsed, else the
/// failure distinction callers need. <see cref="StatusCode"/> is 0 only for a
/// request that never completed; non-success carries the real status so a
/// 429/5xx retries like the installer fetch does instead of failing closed.</summary>
public readonly record struct AppUpdateCheck(
    AppUpdateManifest? Manifest,
    int StatusCode,
    bool Unreachable)
{
    /// <summary>A request that never got a usable answer (offline, TLS, DNS).</summary>
    public static AppUpdateCheck NetworkFailure { get; } = new(null, 0, true);

    /// <summary>
    /// Non-success answer with no manifest; the status decides whether ShouldRetryFeed tries again.
    /// </summary>
    public static AppUpdateCheck Http(int statusCode) => new(null, statusCode, false);

    /// <summary>
    /// Manifest is null when the body fails Parse; the status stays as sent so callers can tell a
    /// bad body from a failed request.
    /// </summary>
    public static AppUpdateCheck FromBody(string json, int statusCode) =>
        new(AppUpdateClient.Parse(json), statusCode, false);

    /// Parses the body against the given pinned keys; null falls back to the
    /// keys the app ships.
    internal static AppUpdateCheck FromBody(string json, int statusCode, IReadOnlyList<string>? pinnedPublicKeys) =>
        pinnedPublicKeys is null
            ? FromBody(json, statusCode)
            : new AppUpdateCheck(AppUpdateClient.Parse(json, pinnedPublicKeys), statusCode, false);
}

public static partial class AppUpdateClient
{
    // Leaves the website publishes under the feed path, kept in one place
    // instead of being retyped per call site.
    public const string SetupLeaf = "MelveLia-Voice-Setup-x64.exe";
    public const string LatestLeaf = "latest.json";
    public const string FeedPath = "/voice/rel/";

    // Staged alongside the installer and only renamed on a sha256 match.
    // The commit is in the name so a later, different installer never
    // appends onto a half-written one for an older app.
    public const string PartSuffix = ".part";

    // Holds the last response's validator for that commit's URL, so an
    // interrupted three-hundred-megabyte fetch resumes instead of
    // restarting from zero on the next pass.
    public const string EtagSuffix = ".etag";

    // The only authority this client will dial, baked in.
    public const string ProductionOrigin = "https://voice-updates.example";

    /// System32 prefix for plumbing binaries, so a writable PATH entry
    /// earlier in the list cannot swap them.
    public const string SystemRootBin = @"%SystemRoot%\System32\";
    public const string AppExeName = "MelveLia.Voice.App.exe";

    /// Folder under <c>%LocalAppData%\Programs</c> where the installer writes
    /// a current-user install.
    public const string ProgramsFolderName = "MelveLia Voice";

    /// How far ahead of now a published build stamp may be before it is
    /// treated as bogus.
    public static readonly TimeSpan MaxBuiltAtAhead = TimeSpan.FromDays(1);
    /// <summary>
    /// 4 MiB per range request: 4 &lt;&lt; 20 is 4,194,304 bytes.
    /// </summary>
    public const int SetupChunkBytes = 4 << 20;

    /// Hard cap on the JSON body while downloading. The body is a couple of
    /// hundred bytes; without a cap HttpClient buffers whatever the server
    /// sends in full before Parse can reject it, so a hostile or misrouted
    /// endpoint could allocate without bound. Oversized bodies are treated
    /// as a failed check, the same as any other non-success response.
    public const int MaxFeedBytes = 64 * 1024;

    /// Same fail-closed stance as Parse's minimum limits, on the other end:
    /// a manifest whose size cannot describe a plausible installer must not
    /// start a read this client would never finish. A MelveLia Voice setup
    /// is tens of megabytes; 512 MiB is far above any legitimate release yet
    /// still bounds what a hostile regular file can make the download
    /// buffer once the final length matches the advertised size.
    public const long MaxSetupBytes = 512 * 1024 * 1024;

    /// A failed check waited out the full poll interval before
    /// retrying, so one HTTP 500 or one timeout left an update — even a
    /// security one — missing for hours. A short in-band retry absorbs
    /// transient glitches while a genuinely down endpoint still costs
    /// only this few seconds per check.
    public const int FeedAttempts = 3;
    /// <summary>
    /// attempt 1 waits 1s, 2 waits 2s, 3 and later cap at 4s; the shift binds looser than the
    /// minus, so it reads 1 &lt;&lt; (attempt - 1).
    /// </summary>
    public static TimeSpan FeedRetryDelay(int attempt) =>
        TimeSpan.FromSeconds(Math.Min(4, 1 << Math.Max(1, attempt) - 1));

    /// <summary>
    /// Bound on transient chunk failures before a download gives up; each wait comes from
    /// RetryDelay.
    /// </summary>
    public const int MaxTransientSetupRetries = 12;

    /// Only a failure that could plausibly be transient earns the retry.
    /// Answers that would come back the same on a second try (a 404, a body
    /// missing its security fields, an oversized reply) are not retried.
    public static bool ShouldRetryFeed(AppUpdateCheck check) =>
        check.Manifest is null && (check.Unreachable || IsTransientSetupStatus(check.StatusCode));

    /// The HTTP answers a retry can plausibly change: timeout, throttling
    /// and server-side failure.
    public static bool IsTransientSetupStatus(int statusCode) =>
        statusCode is 408 or 429 or >= 500 and <= 599;

    /// A .part file belongs to one setup name and one commit, so bytes
    /// fetched for another release are never resumed onto.
    public static string PartFileName(string setupFileName, string commit)
    {
        // Throws on any name but the steady leaf, so a .part never carries a versioned or foreign
        // name.
        var setup = RequireSetupFileName(setupFileName);
        var sha = ShortSha(commit);
        // An empty commit still yields a distinct, fixed name instead of a double dot before the
        // suffix.
        return setup + "." + (sha.Length == 0 ? "unknown" : sha) + PartSuffix;
    }

    /// Inclusive end of the next chunk starting at <paramref name="from"/>,
    /// clamped to the total when it is known. null when there is nothing left
    /// to fetch.
    public static long? ChunkEnd(long from, long chunkBytes, long total)
    {
        // A negative offset cannot be requested, so it reads as nothing left.
        if (from < 0) return null;
        if (total > 0 && from >= total) return null;
        // A zero or negative chunk size would give an end before the start; one byte keeps the
        // range valid.
        if (chunkBytes < 1) chunkBytes = 1;
        // Inclusive end: from 0 with 4 MiB chunks gives 4,194,303; with total 1,000 it clamps to
        // 999.
        var end = from + chunkBytes - 1;
        if (total > 0 && end > total - 1) end = total - 1;
        return end;
    }

    /// Classifies one chunk response against what was asked.
    ///
    /// A 206 at the requested offset is appended; a 206 at another offset
    /// or a 200 would renumber every byte after it if appended, so the
    /// transfer restarts instead. Any other status fails the chunk.
    public static ChunkOutcome ClassifyChunk(int statusCode, long requestedFrom, long? rangeFrom) => statusCode switch
    {
        206 when rangeFrom == requestedFrom => ChunkOutcome.Append,
        206 or 200 => ChunkOutcome.Restart,
        // 416 can be no more than a transfer that outlived its object or a
        // server that misread the range.
        416 => ChunkOutcome.Restart,
        _ => ChunkOutcome.Fail,
    };

    /// Capped exponential backoff, no jitter: 2, 4, 8, 16, then 30 seconds.
    public static TimeSpan RetryDelay(int attempt)
    {
        // Attempts below one read as the first, so the shortest wait is 2 seconds.
        if (attempt < 1) attempt = 1;
        // 1 << 5 and up would exceed 30 anyway, so the cap is applied before shifting further.
        var seconds = attempt >= 5 ? 30 : 1 << attempt;
        return TimeSpan.FromSeconds(Math.Min(30, seconds));
    }

    /// Needs an update when remote is not already installed (any direction).
    /// Any difference in commit reads as an offer, so a feed that reverts its
    /// latest still reaches copies that installed the newer build.
    public static bool NeedsUpdate(string localCommit, string remoteCommit)
    {
        // No remote commit means nothing to offer, whatever the local state.
        var r = (remoteCommit ?? "").Trim();
        if (r.Length == 0) return false;
        var l = (localCommit ?? "").Trim();
        // An unknown local commit always takes the offer.
        if (l.Length == 0) return true;
        return !l.Equals(r, StringComparison.OrdinalIgnoreCase);
    }

    /// True when the commits differ and the remote installer is newer than
    /// this install, or this install carries no build stamp. False when the
    /// commits are equal or the remote timestamp is unusable or in the future.
    public static bool NeedsUpdate(
        string localCommit,
        string remoteCommit,
        DateTimeOffset? localBuiltAt,
        string? remoteBuiltAt,
        DateTimeOffset? now = null)
    {
        if (!NeedsUpdate(localCommit, remoteCommit)) return false;
        // An unparseable remote stamp refuses the update rather than guessing its order.
        if (ParseBuiltAt(remoteBuiltAt) is not { } remote) return false;
        if (IsFromTheFuture(remote, now ?? DateTimeOffset.UtcNow)) return false;
        // No local stamp (a by-hand build) accepts any differing remote; otherwise the remote must
        // be strictly later.
        return localBuiltAt is not { } local || remote > local;
    }

    /// True when the published timestamp is further ahead of now than any
    /// plausible clock skew, i.e. somebody else's putative future.
    public static bool IsFromTheFuture(DateTimeOffset builtAt, DateTimeOffset now) =>
        builtAt > now + MaxBuiltAtAhead;

    /// The AssemblyMetadata key CI writes: the release's own moment, which
    /// a by-hand build never sets.
    public const string BuiltAtMetadataKey = "MelveLiaBuiltAt";

    public static DateTimeOffset? ResolveBuiltAt(IEnumerable<AssemblyMetadataAttribute>? metadata)
    {
        if (metadata is null) return null;
        foreach (var attribute in metadata)
        {
            if (!string.Equals(attribute.Key, BuiltAtMetadataKey, StringComparison.Ordinal))
                continue;
            // The first matching key wins; a bad value there returns null instead of looking
            // further.
            return ParseBuiltAt(attribute.Value);
        }

        return null;
    }

    /// Reads the build stamp the assembly metadata attribute holds; null
    /// when it is missing or unreadable.
    public static DateTimeOffset? ReadBuiltAt(Assembly? assembly)
    {
        if (assembly is null) return null;
        try
        {
            // Reflection over attributes can throw, so any failure reads as no stamp.
            return ResolveBuiltAt(assembly.GetCustomAttributes<AssemblyMetadataAttribute>());
        }
        catch
        {
            return null;
        }
    }

    /// Parses the manifest's <c>built_at</c> (normally ISO-8601 with a
    /// trailing <c>Z</c>). A missing or tampered value must compare false.
    public static DateTimeOffset? ParseBuiltAt(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // A stamp with no offset is taken as UTC, and the result is shifted to UTC, so comparisons
        // never depend on the machine's zone.
        return DateTimeOffset.TryParse(
            text.Trim(),
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal
                | System.Globalization.DateTimeStyles.AssumeUniversal,
            out var parsed)
            ? parsed
            : null;
    }

    public static string ShortSha(string? commit)
    {
        var t = (commit ?? "").Trim();
        // Seven characters, or the whole trimmed value when shorter.
        return t.Length <= 7 ? t : t[..7];
    }

    // The status shown when an update exists but this copy runs from
    // somewhere other than the installed location.
    public static string NotInstalledStatus(string commit) =>
        (ShortSha(commit).Length == 0
            ? "An update is out"
            : "Update " + ShortSha(commit) + " is out")
        + ", but this copy of Voice is not the installed one, so it can't update itself.";

    /// <summary>Mebibytes, one decimal below 9.95 and whole numbers from
    /// there up.</summary>
    public static string FormatMegabytes(long bytes)
    {
        if (bytes < 0) bytes = 0;
        var mib = bytes / 1_048_576.0;
        // 9.95 MiB and up would print as "10.0", so from there whole numbers take over: 9.94 MiB
        // shows "9.9", 9.96 shows "10".
        if (mib < 9.95) return mib.ToString("0.0");
        return Math.Round(mib, MidpointRounding.AwayFromZero).ToString("0");
    }

    /// <summary>Progress wording: <c>12.3 / 45.2 MB</c> when the total is
    /// known, the copied size alone otherwise.</summary>
    public static string FormatByteProgress(long copied, long total)
    {
        if (copied < 0) copied = 0;
        return total > 0
            ? $"{FormatMegabytes(copied)} / {FormatMegabytes(total)} MB"
            : $"{FormatMegabytes(copied)} MB";
    }

    /// The running build's commit, read from the version value the host
    /// embeds: <c>1.0.N+sha</c>. The part after the last '+', or the whole
    /// first line when there is none.
    public static string ResolveLocalCommit(string? informationalVersion)
    {
        var version = FirstLine(informationalVersion);
        // The last '+' so that "1.0.5+abc" yields "abc"; a trailing '+' leaves the whole line.
        var plus = version.LastIndexOf('+');
        return plus >= 0 && plus + 1 < version.Length
            ? version[(plus + 1)..]
            : version;
    }

    private static string FirstLine(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var t = text.Trim();
        // Only the first line counts, so a multi-line value cannot carry extra text into the
        // commit.
        var cut = t.IndexOfAny(new[] { '\r', '\n' });
        return cut >= 0 ? t[..cut].Trim() : t;
    }

    /// Hex commit ids of 7 to 64 characters, either case.
    public static bool IsCommitSha(string? commit)
    {
        var t = (commit ?? "").Trim();
        if (t.Length is < 7 or > 64) return false;
        foreach (var c in t)
        {
            if (!(c is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F'))
                return false;
        }

        return true;
    }

    /// Parses and validates the feed manifest. Missing, bad signature, or
    /// impossible values fail closed so a tampered manifest cannot steer
    /// the download elsewhere.
    public static AppUpdateManifest? Parse(string? json)
        => Parse(json, AppUpdateSignature.PinnedPublicKeys);

    /// Test seam: one pinned key so the fixture is the trust root the
    /// verifier uses. Production passes nothing and takes the baked-in key.
    internal static AppUpdateManifest? Parse(string? json, string publicKeyBase64)
        => Parse(json, AppUpdateSignature.Pin(new[] { publicKeyBase64 }));

    internal static AppUpdateManifest? Parse(string? json, IReadOnlyList<string> pinnedPublicKeys)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        AppUpdateDto? dto;
        try
        {
            // Unknown JSON fields are ignored; missing ones keep the DTO defaults.
            dto = JsonSerializer.Deserialize<AppUpdateDto>(json);
        }
        catch (JsonException)
        {
            return null;
        }

        if (dto is null) return null;

        string setup;
        try
        {
            // Only the steady leaf passes here; a versioned name is checked separately through
            // setup_file.
            setup = RequireSetupFileName(dto.Setup);
        }
        catch (InvalidOperationException)
        {
            return null;
        }
        var commit = (dto.Commit ?? "").Trim();
        if (!IsCommitSha(commit)) return null;
        // Zero, negative or above 512 MiB fails, so no download starts that could not finish or
        // could grow without bound.
        if (dto.SizeBytes is <= 0 or > MaxSetupBytes) return null;
        if (NormalizeSha256Hex(dto.Sha256) is not { } sha256) return null;
        var builtAt = (dto.BuiltAt ?? "").Trim();
        // A line break in built_at would split logged or displayed lines, so the manifest is
        // refused.
        if (builtAt.Contains('\r') || builtAt.Contains('\n')) return null;
        var shortSha = (dto.CommitShort ?? "").Trim();
        // An invalid short commit falls back to the first seven of the full one.
        if (!IsCommitSha(shortSha)) shortSha = ShortSha(commit);
        var manifest = new AppUpdateManifest(
            Name: string.IsNullOrWhiteSpace(dto.Name) ? ProgramsFolderName : dto.Name.Trim(),
            Commit: commit,
            CommitShort: shortSha,
            BuiltAt: builtAt,
            Setup: setup,
            Sha256: sha256,
            SizeBytes: dto.SizeBytes,
            Url: (dto.Url ?? "").Trim(),
            Signature: (dto.Signature ?? "").Trim(),
            SignatureAlg: (dto.SignatureAlg ?? "").Trim(),
            SetupFile: VersionedSetupFor(dto.SetupFile, sha256));

        // An empty pin list skips the signature check; otherwise the
        // manifest must verify against one of the pinned keys.
        if (pinnedPublicKeys.Count > 0
            && !AppUpdateSignature.VerifyAny(manifest, manifest.Signature,
                manifest.SignatureAlg, pinnedPublicKeys))
        {
            return null;
        }

        return manifest;
    }

    public static bool Sha256Matches(ReadOnlySpan<byte> data, string expectedHex)
    {
        var exp = NormalizeSha256Hex(expectedHex);
        if (exp is null) return false;
        // Hex is lowercased to match NormalizeSha256Hex's canonical form.
        var actual = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
        return actual == exp;
    }

    /// Hashes a stream without holding its whole length in memory.
    public static bool Sha256Matches(Stream data, string expectedHex)
    {
        ArgumentNullException.ThrowIfNull(data);
        var exp = NormalizeSha256Hex(expectedHex);
        if (exp is null) return false;
        // HashData reads the stream from its current position to the end.
        var actual = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
        return actual == exp;
    }

    /// Canonical lowercase 64-hex, or null.
    public static string? NormalizeSha256Hex(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return null;
        // Case is folded first so uppercase hex is accepted and compared canonically.
        var t = hex.Trim().ToLowerInvariant();
        if (t.Length != 64) return null;
        foreach (var c in t)
        {
            var ok = c is >= '0' and <= '9' or >= 'a' and <= 'f';
            if (!ok) return null;
        }

        return t;
    }

    /// The current-user install folder, or null when it cannot be resolved.
    public static string? ProgramsInstallDir()
    {
        try
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs",
                ProgramsFolderName);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// True when the process runs from inside the installed folder.
    public static bool RunsFromProgramsInstall(string processPath, string? installDir = null)
    {
        installDir ??= ProgramsInstallDir();
        if (string.IsNullOrWhiteSpace(installDir) || string.IsNullOrWhiteSpace(processPath))
            return false;
        try
        {
            // A trailing separator is forced so "MelveLia Voice2" is not taken for inside "MelveLia
            // Voice".
            var root = Path.GetFullPath(installDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            return Path.GetFullPath(processPath).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// Fails closed with one rule: the production host over HTTPS on its
    /// default port, and nothing else. No requested path survives (root only).
    private static string? NormalizeOrigin(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
            || !uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase)
            || uri.UserInfo.Length > 0
            || uri.Query.Length > 0
            || uri.Fragment.Length > 0
            || !uri.IsDefaultPort)
        {
            return null;
        }

        // Only the root may be requested; reject a path, then the host.
        var path = uri.AbsolutePath ?? string.Empty;
        // A URI with no path still reports "/", so only the bare root passes.
        if (path.Length > 0 && path != "/") return null;

        if (!uri.Host.Equals("voice-updates.example", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The baked-in constant is returned, not the input, so casing or a trailing slash never
        // reaches a URL.
        return ProductionOrigin;
    }

    public static string RequireAllowedOrigin(string? origin) =>
        NormalizeOrigin(origin)
        ?? throw new InvalidOperationException("origin is not an allowed MelveLia HTTPS origin");

    /// The live feed URL.
    public static string LatestUrl(string origin) => RequireAllowedOrigin(origin) + FeedPath + LatestLeaf;

    /// The installer URL for a feed entry's own <c>setup</c> name.
    public static string SetupUrl(string origin, string setupFileName) =>
        RequireAllowedOrigin(origin) + FeedPath + RequireDownloadLeaf(setupFileName);

    /// The steady installer leaf, exactly; anything else throws.
    public static string RequireSetupFileName(string? setupFileName)
    {
        if (string.IsNullOrWhiteSpace(setupFileName))
            throw new InvalidOperationException("update setup name is empty");
        var leaf = setupFileName.Trim();
        if (!leaf.Equals(SetupLeaf, StringComparison.Ordinal))
            throw new InvalidOperationException("update setup name is not " + SetupLeaf);
        return leaf;
    }

    /// <summary>A leaf this client may download: the fixed steady name, or
    /// the versioned name a manifest advertises for verified-safe update
    /// choice. Validation only; callers verify bytes and sha separately.</summary>
    public static string RequireDownloadLeaf(string? leaf)
    {
        var trimmed = (leaf ?? "").Trim();
        // A versioned leaf passes on the pattern alone; anything else must be the exact steady
        // name or it throws.
        return IsVersionedSetupLeaf(trimmed) ? trimmed : RequireSetupFileName(trimmed);
    }

    /// Per-build name CI publishes beside the steady one. First-install clients
    /// ignore it; running updaters use it only after the manifest bytes verify
    /// against the pinned root.
    public static bool IsVersionedSetupLeaf(string? leaf) =>
        leaf is not null && VersionedSetupLeaf().IsMatch(leaf);

    /// <summary>
    /// Version of two to four numeric parts, then eight lowercase hex digits; \A and \z forbid any
    /// prefix, suffix or trailing newline.
    /// </summary>
    [GeneratedRegex(@"\AMelveLia-Voice-Setup-[0-9]+(?:\.[0-9]+){1,3}-[0-9a-f]{8}-x64\.exe\z")]
    private static partial Regex VersionedSetupLeaf();

    /// The manifest's advertised versioned name, but only when its eight hex
    /// digits are the first eight of its sha256 - the same byte identity the
    /// signature already pins. Anything else reads as "empty", so a tampered
    /// setup_file beside a genuinely-signed steady installer degrades to
    /// steady.
    public static string VersionedSetupFor(string? setupFile, string sha256)
    {
        var name = (setupFile ?? "").Trim();
        if (!IsVersionedSetupLeaf(name) || sha256.Length < 8)
            return "";
        // Those eight hex digits sit 16 to 8 characters from the end, just before "-x64.exe",
        // which is 8 characters long.
        if (!name[^16..^8].Equals(sha256[..8], StringComparison.Ordinal)) return "";
        return name;
    }

    private sealed class AppUpdateDto
    {
        /// <summary>
        /// Missing size_bytes stays 0, which Parse rejects.
        /// </summary>
        [JsonPropertyName("size_bytes")]
        public long SizeBytes { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; } = "";

        [JsonPropertyName("commit")]
        public string? Commit { get; set; } = "";

        [JsonPropertyName("commit_short")]
        public string? CommitShort { get; set; } = "";

        [JsonPropertyName("built_at")]
        public string? BuiltAt { get; set; } = "";

        [JsonPropertyName("setup")]
        public string? Setup { get; set; } = "";

        [JsonPropertyName("setup_file")]
        public string? SetupFile { get; set; } = "";

        [JsonPropertyName("sha256")]
        public string? Sha256 { get; set; } = "";

        [JsonPropertyName("url")]
        public string? Url { get; set; } = "";

        [JsonPropertyName("sig")]
        public string? Signature { get; set; } = "";

        [JsonPropertyName("sig_alg")]
        public string? SignatureAlg { get; set; } = "";
    }
}
