using System.Text.RegularExpressions;

namespace MelveLia.Voice.Core.Text;

/// <summary>
/// Dictionary suggestions from an edit.
///
/// The user edits a transcript. The edit is diffed token by token against the text it replaced,
/// and each changed region is tested as a possible dictionary pair. Both sides must be at most
/// <see cref="MaxWords"/> words and <see cref="MaxChars"/> characters. Neither may look like a
/// path, an e-mail address, a spoken command, filler or a function word. A pair the dictionary
/// already holds is not offered again. Of the qualifying pairs, the one with the longest trigger
/// wins.
///
/// Any failure is silence.
/// </summary>
public static class DictionarySuggest
{
    /// <summary>
    /// A changed side past this many tokens is a rewrite rather than a correction.
    /// </summary>
    public const int MaxWords = 4;
    /// <summary>
    /// Limit on the joined length of each side. The `from` side is measured after lowercasing.
    /// </summary>
    public const int MaxChars = 40;

    /// <summary>
    /// Old is the text that was replaced and new is the user's version. A null or blank side gives
    /// no suggestion.
    /// </summary>
    public static DictionarySuggestion? FromEdit(string? oldText, string? newText,
        IReadOnlyList<DictionaryEntry>? dictionary = null) => Best(oldText, newText, dictionary);

    /// <summary>
    /// The same qualification against a history entry. The pipeline's text is diffed against
    /// <paramref name="text"/>, which is the user's corrected text. A suggestion is kept only when
    /// its trigger appears, as whole tokens, in the raw transcript. Without pipeline text this
    /// falls back to <see cref="FromEdit"/> on the raw text.
    /// </summary>
    public static DictionarySuggestion? FromHistory(string? rawText, string? text,
        string? pipelineText, IReadOnlyList<DictionaryEntry>? dictionary = null)
    {
        if (string.IsNullOrWhiteSpace(pipelineText))
        {
            return FromEdit(rawText, text, dictionary);
        }

        // The raw side must contain the mapping's own `from`: a mapping can only have fired
        // on text that was there.
        var rawParts = bare_parts(tokenize(normalize(rawText))).Select(t => t.ToLowerInvariant()).ToArray();
        // Containment by whole token, never by substring.
        DictionarySuggestion? best = null;
        // Hunks run from what the pipeline produced to what the user corrected it to. The raw
        // transcript serves only as the containment filter.
        foreach (var h in diff_hunks(pipelineText, text))
        {
            var q = qualify(h, dictionary);
            if (q is null
                || !contains_phrase(rawParts, q.Value.From.Split(' ')))
            {
                continue;
            }
            // Only a strictly longer trigger replaces the current best, so on a tie the earlier
            // hunk wins.
            if (best is not null
                && q.Value.From.Length <= best.Value.From.Length)
            {
                continue;
            }
            best = q;
        }

        return best;
    }

    /// <summary>
    /// Ordinal match of a whole-token run. The caller lowercases both sides. For example, tokens
    /// [a, b, c] with phrase [b, c] match at offset 1. An empty phrase never matches.
    /// </summary>
    static bool contains_phrase(string[] tokens, string[] phrase)
    {
        if (phrase.Length == 0)
        {
            return false;
        }

        // A phrase longer than the token list runs no iterations and returns false.
        for (var offset = 0; offset + phrase.Length <= tokens.Length; offset++)
        {
            var matched = true;
            for (var k = 0; k < phrase.Length; k++)
            {
                if (!tokens[offset + k].Equals(phrase[k], StringComparison.Ordinal))
                {
                    matched = false;
                    break;
                }
            }

            if (matched)
            {
                return true;
            }
        }
        return false;
    }

    static DictionarySuggestion? Best(string? oldText, string? newText,
        IReadOnlyList<DictionaryEntry>? dictionary)
    {
        DictionarySuggestion? best = null;
        foreach (var h in diff_hunks(oldText, newText))
        {
            var q = qualify(h, dictionary);
            if (q is null)
            {
                continue;
            }

            // Same tie rule as FromHistory: the first of equally long triggers is kept.
            if (best is not null && q.Value.From.Length <= best.Value.From.Length)
            {
                continue;
            }

            best = q;
        }

        return best;
    }

