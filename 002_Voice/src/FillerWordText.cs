using System.Text.RegularExpressions;

internal static partial class FillerWordText
{
    [GeneratedRegex(
        "(?<![\\w-])(?:um+|uh+|er+m?|hmm+)(?![\\w-])" +
        "|,\\s*like," +
        "|\\blike,\\s" +
        "|\\b(?:was|is|it's)\\s+like\\s+(?:really|literally|so|super|totally)\\b" +
        "|,\\s*you know," +
        "|\\bI mean\\b" +
        "|(?<!\\bno),\\s*no,\\s" +
        "|\\b(?:okay|ok|and|but) so,",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    public static partial Regex FillerWordRegex();
}
