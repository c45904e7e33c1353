using System.Text;

namespace MelveLia.Voice.Core.Text;

/// <summary>
/// Shared bookkeeping for passes that cut words out of a sentence (fillers, discourse
/// markers): spacing, a capital owed to the next word, and the comma the cut leaves behind.
/// </summary>
internal static class RemovedWords
{
    /// <summary>
    /// Appends kept text without doubling the space the cut left, and puts a capital owed by a
    /// removed sentence opener on the first letter copied.
    /// </summary>
    public static void AppendChunk(StringBuilder sb, ReadOnlySpan<char> chunk, ref bool raise)
    {
        if (sb.Length == 0 || char.IsWhiteSpace(sb[^1])) chunk = chunk.TrimStart();
        foreach (var c in chunk)
        {
            if (raise && char.IsLetter(c))
            {
                sb.Append(char.ToUpperInvariant(c));
                raise = false;
                continue;
            }
            sb.Append(c);
        }
    }

    public static void TrimEndSpaces(StringBuilder sb)
    {
        while (sb.Length > 0 && char.IsWhiteSpace(sb[^1])) sb.Length--;
    }

    /// <summary>Nothing kept yet, or the kept text ends a sentence or a line.</summary>
    public static bool AtSentenceStart(StringBuilder sb)
    {
        for (var i = sb.Length - 1; i >= 0; i--)
        {
            if (char.IsWhiteSpace(sb[i])) continue;
            return sb[i] is '.' or '?' or '!' or SpokenCommands.BreakMark;
        }
        return true;
    }

    /// <summary>A comma the cut left dangling goes, unless it closes a sentence opener ("So,").</summary>
    public static void DropOrphanComma(StringBuilder sb)
    {
        if (sb.Length > 0 && sb[^1] == ',' && !CommaClosesOpener(sb)) sb.Length--;
    }

    /// <summary>
    /// True when the comma ending the kept text follows a single word that opens its sentence
    /// ("Well,", "Yes,"), where the comma belongs to the opener and not to the removed word.
    /// </summary>
    public static bool CommaClosesOpener(StringBuilder sb)
    {
        if (sb.Length == 0 || sb[^1] != ',') return false;
        var i = sb.Length - 2;
        var letters = 0;
        while (i >= 0 && (char.IsLetterOrDigit(sb[i]) || sb[i] is '\'' or '’')) { i--; letters++; }
        if (letters == 0) return false;
        while (i >= 0 && char.IsWhiteSpace(sb[i])) i--;
        return i < 0 || sb[i] is '.' or '?' or '!' or SpokenCommands.BreakMark;
    }
}