    /// <summary>Normalizes and tokenizes both texts, then returns their changed regions.</summary>
    static List<Hunk> diff_hunks(string? oldText, string? newText)
    {
        var a = normalize(oldText);
        var b = normalize(newText);
        // An empty side or texts equal after normalizing produce no hunks, so unchanged text never
        // suggests anything.
        if (a.Length == 0 || b.Length == 0 || a.Equals(b, StringComparison.Ordinal))
        {
            return [];
        }

        var ta = tokenize(a);
        var tb = tokenize(b);
        if (ta.Length == 0 || tb.Length == 0)
        {
            return [];
        }

        return diff_hunks(ta, tb);
    }

    static string normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return "";
        }

        // Collapses every whitespace run to one space, so spacing edits alone never differ.
        var s = string.Join(" ", text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // Strips trailing sentence marks repeatedly, so "ok ?!" becomes "ok" and end punctuation
        // is not an edit.
        while (s.Length > 0 && s[^1] is '.' or '?' or '!')
        {
            s = s[..^1].TrimEnd();
        }
        return s;
    }

    static string[] tokenize(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// A LCS walk producing the changed regions between two token lists.
    /// </summary>
    static List<Hunk> diff_hunks(string[] a, string[] b)
    {
        var n = a.Length;
        var m = b.Length;
        // lcs[i, j] is the LCS length of the suffixes a[i..] and b[j..]. The extra row and column
        // stay zero as the base case.
        var lcs = new int[n + 1, m + 1];
        for (var i = n - 1; i >= 0; i--)
        {
            for (var j = m - 1; j >= 0; j--)
            {
                // Equality is on bare forms, so "word," and "word" count as a match.
                lcs[i, j] = bare_equals(a[i], b[j]) ? lcs[i + 1, j + 1] + 1 : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);
            }
        }

        var hunks = new List<Hunk>();
        var fromRun = new List<string>();
        var toRun = new List<string>();
        var fromIndex = 0;

        void flush()
        {
            if (fromRun.Count == 0 && toRun.Count == 0)
            {
                return;
            }

            hunks.Add(new Hunk(fromIndex, fromRun.ToArray(), toRun.ToArray()));
            fromRun.Clear();
            toRun.Clear();
        }

        var i0 = 0;
        var j0 = 0;
        while (i0 < n && j0 < m)
        {
            if (bare_equals(a[i0], b[j0]))
            {
                flush();
                i0++;
                j0++;
                // After a match, the next hunk can start no earlier than the following token of a.
                fromIndex = i0;
                continue;
            }

            // fromIndex marks where in `a` the pending hunk starts. It is set only when the hunk
            // opens.
            if (fromRun.Count == 0 && toRun.Count == 0)
            {
                fromIndex = i0;
            }

            if (lcs[i0 + 1, j0] >= lcs[i0, j0 + 1])
            {
                fromRun.Add(a[i0++]);
            }
            else
            {
                toRun.Add(b[j0++]);
            }
        }

        while (i0 < n)
        {
            if (fromRun.Count == 0 && toRun.Count == 0)
            {
                fromIndex = i0;
            }
            fromRun.Add(a[i0++]);
        }

        while (j0 < m)
        {
            if (fromRun.Count == 0 && toRun.Count == 0)
            {
                // A trailing insertion gets fromIndex == n, the end of `a`.
                fromIndex = i0;
            }
            toRun.Add(b[j0++]);
        }

        // Emits the last pending hunk; the walk only flushes on a match.
        flush();
        return hunks;
    }

    static DictionarySuggestion? qualify(Hunk hunk, IReadOnlyList<DictionaryEntry>? dictionary)
    {
        // Compare bare words, not raw tokens, so a trailing "." or "," does not count as a change.
        var from = bare_parts(hunk.From);
        var to = bare_parts(hunk.To);
        // A pure insertion or deletion is not a pair.
        if (from.Length == 0 || to.Length == 0)
        {
            return null;
        }

        if (from.Length > MaxWords || to.Length > MaxWords)
        {
            return null;
        }

        // Only `from` is lowercased; `to` keeps the user's casing, so "iphone" can map to
        // "iPhone".
        var joinedFrom = string.Join(" ", from).ToLowerInvariant();
        var joinedTo = string.Join(" ", to);
        if (joinedFrom.Length == 0 || joinedTo.Length == 0)
        {
            return null;
        }

        if (joinedFrom.Length > MaxChars || joinedTo.Length > MaxChars)
        {
            return null;
        }

        // A one-character trigger is rejected.
        if (joinedFrom.Length < 2)
        {
            return null;
        }

        // Mapping a word to itself teaches nothing.
        if (joinedFrom.Equals(joinedTo, StringComparison.Ordinal))
        {
            return null;
        }

        if (SpokenPath.LooksLikePath(joinedFrom) || SpokenPath.LooksLikePath(joinedTo)
            || SpokenEmail.LooksLikeEmail(joinedFrom) || SpokenEmail.LooksLikeEmail(joinedTo))
        {
            return null;
        }

        // A spoken command's words are not a spelling: "new line" read as a dictionary match is
        // consumed into Enter before the substitution pass ever sees it.
        if (SpokenCommands.IsReservedPhrase(joinedFrom) || SpokenCommands.IsReservedPhrase(joinedTo))
        {
            return null;
        }

        if (filler_only(from))
        {
            return null;
        }

        if (contains_closed_class(from) || contains_closed_class(to))
        {
            return null;
        }

        // A change that only recases the first word of the text, or a function word, is
        // capitalisation rather than a spelling.
        if (joinedFrom.Equals(joinedTo, StringComparison.OrdinalIgnoreCase)
            && (hunk.FromIndex == 0 || ClosedClass.Contains(joinedFrom)))
        {
            return null;
        }

        // Already in the dictionary: nothing to suggest.
        if (already_mapped(dictionary, joinedFrom, joinedTo))
        {
            return null;
        }

        return new DictionarySuggestion(joinedFrom, joinedTo);
    }

    static bool already_mapped(IReadOnlyList<DictionaryEntry>? dictionary, string from, string to)
    {
        if (dictionary is null || dictionary.Count == 0)
        {
            return false;
        }

        foreach (var e in dictionary)
        {
            // The trigger matches case-insensitively but the target must match exactly, so a
            // differently cased target is offered again.
            if (e.From.Equals(from, StringComparison.OrdinalIgnoreCase) && e.To == to)
            {
                return true;
            }
        }

        return false;
    }

    static bool contains_closed_class(string[] parts)
    {
        foreach (var p in parts)
        {
            if (ClosedClass.Contains(p))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// True when every part is a filler.
    /// </summary>
    static bool filler_only(string[] parts)
    {
        foreach (var p in parts)
        {
            if (!is_filler(p))
            {
                return false;
            }
        }
        // An empty list is not filler-only.
        return parts.Length > 0;
    }

    static bool is_filler(string token) => token.Length > 0 && FillerToken.IsMatch(token);

    /// <summary>
    /// Bare-word forms of the non-empty tokens.
    /// </summary>
    static string[] bare_parts(string[] tokens)
    {
        var parts = new List<string>(tokens.Length);
        foreach (var t in tokens)
        {
            var b = bare(t);
            if (b.Length > 0)
            {
                parts.Add(b);
            }
        }

        return parts.ToArray();
    }

    /// <summary>
    /// Whether two tokens name the same word, ignoring wrapping punctuation.
    /// </summary>
    static bool bare_equals(string a, string b) => bare(a).Equals(bare(b), StringComparison.Ordinal);

    /// <summary>
    /// A token stripped of leading and trailing punctuation and symbols.
    ///
    /// Interior punctuation is kept: "don't" stays "don't" rather than collapsing to "dont".
    /// </summary>
    static string bare(string token)
    {
        // For example, "(hello)," becomes "hello". A token of only punctuation becomes empty and
        // is dropped by bare_parts.
        var s = token.Trim();
        while (s.Length > 0 && is_wrap_punct(s[0]))
        {
            s = s[1..];
        }

        while (s.Length > 0 && is_wrap_punct(s[^1]))
        {
            s = s[..^1];
        }

        return s;
    }

    static bool is_wrap_punct(char c) => char.IsPunctuation(c) || char.IsSymbol(c);

    readonly record struct Hunk(int FromIndex, string[] From, string[] To);

    static readonly Regex FillerToken = new(@"^(?:uh+|um+|er+|ah+|hm+|mm+)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Function words. A pair containing any of these is not a dictionary pair.</summary>
    static readonly HashSet<string> ClosedClass = new(StringComparer.OrdinalIgnoreCase)
    {
        "a", "an", "the", "i", "i'm", "im", "you", "we", "they", "it",
        "to", "of", "and", "or", "in", "on", "at", "is", "was",
        "for", "with", "this", "that"
    };
}
