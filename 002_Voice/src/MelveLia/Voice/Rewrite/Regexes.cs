/*
 * Supplies source-generated, culture-invariant regexes that flag misplaced punctuation and spacing
 * in text.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace MelveLia.Voice.Rewrite;

public partial class Regexes
{
    /// <summary>
    /// Case-insensitive: a listed function word, then a comma followed by whitespace, e.g. "and,
    /// so" matches "and,".
    /// </summary>
    [GeneratedRegex(@"\b(?:the|a|an|to|of|in|on|at|from|for|with|about|into|is|are|was|were|be|been|am|I|we|they|he|she|should|would|could|can|will|must|my|your|our|their|his|her|and|or|but)\s*,(?=\s)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    public static partial Regex StopWordCommaRegex();

    /// <summary>
    /// Matches leading punctuation, exactly two dots (three stay as an ellipsis), a space before a
    /// comma, doubled commas, or a comma before sentence-ending marks.
    /// </summary>
    [GeneratedRegex(@"^\s*[.,;]|(?<!\.)\.\.(?!\.)|\s,|,,|,\s*[.?!]", RegexOptions.CultureInvariant)]
    public static partial Regex PunctuationSpacingRegex();

    /// <summary>
    /// Matches a one-to-four-letter word ending in a hyphen before whitespace, e.g. "pre- ".
    /// </summary>
    [GeneratedRegex(@"\b\p{L}{1,4}-\s", RegexOptions.CultureInvariant)]
    public static partial Regex HyphenatedPrefixRegex();
}
