/*
 * Decides whether a rewritten transcript can replace the spoken input, and returns a short reason
 * code naming the first check that fails. RejectReason runs its checks in a fixed order and
 * returns at the first failure. When the output reads as the input with a spoken self-correction
 * removed, only the preamble, line-break, question and hedge checks apply, because the removal
 * would trip the length, number, name and wording checks. Self-correction detection splits both
 * strings into tokens, finds where a removed span could sit, then tests whether that span is
 * corrected words followed by a cue and an optional lead-in. The tables and generated regexes are
 * only read, so no state is shared between calls.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace MelveLia.Voice.Core.Text;

public static partial class LocalRewriteGuard
{
    /// <summary>
    /// Output length over trimmed input length must stay in this range; for example, 100 input
    /// characters allow 60 to 140 output characters.
    /// </summary>
    public const double MinLengthRatio = 0.6;
    public const double MaxLengthRatio = 1.4;
    /// <summary>
    /// Together these bound a removed correction span: at most 4 corrected words plus a 3-word cue
    /// and a 3-word lead-in, so at most 10 tokens.
    /// </summary>
    private const int MaxCorrectedWords = 4;
    private const int MaxCueWords = 3;
    private const int MaxLeadInWords = 3;
    /// <summary>
    /// Ignores case because the Words regex keeps the original casing; Tokens lowercases, so the
    /// later sets can compare ordinally.
    /// </summary>
    private static readonly HashSet<string> NegationWords = new(StringComparer.OrdinalIgnoreCase)
    { "not", "no", "never", "cannot", "nor", "none", "nothing", "nobody", "nowhere", "neither" };
    /// <summary>
    /// Tokens are lowercase with straight apostrophes, matching what Tokens produces.
    /// </summary>
    private static readonly string[][] CorrectionCues =
    {
        new[] { "no" },
        new[] { "sorry" },
        new[] { "actually" },
        new[] { "i", "mean" },
        new[] { "no", "wait" },
        new[] { "wait", "no" },
        new[] { "no", "sorry" },
        new[] { "no", "actually" },
        new[] { "or", "no", "actually" },
        new[] { "or", "rather" },
    };
    /// <summary>
    /// The empty lead-in lets a cue be followed directly by the replacement.
    /// </summary>
    internal static readonly string[][] LeadIns =
    {
        Array.Empty<string>(),
        new[] { "make", "it" },
        new[] { "make", "that" },
        new[] { "let's", "say" },
        new[] { "let's", "make", "it" },
        new[] { "say" },
        new[] { "change", "it", "to" },
        new[] { "change", "that", "to" },
    };
    /// <summary>
    /// Unit words that can move across a spelled number when a number is corrected.
    /// </summary>
    private static readonly HashSet<string> Units = new(StringComparer.Ordinal)
    { "am", "pm", "percent", "dollars", "dollar", "euros", "pounds", "o'clock", "degrees", "k", "thousand", "million", "billion", "seconds", "minutes", "hours", "days", "weeks", "months", "years" };
    private static readonly HashSet<string> NumberWords = new(StringComparer.Ordinal)
    { "zero", "oh", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten", "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety", "hundred", "thousand", "million", "first", "second", "third", "fourth", "fifth", "sixth", "seventh", "eighth", "ninth", "tenth", "half" };
    /// <summary>
    /// Cues whose lone removal after a comma counts as dropping a correction. Plain "no" is absent,
    /// so dropping a lone "no" is not flagged here.
    /// </summary>
    private static readonly string[][] BareCues =
    {
        new[] { "sorry" }, new[] { "actually" },
        new[] { "no", "wait" }, new[] { "wait", "no" }, new[] { "no", "sorry" }, new[] { "no", "actually" },
    };

    /// <summary>
    /// Digit runs with "." or "," groups, such as "1,000" or "3.5". Spelled numbers are not
    /// matched.
    /// </summary>
    [GeneratedRegex(@"\d+(?:[.,]\d+)*", RegexOptions.CultureInvariant)]
    private static partial Regex Numbers();

    /// <summary>
    /// Letters and apostrophes only, so digits never count as words in Rewords or NegationCount.
    /// </summary>
    [GeneratedRegex(@"[\p{L}'’]+", RegexOptions.CultureInvariant)]
    private static partial Regex Words();

    /// <summary>
    /// Scanned only in the first 48 characters of the reply.
    /// </summary>
    [GeneratedRegex(@"\b(?:sure|certainly|of course|here(?:'s| is| are)|the cleaned|cleaned (?:text|version)|output)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PreambleWord();

    public static bool Accept(string input, string output) => RejectReason(input, output) is null;

    /// <summary>
    /// Returns null when the output is acceptable; otherwise returns a reason code such as
    /// "length", "number" or "name".
    /// </summary>
    public static string? RejectReason(string input, string output)
    {
        // Null strings are treated as empty: an empty output is rejected, and an empty input falls
        // back to a length divisor of 1.
        input ??= "";
        output ??= "";
        var outTrim = output.Trim();
        if (outTrim.Length == 0) return "empty";
        // For example, the input "Go home." with the output "Go home" gives "truncated".
        if (EndsSentence(input.TrimEnd()) && !EndsSentence(outTrim)) return "truncated";
        // A removed self-correction legitimately shortens the text and drops words, names and
        // numbers, so only checks unaffected by the removal run here.
        if (DropsSelfCorrection(input, outTrim))
        {
            if (StartsWithPreamble(outTrim)) return "preamble";
            if (AddsLineBreak(input, outTrim)) return "linebreak";
            if (LosesQuestion(input, outTrim)) return "question";
            if (DropsHedge(input, outTrim)) return "hedge";
            return null;
        }
        // Runs before the length check so that a dropped bare cue reports "correction" rather than
        // passing or reporting "length".
        if (DropsBareCorrectionCue(input, outTrim)) return "correction";
        var ratio = (double)outTrim.Length / Math.Max(1, input.Trim().Length);
        if (ratio < MinLengthRatio || ratio > MaxLengthRatio) return "length";
        if (StartsWithPreamble(outTrim)) return "preamble";
        if (AddsLineBreak(input, outTrim)) return "linebreak";
        if (ChangesNumbers(input, outTrim)) return "number";
        if (FlipsNegation(input, outTrim)) return "negation";
        if (DropsHedge(input, outTrim)) return "hedge";
        if (DropsName(input, outTrim)) return "name";
        if (LosesQuestion(input, outTrim)) return "question";
        if (AddsAnswer(input, outTrim)) return "answer";
        if (ThirdPerson(input, outTrim)) return "person";
        if (Rewords(input, outTrim)) return "reworded";
        return null;
    }

    [GeneratedRegex(@"\b(?:let me know|i wonder|asked)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ReportedQuestion();

    [GeneratedRegex(@"^\W*(yes|no|yeah|sure|okay|ok)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AnswerWord();

    /// <summary>
    /// A reported question such as "let me know if…" may become a statement, so losing its question
    /// mark is allowed.
    /// </summary>
    internal static bool LosesQuestion(string input, string output) =>
        output.Count(c => c == '?') < input.Count(c => c == '?') && !ReportedQuestion().IsMatch(input);

    /// <summary>
    /// Rejects an output that starts with a yes/no-style word unless the input starts with the same
    /// one. For example, the input "Is it ready?" with the output "Yes, it is ready." returns true.
    /// </summary>
    internal static bool AddsAnswer(string input, string output)
    {
        var outputAnswer = AnswerWord().Match(output);
        if (!outputAnswer.Success) return false;
        var inputAnswer = AnswerWord().Match(input);
        return !inputAnswer.Success ||
               !string.Equals(inputAnswer.Groups[1].Value, outputAnswer.Groups[1].Value, StringComparison.OrdinalIgnoreCase);
    }

    internal static bool ThirdPerson(string input, string output) =>
        output.Contains("speaker", StringComparison.OrdinalIgnoreCase) &&
        !input.Contains("speaker", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Each input word, ignoring case, gives one use in a budget. Output words beyond their
    /// remaining budget count as novel.
    /// </summary>
    internal static bool Rewords(string input, string output)
    {
        var budget = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (Match word in Words().Matches(input))
        {
            var normalized = word.Value.Replace('’', '\'');
            budget[normalized] = budget.GetValueOrDefault(normalized) + 1;
        }
        var total = 0;
        var novel = 0;
        foreach (Match word in Words().Matches(output))
        {
            total++;
            var normalized = word.Value.Replace('’', '\'');
            if (budget.TryGetValue(normalized, out var remaining) && remaining > 0)
                budget[normalized] = remaining - 1;
            else
                novel++;
        }
        // Integer division: 11 output words allow 1 novel word, and 24 output words allow 3, so a
        // 4th novel word is rejected.
        return novel > 1 + total / 12;
    }

    /// <summary>
    /// Word is the lowercased letters, digits and apostrophes; Raw is the original
    /// whitespace-separated piece and keeps the punctuation used for comma, period and capital
    /// checks.
    /// </summary>
    private readonly record struct Token(string Word, string Raw);

    private static List<Token> Tokens(string text)
    {
        var tokens = new List<Token>();
        foreach (var raw in text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            var letters = new StringBuilder();
            foreach (var ch in raw)
            {
                // Curly apostrophes become straight and other symbols are dropped, so "p.m.,"
                // becomes "pm" and "$5" becomes "5" with Raw "$5".
                if (char.IsLetterOrDigit(ch) || ch == '\'')
                    letters.Append(char.ToLowerInvariant(ch));
                else if (ch == '’')
                    letters.Append('\'');
            }
            // Pieces with no letters or digits, such as a lone dash, produce no token.
            if (letters.Length > 0)
                tokens.Add(new Token(letters.ToString(), raw));
        }
        return tokens;
    }

    internal static bool DropsSelfCorrection(string input, string output)
    {
        var source = Tokens(input);
        var correction = Tokens(output);
        if (DropsCorrectionSpan(source, correction, null, null))
            return true;

        // Spelled-number repeat: "five p.m., I mean five o'clock".
        for (var i = 1; i < correction.Count; i++)
        {
            if (IsNumber(correction[i - 1].Word) && Units.Contains(correction[i].Word) &&
                DropsCorrectionSpan(source, correction.Where((_, k) => k != i).ToList(), i - 1, correction[i].Word))
                return true;
        }
        return false;
    }

    private static bool DropsCorrectionSpan(List<Token> source, List<Token> rewrite, int? at, string? movedUnit)
    {
        var removed = source.Count - rewrite.Count;
        // Fewer than 2 removed tokens cannot hold a corrected word plus a cue.
        if (removed is < 2 or > MaxCorrectedWords + MaxLeadInWords + MaxCueWords) return false;
        return RemovedSpanStarts(source, rewrite).Any(s => (at is null || s == at) && IsCorrectionSpan(source, s, removed, movedUnit));
    }

    internal static bool DropsBareCorrectionCue(string input, string output)
    {
        var source = Tokens(input);
        var rewrite = Tokens(output);
        var removed = source.Count - rewrite.Count;
        if (removed is not (1 or 2)) return false;
        foreach (var start in RemovedSpanStarts(source, rewrite))
        {
            if (start == 0 || start + removed >= source.Count) continue;
            if (!source[start - 1].Raw.EndsWith(',')) continue;
            foreach (var cue in BareCues)
            {
                if (cue.Length != removed) continue;
                if (cue.Select((w, k) => source[start + k].Word == w).All(x => x))
                    return true;
            }
        }
        return false;
    }

    /// Each start at which the rewrite's remaining words align with the source's, prefix then suffix.
    private static IEnumerable<int> RemovedSpanStarts(List<Token> source, List<Token> rewrite)
    {
        // Matches the longest common prefix, then requires every remaining rewrite token to equal
        // the source token shifted by the removed count; any mismatch means the rewrite is not a
        // single removal, and nothing is yielded.
        var removed = source.Count - rewrite.Count;
        if (removed < 1) yield break;
        var start = 0;
        while (start < rewrite.Count && source[start].Word == rewrite[start].Word) start++;
        for (var k = start; k < rewrite.Count; k++)
        {
            if (source[k + removed].Word != rewrite[k].Word) yield break;
        }
        // With repeated words the removal point is ambiguous, so the window slides left while it
        // still fits. For source [x, y, y] and rewrite [x, y], this yields 2 and then 1.
        for (var s = start; s >= 0; s--)
        {
            if (s < start && source[s].Word != source[s + removed].Word) yield break;
            yield return s;
        }
    }

    /// <summary>
    /// The span [start, start+length) must be the corrected words, then a cue, then a lead-in;
    /// source[after] begins the replacement, so something must follow the span.
    /// </summary>
    private static bool IsCorrectionSpan(List<Token> source, int start, int length, string? movedUnit)
    {
        var after = start + length;
        if (after >= source.Count) return false;
        foreach (var cue in CorrectionCues)
        foreach (var leadIn in LeadIns)
        {
            // Tries every cue with every lead-in; the rest of the span must be 1 to 4 corrected
            // words.
            var correctedLength = length - cue.Length - leadIn.Length;
            if (correctedLength is < 1 or > MaxCorrectedWords) continue;
            var cueStart = start + correctedLength;
            var aligned = true;
            for (var k = 0; k < cue.Length && aligned; k++)
                aligned = source[cueStart + k].Word == cue[k];
            for (var k = 0; k < leadIn.Length && aligned; k++)
                aligned = source[cueStart + cue.Length + k].Word == leadIn[k];
            if (!aligned) continue;
            // Strips closing quotes and parentheses before checking the punctuation before the
            // cue. Only "i mean" needs no punctuation there, and a "?" rules the span out.
            var lead = source[cueStart - 1].Raw.TrimEnd('"', '\'', '”', '’', ')');
            if (lead.EndsWith('?') ||
                !(lead.EndsWith(',') || lead.EndsWith('.') || lead.EndsWith('!') || cue[0] == "i"))
                continue;
            var first = source[start];
            var second = source[after];
            // For example, "at five, no, at six" rewritten as "at six" succeeds at start 0,
            // because the corrected span and the replacement both begin with "at".
            if (movedUnit is not null)
            {
                // "five p.m., I mean five" -> "five o'clock": the spelled number moved across the unit.
                if (start > 0 && IsNumber(first.Word) && IsNumber(second.Word) &&
                    HasUnit(source.GetRange(start, correctedLength), movedUnit) &&
                    (after + 1 >= source.Count || source[after + 1].Word != movedUnit))
                    return true;
                continue;
            }
            if (first.Word == second.Word) return true;
            // "Ann, I mean Bob": repeating the head with a new one is renaming; repeating a tail isn't.
            if (start == 0) continue;
            // At start 0, a capital letter may only mark the start of the sentence, and the same
            // holds after a sentence end, so neither is taken as a name.
            if (IsNumber(first.Word) && IsNumber(second.Word) ||
                (char.IsUpper(FirstLetter(first.Raw)) && !EndsSentence(source[start - 1].Raw) &&
                 char.IsUpper(FirstLetter(second.Raw)) && second.Word != "i"))
                return true;
        }
        return false;
    }

    /// <summary>
    /// "$" in a dollar amount or "%" in a percentage counts as the unit even though Tokens strips
    /// the symbol.
    /// </summary>
    private static bool HasUnit(List<Token> corrected, string unit) =>
        corrected.Any(t => t.Word == unit || (unit is "dollars" or "dollar" && t.Raw.Contains('$')) || (unit == "percent" && t.Raw.Contains('%')));

    /// <summary>
    /// Anything starting with a digit counts, so "5pm" is a number.
    /// </summary>
    internal static bool IsNumber(string word) =>
        NumberWords.Contains(word) || (word.Length > 0 && char.IsDigit(word[0]));

    /// <summary>
    /// Skips leading quotes or brackets. The fallback space is never uppercase, so a token without
    /// letters is never treated as a name.
    /// </summary>
    private static char FirstLetter(string raw)
    {
        foreach (var ch in raw) if (char.IsLetterOrDigit(ch)) return ch;
        return ' ';
    }

    /// True when the reply's first words look like a leading explanation rather than speech.
    internal static bool StartsWithPreamble(string trimmed)
    {
        if (trimmed.Length == 0) return false;
        switch (trimmed[0])
        {
            // A reply that opens with a quote or backtick is treated as a quoted or explained
            // answer rather than speech.
            case '"' or '\'' or '`' or '‘' or '“':
                return true;
        }
        var head = trimmed.Length <= 48 ? trimmed : trimmed[..48];
        return PreambleWord().IsMatch(head);
    }

    internal static bool AddsLineBreak(string input, string output)
    {
        static bool HasBreak(string s) => s.IndexOf('\n') >= 0 || s.IndexOf('\r') >= 0;
        return HasBreak(output) && !HasBreak(input);
    }

    /// <summary>
    /// Compares sets with commas removed, so "1,000" equals "1000", while order and repeats are
    /// ignored; "1.5" and "1,5" differ.
    /// </summary>
    internal static bool ChangesNumbers(string input, string output) => !NumberSet(input).SetEquals(NumberSet(output));

    private static HashSet<string> NumberSet(string text)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (Match number in Numbers().Matches(text))
            set.Add(number.Value.Replace(",", "", StringComparison.Ordinal));
        return set;
    }

    /// <summary>
    /// Counts negations on each side: a change in parity flips the meaning. For example, 2 in and 0
    /// out has the same parity, but the second test still rejects it.
    /// </summary>
    internal static bool FlipsNegation(string input, string output)
    {
        var inCount = NegationCount(input);
        var outCount = NegationCount(output);
        if (inCount % 2 != outCount % 2) return true;
        return inCount > 0 && outCount == 0;
    }

    private static int NegationCount(string text)
    {
        var count = 0;
        foreach (Match word in Words().Matches(text))
        {
            var normalized = word.Value.Replace('’', '\'');
            // Any word ending in "n't", in either apostrophe style, counts as one negation.
            if (NegationWords.Contains(normalized) ||
                normalized.EndsWith("n't", StringComparison.OrdinalIgnoreCase))
                count++;
        }
        return count;
    }

    [GeneratedRegex(@"\b(?:I think|I guess|I believe|I'm not sure|probably|maybe|perhaps|might)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Hedge();

    /// <summary>
    /// Compares only the number of hedge matches, so one hedge swapped for another passes.
    /// </summary>
    internal static bool DropsHedge(string input, string output) => Hedge().Matches(output).Count < Hedge().Matches(input).Count;

    /// <summary>
    /// Walks the input's whitespace tokens, tracking sentence starts, and flags a capitalized word
    /// after the first word of a sentence that is missing from the output as a whole word.
    /// </summary>
    internal static bool DropsName(string input, string output)
    {
        var tokens = input.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var sentenceStart = true;
        foreach (var raw in tokens)
        {
            var token = TrimPunct(raw);
            if (token.Length == 0)
            {
                // Punctuation-only tokens such as "..." can start a new sentence but never cancel
                // a pending start.
                sentenceStart |= EndsSentence(raw);
                continue;
            }
            if (!sentenceStart && LooksLikeName(token) && !ContainsWord(output, token))
                return true;
            sentenceStart = EndsSentence(raw);
        }
        return false;
    }

    private static bool LooksLikeName(string token)
    {
        if (token.Length < 2) return false;
        if (token.Equals("I", StringComparison.Ordinal)) return false;
        if (!char.IsUpper(token[0])) return false;
        for (var i = 1; i < token.Length; i++)
            if (!char.IsLetter(token[i])) return false;
        return true;
    }

    private static bool ContainsWord(string text, string word)
    {
        var index = 0;
        while (index <= text.Length - word.Length)
        {
            var found = text.IndexOf(word, index, StringComparison.OrdinalIgnoreCase);
            if (found < 0) return false;
            // Word boundaries are any characters other than letters or digits. On a match inside a
            // longer word, the search resumes one character later; for example, "Ann" in "Annie,
            // Ann" matches at 7.
            var headOk = found == 0 || !char.IsLetterOrDigit(text[found - 1]);
            var tailOk = found + word.Length == text.Length || !char.IsLetterOrDigit(text[found + word.Length]);
            if (headOk && tailOk) return true;
            index = found + 1;
        }
        return false;
    }

    /// <summary>
    /// Returns "" when the token is all punctuation.
    /// </summary>
    private static string TrimPunct(string token)
    {
        var start = 0;
        var end = token.Length;
        while (start < end && char.IsPunctuation(token[start])) start++;
        while (end > start && char.IsPunctuation(token[end - 1])) end--;
        return start < end ? token[start..end] : "";
    }

    private static bool EndsSentence(string token)
    {
        // Looks back through trailing punctuation only, so "done.)" ends a sentence while "done"
        // and "" do not.
        for (var i = token.Length - 1; i >= 0; i--)
        {
            var ch = token[i];
            if (ch is '.' or '?' or '!') return true;
            if (!char.IsPunctuation(ch)) return false;
        }
        return false;
    }
}
