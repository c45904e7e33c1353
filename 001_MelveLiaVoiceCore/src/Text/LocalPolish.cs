using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MelveLia.Voice.Core.Text;

/// <summary>
/// No-AI disfluency cleanup. Conservative by design — filler words ("you know", "i mean"),
/// obvious doubles ("the the"), and restarted phrases ("I went I went to the store"). Anything
/// that could change a sentence's meaning is left alone.
/// </summary>
public static partial class LocalPolish
{
    // Filler phrases. "let you know" is content, so the lookbehind skips it; KeepDiscourse and
    // Parenthetical decide about the rest.
    [GeneratedRegex(@"\b(?:(?<!let )you know|i mean|basically)\b,?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Discourse();

    // Soft discourse markers opening the text — so, well, okay, alright. A bare "so"/"well" only
    // counts when a clause-start word follows (see StripLeadingThroatClear).
    [GeneratedRegex(@"^(?:(?<soft>so|well)(?<comma>,)?|okay|ok|alright|all right),?\s+(?<next>[\w'’]*)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LeadingThroatClear();

    // A trailing "yeah", with an optional leading comma and an optional closing mark.
    [GeneratedRegex(@",?\s*\byeah\s*[.!]?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex TrailingDiscourse();

    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant)]
    private static partial Regex ExtraSpace();

    // "I it" opening a sentence: the first "I" goes and "It" starts the sentence.
    [GeneratedRegex(@"(^|[.!?]\s+)I it\b", RegexOptions.CultureInvariant)]
    private static partial Regex IItClause();

    // "I it" anywhere else: the stray "I" goes.
    [GeneratedRegex(@"\bI it\b", RegexOptions.CultureInvariant)]
    private static partial Regex IIt();

    // Abandoned auxiliary inversions before a restated question — "Is the are the tests done?".
    // The second auxiliary is the real one; the aborted inversion is the disfluency.
    [GeneratedRegex(@"\b(?:Is|Are|Was|Were) the (Are|Is|Was|Were)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AbandonedAux();

    /// <summary>Removes fillers and obvious doubles. Returns the input unchanged except for
    /// whitespace tidying when nothing qualifies. <paramref name="hits"/> counts what was done.</summary>
    public static string Apply(string text, out int hits)
    {
        hits = 0;
        if (string.IsNullOrWhiteSpace(text)) return text ?? "";

        // Paths and e-mail addresses are left untouched.
        if (SpokenPath.LooksLikePath(text) || SpokenEmail.LooksLikeEmail(text)) return text;

        var result = text;

        // Discourse first, so doubles left behind by it collapse: "the basically the problem"
        // strips to "the the problem", which the dedup then fixes.
        result = StripDiscourse(result, ref hits);
        result = StripLeadingThroatClear(result, ref hits);
        result = StripTrailingDiscourse(result, ref hits);
        result = CollapseDuplicateWords(result, ref hits);
        result = CollapseRestartPhrases(result, ref hits);
        // Group 1 holds the stem, so slicing past it and one separator keeps only the gerund:
        // "need needing" has a four-letter stem, so the slice starts at index 5 and leaves
        // "needing". This assumes a single whitespace character between the two words.
        result = CountReplace(StutterGerund(), result, m => m.Value[(m.Groups[1].Length + 1)..], ref hits);
        result = CountReplace(IItClause(), result, "$1It", ref hits);
        result = CountReplace(IIt(), result, "it", ref hits);
        result = CountReplace(AbandonedAux(), result, KeepSecondAux, ref hits);

        result = ExtraSpace().Replace(result.Trim(), " ").Trim();
        return string.IsNullOrWhiteSpace(result) ? text : result;
    }

    /// <summary>Drops a soft reflex opening the dictation — so, well, okay, alright. A bare
    /// "so"/"well" without a comma is only dropped before a clause-start word ("So I think…"), so
    /// "So far so good." stays. Leaves the text alone when nothing survives it.</summary>
    private static string StripLeadingThroatClear(string text, ref int hits)
    {
        var trimmed = text.TrimStart();
        var m = LeadingThroatClear().Match(trimmed);
        if (!m.Success) return text;

        if (m.Groups["soft"].Success && !m.Groups["comma"].Success)
        {
            var next = m.Groups["next"].Value.Replace('’', '\'');
            if (!ClauseStart.Contains(next)) return text;
        }

        // Cutting at the "next" group keeps the following word with its original case and
        // apostrophe; only the comparison above is normalised to a straight apostrophe.
        var stripped = trimmed[m.Groups["next"].Index..];
        // When the marker is the whole text, "next" is empty and the remainder is blank, so the
        // opener stays and no hit is counted.
        if (string.IsNullOrWhiteSpace(stripped)) return text;  // "Okay." alone is content
        hits++;
        return stripped;
    }

    /// <summary>Drops a trailing "yeah" unless the word before it makes it content ("oh yeah",
    /// "and yeah", "said yeah") or nothing else would remain.</summary>
    private static string StripTrailingDiscourse(string text, ref int hits)
    {
        var trimmed = text.TrimEnd();
        var stripped = TrailingDiscourse().Replace(trimmed, "", 1);
        // An unchanged string means there was no trailing "yeah"; returning the original also
        // keeps any trailing whitespace that TrimEnd removed.
        if (stripped == trimmed) return text;
        if (string.IsNullOrWhiteSpace(stripped)) return text;
        // The word checked is the one before the removed "yeah", with the curly apostrophe folded
        // so that both spellings match the set.
        if (YeahKeepAfter.Contains(LastWord(stripped.AsSpan()).Replace('’', '\''))) return text;
        hits++;
        return stripped;
    }

    /// <summary>Removes discourse markers, preserving everything else (spacing, case, punctuation).
    /// A comma orphaned by the removal goes with the marker; a capitalised marker that opened a
    /// sentence passes its capital to the word after it.</summary>
    private static string StripDiscourse(string text, ref int hits)
    {
        var sb = new System.Text.StringBuilder(text.Length);
        var srcAt = 0;
        var removed = 0;
        var pendingCapital = false;  // sentence start went with a removed capitalised marker
        foreach (Match m in Discourse().Matches(text))
        {
            // A match is skipped when a structural reading keeps it or when it is not set off as
            // an aside. The srcAt guard means a match never starts inside text that has already
            // been copied.
            if (m.Index < srcAt || KeepDiscourse(text, m) || !Parenthetical(text, m)) continue;

            // AppendChunk takes pendingCapital by reference, so a capital owed by a removed
            // sentence-opening marker lands on the first letter copied after it.
            RemovedWords.AppendChunk(sb, text.AsSpan(srcAt, m.Index - srcAt), ref pendingCapital);
            RemovedWords.TrimEndSpaces(sb);

            var sentenceStart = RemovedWords.AtSentenceStart(sb);
            var after = m.Index + m.Length;
            // Before a closing mark, a comma left in front of the marker goes as well, so "done,
            // you know." becomes "done." and not "done,.".
            var punctuated = after < text.Length && text[after] is '.' or '?' or '!';
            // Without a closing mark, the orphan-comma rule decides instead; that happens only
            // when the comma was not already removed just above.
            if (punctuated && sb.Length > 0 && sb[^1] == ',') sb.Length--;
            else RemovedWords.DropOrphanComma(sb);

            if (sentenceStart && char.IsUpper(m.Value[0])) pendingCapital = true;

            // Unless a closing mark follows, one space joins the text on each side, because the
            // spaces before the marker were trimmed and the marker's own trailing comma was
            // consumed by the match.
            if (!punctuated && sb.Length > 0 && !char.IsWhiteSpace(sb[^1])) sb.Append(' ');  // "word, you know, word"

            srcAt = after;
            removed++;
        }

        // When nothing was removed, the original string comes back exactly, without any copying
        // side effects.
        if (removed == 0) return text;
        RemovedWords.AppendChunk(sb, text.AsSpan(srcAt), ref pendingCapital);
        hits += removed;
        return sb.ToString();
    }

    /// <summary>
    /// True when the marker reads as an aside rather than part of the clause: "basically" always;
    /// a marker fenced by a comma; or a bare marker opening a sentence before a subject
    /// ("I mean we should go").
    /// </summary>
    private static bool Parenthetical(string text, Match m)
    {
        // "basically" is the purest adverbial filler there is — no reading of it is load-bearing.
        if (m.Value.TrimEnd(',').Equals("basically", StringComparison.OrdinalIgnoreCase)) return true;

        // A comma on either side fences the marker off as an aside.
        if (m.Value.EndsWith(',') || text.AsSpan(0, m.Index).TrimEnd().EndsWith(",".AsSpan(), StringComparison.Ordinal))
            return true;

        // A bare marker only goes when it opens a sentence and a subject follows it.
        var before = text.AsSpan(0, m.Index).TrimEnd();
        // An empty prefix counts as a sentence start, so a marker opening the whole text qualifies
        // when a subject such as "we" follows it.
        return (before.IsEmpty || before[^1] is '.' or '?' or '!') &&
            SubjectStart.Contains(FirstWord(text.AsSpan(m.Index + m.Length)).Replace('’', '\''));
    }

    /// <summary>
    /// True when the surrounding words make the marker structural: "do you know", "what I mean",
    /// "I mean it", "basically is", or a very short text.
    /// </summary>
    private static bool KeepDiscourse(string text, Match m)
    {
        // The regex's optional trailing comma is stripped and the value lower-cased, so "You
        // know," and "you know" reach the same switch arm.
        var value = m.Value.Trim().TrimEnd(',').Trim().ToLowerInvariant();
        var before = text.AsSpan(0, m.Index);
        var after = text.AsSpan(m.Index + m.Length);
        return value switch
        {
            "you know" => LastWordIs(before, YouKnowKeepBefore),
            "i mean" => LastWord(before).Equals("what", StringComparison.OrdinalIgnoreCase)
                || (!m.Value.EndsWith(',') && IMeanKeepAfter.Contains(FirstWord(after))),
            "basically" => WordCount(text) <= 3
                || BasicallyAsNoun.Contains(FirstWord(after)),
            _ => false,
        };
    }

    private static bool LastWordIs(ReadOnlySpan<char> before, HashSet<string> words)
    {
        var word = LastWord(before);
        return word.Length > 0 && words.Contains(word);
    }

    private static string LastWord(ReadOnlySpan<char> before)
    {
        var end = before.TrimEnd();
        var wordEnd = end.Length;
        while (wordEnd > 0 && !IsWordChar(end[wordEnd - 1])) wordEnd--;  // skip punctuation between word and marker
        var wordStart = wordEnd;
        while (wordStart > 0 && IsWordChar(end[wordStart - 1])) wordStart--;
        // The result is empty when no word character comes before the marker, and LastWordIs
        // treats that empty result as not in the set.
        return wordStart < wordEnd ? end[wordStart..wordEnd].ToString() : "";
    }

    private static string FirstWord(ReadOnlySpan<char> after)
    {
        var start = after.TrimStart();
        var end = 0;
        while (end < start.Length && IsWordChar(start[end])) end++;
        return start[..end].ToString();
    }

    /// <summary>
    /// Apostrophes count as word characters, so contractions such as "don't" and "i'm" stay whole
    /// when looked up in the word sets.
    /// </summary>
    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c is '\'' or '’';

    private static bool IsMostlyPunctuation(ReadOnlySpan<char> s)
    {
        foreach (var c in s) if (char.IsLetterOrDigit(c)) return false;
        return true;
    }

    private static int WordCount(string text)
    {
        var count = 0;
        var inWord = false;
        foreach (var c in text)
        {
            // A count is made only on a non-word-to-word transition: "it's basically fine" counts
            // 3, so "basically" is kept there.
            if (IsWordChar(c)) { if (!inWord) { count++; inWord = true; } }
            else inWord = false;
        }
        return count;
    }

    private static string CountReplace(Regex re, string text, string replacement, ref int hits)
        => CountReplace(re, text, m => m.Result(replacement), ref hits);

    /// <summary>
    /// Every match is replaced through the evaluator just to count it; hits grows by the number of
    /// replacements, even when a replacement yields identical text.
    /// </summary>
    private static string CountReplace(Regex re, string text, MatchEvaluator replacement, ref int hits)
    {
        var n = 0;
        var result = re.Replace(text, m =>
        {
            n++;
            return replacement(m);
        });
        hits += n;
        return result;
    }

    /// <summary>Replaces an abandoned inversion with its second auxiliary, taking the case of the
    /// first.</summary>
    private static string KeepSecondAux(Match m)
    {
        var aux = m.Groups[1].Value;
        // This is a defensive return for an empty group; the regex always captures an auxiliary.
        if (aux.Length == 0) return m.Value;
        // Case follows the first auxiliary: "Is the are" becomes "Are", while "is the ARE" becomes
        // "are".
        if (char.IsUpper(m.Value[0]))
            return char.ToUpperInvariant(aux[0]) + aux[1..].ToLowerInvariant();
        return aux.ToLowerInvariant();
    }

    /// <summary>
    /// Function words whose immediate doubles are always disfluent ("the the", "it, it").
    /// </summary>
    private static readonly HashSet<string> FunctionDupes = new(StringComparer.OrdinalIgnoreCase)
    {
        "a", "an", "the", "to", "of", "and", "i", "it", "this", "is", "was", "for", "in", "on",
        "at", "my", "we", "you", "they", "be", "or", "if",
    };

    /// <summary>
    /// Words that are often doubled on purpose ("no no", "very very"); their doubles are kept.
    /// </summary>
    private static readonly HashSet<string> KeepDoubled = new(StringComparer.OrdinalIgnoreCase)
    {
        "no", "yes", "very", "so", "well", "bye", "ha", "many", "yeah", "long", "wait", "really", "super", "too", "more", "go", "please", "okay", "oh", "had", "that",
    };

    /// <summary>Words that can open a clause — a bare "so"/"well" before one of these is a
    /// throat-clear; before anything else ("So far so good.") it is content.</summary>
    private static readonly HashSet<string> ClauseStart = new(StringComparer.OrdinalIgnoreCase)
    {
        "i", "i'm", "i've", "i'll", "i'd",
        "we", "we're", "we've", "we'll", "we'd",
        "you", "you're", "you've", "you'll",
        "they", "they're", "they've", "they'll",
        "he", "he's", "she", "she's", "it", "it's",
        "that's", "there", "there's", "here", "here's", "let's",
        "the", "this", "these", "those",
        "my", "our", "your",
        "now", "anyway", "if", "when",
    };

    private static readonly HashSet<string> IMeanKeepAfter = new(StringComparer.OrdinalIgnoreCase)
    {
        "it", "that", "this", "what", "to", "business",
        "him", "her", "them", "you", "every", "no", "well",
    };

    private static readonly HashSet<string> YouKnowKeepBefore = new(StringComparer.OrdinalIgnoreCase)
    {
        "do", "did", "does", "don't", "didn't", "dont", "didnt",
        "would", "wouldn't", "wouldnt", "if", "as", "what", "how", "who",
    };

    // Words before a trailing "yeah" that make it content ("oh yeah", "and yeah", "said yeah").
    private static readonly HashSet<string> YeahKeepAfter = new(StringComparer.OrdinalIgnoreCase)
    {
        "oh", "ah", "hell", "heck", "yeah", "and", "but", "or", "so",
        "said", "say", "says", "saying", "told", "tell", "me",
        "was", "is", "were", "be", "answered", "replied",
    };

    /// <summary>Subjects that open a clause — a bare marker at a sentence start before one of
    /// these is a filler ("I mean we should go").</summary>
    private static readonly HashSet<string> SubjectStart = new(StringComparer.OrdinalIgnoreCase)
    {
        "i", "i'm", "i've", "i'll", "i'd",
        "we", "we're", "we've", "we'll", "we'd",
        "you", "you're",
        "they", "they're",
        "he", "he's", "she", "she's",
        "it's", "that's", "there's", "let's",
    };

    private static readonly HashSet<string> BasicallyAsNoun = new(StringComparer.OrdinalIgnoreCase)
    {
        "is", "was", "isn't", "means", "sounds",
    };

    /// <summary>
    /// Collapses immediate same-word repeats, keeping the first copy. A word closing a sentence is
    /// never collapsed with the next ("No. No."). Function words collapse even across a comma;
    /// other words only when no comma separates them and they aren't doubled on purpose
    /// ("very very", "no, no").
    /// <paramref name="hits"/> counts every collapse made.
    /// </summary>
    private static string CollapseDuplicateWords(string text, ref int hits)
    {
        // The text is re-tokenised on whitespace; when anything collapses, the words are rejoined
        // with single spaces, so original spacing is lost.
        var words = ExtraSpace().Split(text.Trim());
        if (words.Length < 2) return text;

        var kept = new List<string>(words.Length) { words[0] };
        var collapsed = 0;
        for (var i = 1; i < words.Length; i++)
        {
            var previous = kept[^1];
            // Comparison uses the previously kept word, so a run such as "the the the" collapses
            // to one copy and counts 2 hits.
            var prev = Core(previous);
            var curClean = Core(words[i]);
            // A token that is punctuation only keeps itself as its Core, but an empty Core never
            // matches, so lone symbols are never collapsed.
            if (curClean.Length == 0 || !curClean.Equals(prev, StringComparison.OrdinalIgnoreCase))
            {
                kept.Add(words[i]);
                continue;
            }

            var prevEnd = previous[^1];
            var prevClose = prevEnd is '.' or '?' or '!';
            var prevComma = prevEnd is ',' or ';';
            // A closing mark on the previous word always blocks a collapse. Function words
            // collapse even after a comma. Other words collapse only without a comma and when they
            // are not in KeepDoubled.
            if (!prevClose && (FunctionDupes.Contains(curClean) || (!prevComma && !KeepDoubled.Contains(curClean))))
                collapsed++;
            else
                kept.Add(words[i]);
        }

        if (collapsed == 0) return text;
        hits += collapsed;
        return string.Join(" ", kept);
    }

    /// <summary>
    /// Collapses a phrase of two to four words said twice in a row ("I went I went to the store"),
    /// keeping the second copy with the first copy's capital. A first copy that closes a sentence
    /// is a finished thought and stays.
    /// </summary>
    private static string CollapseRestartPhrases(string text, ref int hits)
    {
        // This needs at least four tokens, because the shortest restart is a two-word phrase said
        // twice.
        var words = ExtraSpace().Split(text.Trim()).ToList();
        if (words.Count < 4) return text;

        var kept = new List<string>(words.Count);
        var i = 0;
        var collapsed = 0;
        while (i < words.Count)
        {
            var matched = false;
            // Longer phrases are tried first. For 7 remaining words, len starts at min(4, 3) = 3.
            for (var len = Math.Min(4, (words.Count - i) / 2); len >= 2; len--)
            {
                // This check is redundant, since len never exceeds half of the remaining words; it
                // only guards the index range.
                if (i + 2 * len > words.Count) continue;
                if (!PhraseEqual(words, i, i + len, len)) continue;
                var lastOfFirst = words[i + len - 1];
                if (lastOfFirst[^1] is '.' or '?' or '!') continue;

                for (var j = 0; j < len; j++)
                {
                    var word = words[i + len + j];
                    if (j == 0 && char.IsUpper(words[i][0]) && char.IsLower(word[0]))
                        word = char.ToUpperInvariant(word[0]) + word[1..];
                    kept.Add(word);
                }
                // hits grows by the number of words dropped, not by the number of restarts: one
                // two-word restart adds 2.
                collapsed += len;
                i += 2 * len;
                matched = true;
                break;
            }

            if (!matched)
            {
                kept.Add(words[i]);
                i++;
            }
        }

        if (collapsed == 0) return text;
        hits += collapsed;
        return string.Join(" ", kept);
    }

    private static bool PhraseEqual(List<string> words, int first, int second, int len)
    {
        for (var k = 0; k < len; k++)
            if (!Core(words[first + k]).Equals(Core(words[second + k]), StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    /// Token with leading and trailing punctuation stripped; a token of punctuation only stays as is.
    private static string Core(string token)
    {
        var start = 0;
        var end = token.Length;
        while (start < end && char.IsPunctuation(token[start])) start++;
        while (end > start && char.IsPunctuation(token[end - 1])) end--;
        // A token made only of punctuation, such as "--", is returned as is, so it compares only
        // with an identical token.
        return start < end ? token[start..end] : token;
    }

    // Stutter before a gerund ("need needing"): only the gerund stays.
    [GeneratedRegex(@"\b([A-Za-z]{3,})\s+\1ing\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex StutterGerund();
}
