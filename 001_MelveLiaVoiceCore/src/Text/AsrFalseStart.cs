namespace MelveLia.Voice.Core.Text;

public static class AsrFalseStart
{
    /* Drops the fragment the ASR writes down when the speaker breaks off and restarts a
       word ("n North"). A token is dropped only when all of these hold:

         - it is one or two letters once wrapping punctuation is stripped;
         - it is not a closed-class word ("a", "i", "an", "at", "is", ...);
         - it is not an acronym (two capitals, "US") or a lone capital ("A");
         - it does not end in punctuation;
         - the next token is a longer word that starts with the same letters, case-blind.

       Text that looks like a path or an e-mail address passes through untouched. */
    private static readonly HashSet<string> ClosedClass = new(StringComparer.OrdinalIgnoreCase)
    {
        "a", "i", "am", "an", "as", "at", "be", "by", "do", "go", "he", "if", "in", "is", "it", "me", "my", "no",
        "of", "on", "or", "so", "to", "up", "us", "we",
    };

    public static string Apply(string text, out int dropped)
    {
        dropped = 0;
        // Paths and e-mail addresses come back unchanged, and null text comes back as "".
        if (string.IsNullOrWhiteSpace(text) || SpokenPath.LooksLikePath(text) || SpokenEmail.LooksLikeEmail(text))
        {
            return text ?? "";
        }
        var tokens = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length < 2)
        {
            // A drop needs a following word, so a single token can never be a false start.
            return text;
        }
        var kept = new List<string>(tokens.Length);
        for (var i = 0; i < tokens.Length; i++)
        {
            // The last token has no successor, so it is always kept.
            if (i + 1 < tokens.Length && IsFalseStart(tokens[i], tokens[i + 1]))
            {
                dropped++;
            }
            else
            {
                kept.Add(tokens[i]);
            }
        }
        // When nothing was dropped, the original text is returned with its spacing intact.
        // Otherwise the words are re-joined with single spaces.
        return dropped > 0 ? string.Join(" ", kept) : text;
    }

    /* True when the token is a short fragment that the next word continues. */
    private static bool IsFalseStart(string token, string next)
    {
        // A token holding any non-letter after stripping (digits, inner marks) gives "", so n
        // becomes 0 and the token is kept.
        var stem = BareLetters(token);
        var n = stem.Length;
        if (n is < 1 or > 2 || ClosedClass.Contains(stem))
        {
            return false;
        }
        // An initialism or a standalone capital is a name, not a fragment ("US").
        if ((n == 2 && char.IsUpper(stem[0]) && char.IsUpper(stem[1])) || (n == 1 && char.IsUpper(stem[0])))
        {
            return false;
        }
        // A token that ends in punctuation ("n,") is not a false start.
        if (char.IsPunctuation(token[^1]))
        {
            return false;
        }
        var w = BareWord(next);
        // For "n North", the stem "n" is a prefix of the longer "North", so "n" is dropped. A
        // repeated word such as "nn nn" is kept because it is not longer.
        return w.Length > n && w.StartsWith(stem, StringComparison.OrdinalIgnoreCase);
    }

    private static string BareLetters(string token)
    {
        var s = StripWrap(token);
        return s.Length == 0 || s.Any(c => !char.IsLetter(c)) ? "" : s;
    }

    private static string BareWord(string token)
    {
        var s = StripWrap(token);
        if (s.Length == 0 || !char.IsLetter(s[0]))
        {
            return "";
        }
        for (var i = 1; i < s.Length; i++)
        {
            var c = s[i];
            // An inner apostrophe is allowed, so "don't" can be the word that continues a fragment
            // "do".
            if (!char.IsLetter(c) && c != '\'')
            {
                return "";
            }
        }
        return s;
    }

    private static string StripWrap(string token)
    {
        var start = 0;
        var length = token.Length;
        while (start < length && char.IsPunctuation(token[start]))
        {
            start++;
        }
        while (length > start && char.IsPunctuation(token[length - 1]))
        {
            length--;
        }
        return start < length ? token[start..length] : "";
    }
}
