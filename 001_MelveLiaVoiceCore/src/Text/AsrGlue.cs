namespace MelveLia.Voice.Core.Text;

public static class AsrGlue
{
    /* Splits tokens the ASR ran together. Each token is cut down to its core (leading and
       trailing punctuation kept aside); a core shorter than three characters, one holding
       path-like characters (/ \ @ # - . : _), or one of the real words in KeepWhole is
       left alone. Text that looks like a path passes through untouched.

       The cuts, tried in this order:

         "through" + 1..3 digits:
           "through12" -> "through 12"

         function word + 1..12, or + a number word:
           "that2"     -> "that two"   (verbalized after "that", "this", "the")
           "for2"      -> "for 2"
           "ofthree"   -> "of three"   (not after "at")

         a plain-case word of three or more letters + one trailing digit:
           "word8"     -> "word 8"     (unless the stem is a notation such as "wav", "usb") */

    private static readonly string[] FunctionWords = ["that", "this", "the", "you", "and", "for", "to", "or",
        "of", "at", "on", "in", "my", "we", "all"];

    /* "that2" -> "that two"; after any other function word the digit stays ("for 2"). */
    private static readonly HashSet<string> Verbalize = new(StringComparer.OrdinalIgnoreCase) { "that", "this", "the" };
    /// <summary>
    /// "at" is never split before a number word, because "at"+"one" and similar readings are too
    /// often real words.
    /// </summary>
    private static readonly HashSet<string> SkipNumberWord = new(StringComparer.OrdinalIgnoreCase) { "at" };

    /* Real words that read as a function word plus a number word ("of"+"ten", "at"+"one"). */
    private static readonly HashSet<string> KeepWhole = new(StringComparer.OrdinalIgnoreCase) { "often", "atone" };

    /* Index is the value; 0 is unused. */
    private static readonly string[] NumberWords = [ "", "one", "two", "three", "four", "five", "six", "seven", "eight",
        "nine", "ten", "eleven", "twelve" ];
    private static readonly HashSet<string> NumberWordSet = new(StringComparer.OrdinalIgnoreCase)
    { "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten", "eleven", "twelve" };
    /// <summary>
    /// Longer function words are tried first, so that when one word is a prefix of another, the
    /// longer one wins.
    /// </summary>
    private static readonly string[] FunctionWordsLongest = [.. FunctionWords.OrderByDescending(w => w.Length)];

    /* Stems that stay glued to a trailing digit: file types, hardware and other notations. */
    private static readonly HashSet<string> KeepGluedStem = new(StringComparer.OrdinalIgnoreCase)
    { "note", "wav", "log", "css", "xml", "png", "jpg", "pdf", "exe", "dll", "zip", "gpu", "cpu", "ram", "ssd", "usb",
        "nvme", "hdr", "rgb", "iso", "mp", "ps", "js", "ts", "py", "grok" };

