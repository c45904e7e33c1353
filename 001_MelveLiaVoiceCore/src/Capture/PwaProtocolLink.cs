using Microsoft.Win32;

namespace MelveLia.Voice.Core.Capture;

/// <summary>
/// Rewrites tray toast and detail links to the installed PWA's protocol URL
/// (<c>web+melvelia://</c>) when that protocol is registered.
///
/// Task opens (<c>web+melvelia://task</c>) and note opens
/// (<c>web+melvelia://note</c>) are produced. Any other link is left as it is.
/// When the protocol is absent the https URL still opens in the default
/// browser, so the link degrades rather than breaks.
/// </summary>
public static class PwaProtocolLink
{
    /// <summary>
    /// The scheme emitted in every rewritten link. It must match the key name under
    /// Software\Classes that ProtocolRegistered probes.
    /// </summary>
    public const string Scheme = "web+melvelia";
    public const string TaskAuthority = "task";
    public const string NoteAuthority = "note";

    /// <summary>
    /// Relative key path, opened under both HKCU and HKLM.
    /// </summary>
    private const string ClassesKey = @"Software\Classes\web+melvelia";

    /// <summary>Map a toast <c>openUrl</c> to the link a button or the body
    /// click should carry. Production resolves the registration from the
    /// Registry; tests pass an explicit flag.</summary>
    public static string ForToast(string? httpsOpenUrl)
        => ForToast(httpsOpenUrl, ProtocolRegistered());

    /// <summary>
    /// A link that is not an accepted reminder URL falls through to the original. A null input
    /// becomes an empty string, never null.
    /// </summary>
    public static string ForToast(string? httpsOpenUrl, bool protocolRegistered)
    {
        if (protocolRegistered)
        {
            var protocol = ForReminderUrl(httpsOpenUrl);
            if (protocol is not null) return protocol;
        }
        // Null collapses to an empty string, so callers always get a usable string.
        return httpsOpenUrl ?? "";
    }

    /// <summary>
    /// Map a note https URL to its protocol form
    /// (<c>web+melvelia://note?id=NNN</c>) when the protocol is registered. A
    /// note URL without a positive id or not pointing at app.example is left
    /// untouched.
    /// </summary>
    public static string ForNote(string? httpsOpenUrl, long noteId,
        long userId)
        => ForNote(httpsOpenUrl, noteId, userId, ProtocolRegistered());

    public static string ForNote(string? httpsOpenUrl, long noteId,
        long userId, bool protocolRegistered)
    {
        // A note id of zero or below, a relative or non-https URL, or another host keeps the https
        // URL as given.
        if (protocolRegistered && noteId > 0
            && Uri.TryCreate(httpsOpenUrl, UriKind.Absolute, out var u)
            && u.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            && u.Host.Equals("app.example", StringComparison.OrdinalIgnoreCase))
        {
            // The user parameter is added only for a positive userId. Otherwise the link carries
            // the note id alone.
            return $"{Scheme}://note?id={noteId}"
                + (userId > 0 ? $"&user={userId}" : "");
        }
        return httpsOpenUrl ?? "";
    }

    /// <summary>Test seam for the Registry read, so tests do not depend on
    /// whether the machine has the PWA installed. Reset to <c>null</c> after
    /// each case.</summary>
    internal static Func<bool>? RegisteredForTests { get; set; }

    /// <summary><c>HKCU\Software\Classes\web+melvelia</c> presence,
    /// else <c>HKLM</c>.</summary>
    public static bool ProtocolRegistered()
    {
        // When a test hook is set, it fully replaces the Registry read.
        var test = RegisteredForTests;
        if (test is not null) return test();

        try
        {
            // The per-user registration is checked first. The machine-wide key is opened only when
            // HKCU has none.
            using (var k = Registry.CurrentUser.OpenSubKey(ClassesKey))
                if (k is not null) return true;
            using var hk = Registry.LocalMachine.OpenSubKey(ClassesKey);
            return hk is not null;
        }
        catch (Exception)
        {
            // A Registry read must never take the tray's notify path down.
            return false;
        }
    }

    /// <summary>
    /// Map a reminder https URL to its protocol form. Accepted: absolute
    /// https on app.example with no userinfo and the default port, an empty
    /// or root path, and a query with <c>notif=open</c>, a positive
    /// <c>item</c> and a positive <c>user</c>. Anything else gives null.
    /// </summary>
    public static string? ForReminderUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;

        // Surrounding whitespace is trimmed before parsing. An unparsable or relative URL gives
        // null.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u)) return null;
        if (!u.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return null;
        if (!string.IsNullOrEmpty(u.UserInfo)) return null;
        // An explicit port that differs from the https default rejects the URL. Writing :443
        // explicitly still counts as the default port.
        if (!u.IsDefaultPort) return null;
        if (!u.Host.Equals("app.example", StringComparison.OrdinalIgnoreCase)) return null;

        // Only the root path carries the reminder query shape.
        var path = u.AbsolutePath;
        // Any path beyond the root rejects the URL, even when the query looks right.
        if (!string.IsNullOrEmpty(path) && path != "/")
            return null;

        var query = u.Query;
        string? notif = null;
        long item = 0, user = 0;

        // Parameters are read as they appear in the query, with no percent-decoding. Parts without
        // '=' are ignored. When a key repeats, the last value wins.
        foreach (var part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = part.IndexOf('=');
            if (eq < 0) continue;
            var key = part[..eq];
            var val = part[(eq + 1)..];

            // Keys match case-insensitively. The notif value is compared later, also ignoring
            // case.
            if (key.Equals("notif", StringComparison.OrdinalIgnoreCase)) notif = val;
            else if (key.Equals("item", StringComparison.OrdinalIgnoreCase)) item = ParsePositive(val);
            else if (key.Equals("user", StringComparison.OrdinalIgnoreCase)) user = ParsePositive(val);
        }

        if (!string.Equals(notif, "open", StringComparison.OrdinalIgnoreCase)) return null;
        // Both ids must have parsed to positive values. A missing, signed, non-digit or over-long
        // value leaves 0 here.
        if (item <= 0 || user <= 0) return null;

        // Only the item and user ids carry over. Every other query parameter is dropped.
        return $"{Scheme}://{TaskAuthority}?item={item}&user={user}";
    }

    /// <summary>One to 18 ASCII digits (no sign, no whitespace) parsed as a
    /// positive long; anything else is 0. 18 digits always fit an Int64.</summary>
    private static long ParsePositive(string? value)
    {
        // Eighteen digits cap the value at 999,999,999,999,999,999, which is below Int64.MaxValue
        // (about 9.22e18), so TryParse cannot overflow.
        if (string.IsNullOrEmpty(value) || value.Length > 18) return 0;
        foreach (var c in value) { if (!char.IsAsciiDigit(c)) return 0; }
        if (!long.TryParse(value, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var n)) return 0;
        // All zeros ("000") parse to 0 and are rejected like any other invalid value.
        return n > 0 ? n : 0;
    }
}
