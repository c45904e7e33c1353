using System.Text.RegularExpressions;

namespace MelveLia.Voice.Rewrite.Text;

/// <summary>
/// Source-generated regexes for the text cleanup helpers.
/// Patterns are baked into the assembly at build time so the .NET runtime
/// doesn't construct a <see cref="Regex"/> instance on first use.
/// </summary>
internal static partial class Regexes
{
    // ---- TrueCaseRestoration ----

    [GeneratedRegex(@"\p{L}[.!?]\s+\p{Ll}", RegexOptions.CultureInvariant)]
    public static partial Regex LowercaseAfterSentenceEndRegex();

    /// <summary>
    /// Requires a lowercase letter before the period, so "U.S. Whether" with an uppercase initial
    /// is not matched.
    /// </summary>
    [GeneratedRegex(@"\p{Ll}\.\s+Whether\b", RegexOptions.CultureInvariant)]
    public static partial Regex SentenceStartWhetherRegex();

    // ---- Pronoun capitalization preserving lookahead ----

    [GeneratedRegex(@"\b(?!(?:what|that|if|because|when|and|but|so|as|until|before|after|since|where|how|why|who|while|whether|than|or|think|hope|know|guess|said|sure|glad|sorry|wish|thought|say)\b)[a-z]+ I'(?:ll|m|ve|d)\b", RegexOptions.CultureInvariant)]
    public static partial Regex LowercaseBeforeContractionRegex();

    /// <summary>
    /// IgnoreCase is set only here, so "Its going" and "THERE not" also match; the other patterns
    /// rely on case, since \p{Ll}, [a-z] and the literal "Whether" would lose their meaning under
    /// it.
    /// </summary>
    [GeneratedRegex(@"\b(?:its|your|their|there)\s+(?:going|coming|getting|not|been|gonna|welcome)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    public static partial Regex HomophoneVerbPhraseRegex();
}