    /// <summary>Splits glued tokens in <paramref name="text"/>; <paramref name="splits"/>
    /// counts the tokens rewritten.</summary>
    public static string Split(string text, out int splits)
    {
        splits = 0;
        if (string.IsNullOrWhiteSpace(text) || SpokenPath.LooksLikePath(text))
        {
            return text ?? "";
        }
        var tokens = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0)
        {
            return text;
        }
        var any = false;
        for (var i = 0; i < tokens.Length; i++)
        {
            if (TrySplitToken(tokens[i], out var rewritten))
            {
                tokens[i] = rewritten;
                splits++;
                any = true;
            }
        }
        // The original string is returned when nothing was rewritten, which keeps its whitespace.
        return any ? string.Join(" ", tokens) : text;
    }

    private static bool TrySplitToken(string token, out string next)
    {
        next = token;
        SplitAffix(token, out var lead, out var core, out var trail);
        // Short cores, path-like or hyphenated cores and the KeepWhole words are left as they are.
        if (core.Length < 3 || LooksLikePathToken(core) || KeepWhole.Contains(core))
        {
            return false;
        }
        // The comparison with null is always true. It is only there to assign next inside the
        // expression.
        return TryRewriteCore(core, out var rewritten) && (next = lead + rewritten + trail) != null;
    }

    private static bool TryRewriteCore(string core, out string rewritten)
    {
        rewritten = core;
        if (TrySplitThroughDigits(core, out rewritten))
        {
            return true;
        }
        foreach (var word in FunctionWordsLongest)
        {
            if (core.Length <= word.Length || !core.StartsWith(word, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            var head = core[..word.Length];
            var rest = core[word.Length..];
            // "FOR2" is left alone: the function-word head must be lowercase after its first
            // letter.
            if (!IsPlainCase(head) || rest.Length == 0)
            {
                continue;
            }
            // "the12" becomes "the twelve", while "for12" becomes "for 12".
            if (TrySmallInt(rest, out var n))
            {
                // after "that", "this", "the" the number is written out as a word
                rewritten = Verbalize.Contains(word) ? head + " " + NumberWords[n] : head + " " + rest;
                return true;
            }
            // A number word is split off only if it is in plain case: "ofThree" becomes "of
            // three", but "ofTHREE" stays glued.
            if (!SkipNumberWord.Contains(word) && NumberWordSet.Contains(rest) && IsPlainCase(rest))
            {
                rewritten = head + " " + rest.ToLowerInvariant();
                return true;
            }
        }
        return TrySplitProseTrailingDigit(core, out rewritten);
    }

    /// <summary>A plain-case word of three or more letters fused with one trailing digit
    /// ("word8" -&gt; "word 8"). A two-digit tail, a stem with letters other than plain case,
    /// or a notation stem in KeepGluedStem stays glued.</summary>
    private static bool TrySplitProseTrailingDigit(string core, out string rewritten)
    {
        rewritten = core;
        // The core needs at least 4 characters, must end in one digit, and must not end in two.
        // "word12" stays glued.
        if (core.Length < 4 || !char.IsAsciiDigit(core[^1]) || char.IsAsciiDigit(core[^2]))
        {
            return false;
        }
        var stem = core[..^1];
        if (stem.Length < 3 || !IsPlainCase(stem) || KeepGluedStem.Contains(stem))
        {
            return false;
        }
        rewritten = stem + " " + core[^1];
        return true;
    }

    private static bool TrySplitThroughDigits(string core, out string rewritten)
    {
        rewritten = core;
        // "through" on its own is left alone, because it has nothing after it to split off.
        if (core.Length <= "through".Length || !core.StartsWith("through", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        var rest = core["through".Length..];
        // Only 1 to 3 digits are split off. "through2024x" and "through12345" stay as they are.
        if (rest.Length is < 1 or > 3)
        {
            return false;
        }
        foreach (var c in rest)
        {
            if (!char.IsAsciiDigit(c))
            {
                return false;
            }
        }
        rewritten = core[.."through".Length] + " " + rest;
        return true;
    }

    /// <summary>1..12 written without a leading zero; anything else is left glued.</summary>
    private static bool TrySmallInt(string rest, out int n)
    {
        n = 0;
        // A leading zero ("05") or more than two digits leaves the token glued.
        if (rest.Length is < 1 or > 2 || rest[0] == '0')
        {
            return false;
        }
        foreach (var c in rest)
        {
            if (!char.IsAsciiDigit(c))
            {
                return false;
            }
        }
        return int.TryParse(rest, System.Globalization.CultureInfo.InvariantCulture, out n) && n is >= 1 and <= 12;
    }

    private static bool IsPlainCase(string stem) =>
        stem.Length > 0 && !stem.Where((c, i) => !char.IsLetter(c) || (char.IsUpper(c) && i > 0)).Any();

    private static bool LooksLikePathToken(string core)
    {
        foreach (var c in core)
        {
            switch (c)
            {
                case '/' or '\\' or '@' or '#' or '-' or '.' or ':' or '_':
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The punctuation around the core is kept as lead and trail, so "(that2)," becomes "(that
    /// two),".
    /// </summary>
    private static void SplitAffix(string token, out string lead, out string core, out string trail)
    {
        var start = 0;
        var end = token.Length;
        while (start < end && char.IsPunctuation(token[start]))
        {
            start++;
        }
        while (end > start && char.IsPunctuation(token[end - 1]))
        {
            end--;
        }
        lead = token[..start];
        core = token[start..end];
        trail = token[end..];
    }
}
