using System.Text.RegularExpressions;

internal static partial class SelfCorrectionText
{
    /// <summary>
    /// Mid-sentence, ", sorry/actually/no wait" matches in any case. After a sentence end, only a
    /// capital "No", "Sorry", "Actually" or "Wait" counts, followed by a comma and a word or by a
    /// capital or digit.
    /// </summary>
    [GeneratedRegex(
        "\\w,\\s+(?i:sorry|actually|no wait|wait,? no)\\b,?\\s+\\w" +
        "|[\\p{L}\\d%][.!]\\s+(?:No|Sorry|Actually|Wait)(?:\\s+wait)?(?:,\\s+\\w|\\s+[\\p{Lu}\\d])",
        RegexOptions.CultureInvariant)]
    public static partial Regex SelfCorrectionRegex();
}
