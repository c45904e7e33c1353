using System.Text.RegularExpressions;

namespace MelveLia.Voice.Core.Text;

/// <summary>
/// Spoken e-mail addresses: "anna dot lee at example dot com" becomes "anna.lee@example.com".
/// Only a host ending in a known top-level domain is joined, so "meet me at noon" stays prose.
/// </summary>
public static partial class SpokenEmail
{
    [GeneratedRegex(@"\b(?<user>[\p{L}\p{N}_+-]+(?:(?:\s+dot\s+|\.)[\p{L}\p{N}_+-]+)*)(?:\s+at\s+|\s*@\s*)(?<host>[\p{L}\p{N}-]+(?:(?:\s+dot\s+|\.)[\p{L}\p{N}-]+)*(?:\s+dot\s+|\.)(?:com|org|net|edu|gov|io|dev|app|ai|co|uk|de|fr|nl|eu|me|info))\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Spoken();

    [GeneratedRegex(@"\s+dot\s+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SpokenDot();

    [GeneratedRegex(@"^[\p{L}\p{N}._%+-]+@[\p{L}\p{N}-]+(?:\.[\p{L}\p{N}-]+)*\.\p{L}{2,}[.,!?]?$", RegexOptions.CultureInvariant)]
    private static partial Regex WholeAddress();

    public static string Apply(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return Spoken().Replace(text, m =>
            (SpokenDot().Replace(m.Groups["user"].Value, ".") + "@" + SpokenDot().Replace(m.Groups["host"].Value, ".")).ToLowerInvariant());
    }

    /// <summary>
    /// True when the whole text is one address (a closing mark allowed), so sentence rules
    /// leave it alone.
    /// </summary>
    public static bool LooksLikeEmail(string text) =>
        !string.IsNullOrWhiteSpace(text) && WholeAddress().IsMatch(text.Trim());
}
