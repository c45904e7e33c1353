namespace MelveLia.Voice.Core.OAuth;

/// <summary>
/// The MelveLia sites a client is ever allowed to talk to. The OAuth token and
/// refresh requests are bearer secrets once signed in, so an origin has to be
/// pinned to an exact host rather than trusted because it is not <c>http://</c>.
/// A substring check such as <c>Contains("localhost")</c> is wrong on both
/// sides: it accepts <c>https://service.example.attacker.test</c>, and it accepts a
/// URL that only merely mentions a listed host.
/// </summary>
public static class SiteOrigin
{
    public const string Host = "service.example";
    public const string Production = "https://service.example";
    public const string Staging = "https://staging.service.example";
    public const string StagingTailnet = "https://ci-runner.tailnet.example";
    private const string StagingHost = "staging.service.example";
    private const string TailnetHost = "ci-runner.tailnet.example";

    /// <summary>
    /// The canonical origin for <paramref name="url"/>, or <c>null</c> when it is not one
    /// of ours. Only <c>https</c> then the exact host may name a MelveLia server:
    /// <c>service.example</c>, <c>staging.service.example</c> or the tailnet staging host. No
    /// port, path, query or fragment, and no userinfo - all of which would let a
    /// caller aim a token somewhere that is not plainly our server.
    /// </summary>
    public static string? Normalize(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)) return null;
        if (!uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase)) return null;
        if (!string.IsNullOrEmpty(uri.UserInfo)) return null;
        if (!string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment)) return null;
        // An explicit 443 counts as the default port and passes; any other port is rejected.
        if (!uri.IsDefaultPort) return null;
        var path = uri.AbsolutePath ?? string.Empty;
        if (path.Length > 0 && path != "/") return null;
        if (!IsAllowedHost(uri.Host)) return null;
        return "https://" + uri.Host.ToLowerInvariant();
    }

    /// <summary>The canonical origin, or <see cref="MelveLiaAuthException"/> - the token clients' contract.</summary>
    public static string Require(string origin) =>
        Normalize(origin) ?? throw new MelveLiaAuthException("origin is not an allowed MelveLia HTTPS origin");

    /// <summary>
    /// The exact host - a substring check is wrong both ways, since it accepts
    /// <c>service.example.attacker.test</c> and it accepts a URL that merely mentions a
    /// listed host. Anchored at both ends so <c>.service.example</c> cannot stand in for
    /// the host, which a leading/trailing dot would otherwise slip past the match.
    /// </summary>
    public static bool IsAllowedHost(string? host)
    {
        if (string.IsNullOrEmpty(host)) return false;
        host = host.ToLowerInvariant();
        // Exact equality below already refuses dotted forms; this rejects them before the
        // comparison.
        if (host[0] == '.' || host[^1] == '.') return false;
        return host == Host || host == StagingHost || host == TailnetHost;
    }

    /// <summary>
    /// Whether <paramref name="url"/> is an HTTPS URL on exactly the host of
    /// <paramref name="origin"/>. The download guard: it carries no bearer token the
    /// way the API does, but it must still only ever fetch our own installer.
    /// </summary>
    public static bool IsOnOrigin(string? origin, string? url)
    {
        // Both sides must pass: an origin that fails Normalize makes every URL false.
        var canonical = Normalize(origin);
        if (canonical == null || string.IsNullOrWhiteSpace(url)) return false;
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)) return false;
        if (!uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase)) return false;
        if (!string.IsNullOrEmpty(uri.UserInfo) || !uri.IsDefaultPort) return false;
        // Path and query are allowed here, unlike Normalize, since a download URL names a file;
        // only scheme, host and port are pinned.
        return string.Equals("https://" + uri.Host, canonical, StringComparison.OrdinalIgnoreCase);
    }
}
