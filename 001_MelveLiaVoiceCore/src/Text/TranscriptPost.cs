using System.Text.RegularExpressions;
using MelveLia.Voice.Core.Config;

namespace MelveLia.Voice.Core.Text;

/// <summary>
/// Offline dictation polish: spoken commands and symbols, dictionary words,
/// filler removal, consecutive repeated-token collapse, and punctuation.
/// </summary>
public static partial class TranscriptPost
{
    /// <summary>
    /// Collapses every whitespace run, newlines included, to one space, so line breaks only survive
    /// through the break markers expanded later by MaterializeBreaks.
    /// </summary>
    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant)] private static partial Regex ExtraSpace();
    /// <summary>
    /// A dot followed directly by a letter or digit keeps its leading space, so " .ts" or " .5" is
    /// not glued to the word before it.
    /// </summary>
    [GeneratedRegex(@"\s+([,;:!?]|\.(?![\p{L}\p{N}]))", RegexOptions.CultureInvariant)] private static partial Regex SpaceBeforePunct();
    /// <summary>
    /// The two-letter lookbehind keeps initials and single-letter tokens such as "U.S" from being
    /// split; only a stop after a word of two or more letters and before a capital counts.
    /// </summary>
    [GeneratedRegex(@"(?<=\p{L}{2,})([.?!])(\p{Lu}[\p{L}\p{N}]*)", RegexOptions.CultureInvariant)]
    private static partial Regex MissingSpaceAfterSentence();
    // Hesitation sounds (uh, um, hmm, mm), framed by non-letters; apostrophes and hyphens
    // count as part of a word, so "um-hm" or "ah's" are left alone.
    [GeneratedRegex(@"(?<![\p{L}\p{N}'’-])(?:uh+|um+|ah+|hm+|mm+)(?![\p{L}\p{N}'’-])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Fillers();
    [GeneratedRegex(@"[.?!]\s+\p{Lu}", RegexOptions.CultureInvariant)]
    private static partial Regex ProseAfterStop();

    public static PostprocessResult Apply(
        string raw,
        VoiceConfig cfg,
        IReadOnlyList<DictionaryEntry>? dictionary = null,
        IReadOnlyList<SnippetEntry>? snippets = null)
    {
        var text = raw ?? "";
        int fillers = 0;
        var hits = new List<string>();
        // Compared case-insensitively, so "Code" and "CODE" also switch on code mode.
        var codeMode = string.Equals(cfg.InsertMode, "code", StringComparison.OrdinalIgnoreCase);
        if (cfg.RemoveFillers)
        {
            // Code mode raises the word after a removed sentence-initial filler only when
            // the text reads as prose.
            text = StripFillers(text, !codeMode || ProseAfterStop().IsMatch(text), out fillers);
        }

        // Runs before commands and dictionary entries so a stuttered command word is applied once
        // and not repeatedly.
        text = CollapseRepeated(text, out var collapsed);
        int commandHits = 0;
        var sendEnter = false;
        // Paths and emails skip the sentence-shaped rules; the check is repeated before each step
        // because earlier steps can turn text into a path or address.
        if (!SkipSentence(text))
        {
            var withCommands = SpokenCommands.Apply(text, cfg);
            text = withCommands.Text; commandHits = withCommands.Hits; sendEnter = withCommands.SendEnter;
        }

        // Runs even for path-like text, since this is the step that renders spoken paths.
        text = SpokenPath.Apply(text, codeMode);
        if (codeMode)
        {
            text = SpokenCode.Apply(text);
        }

        dictionary ??= Array.Empty<DictionaryEntry>();
        foreach (var entry in dictionary)
        {
            if (string.IsNullOrWhiteSpace(entry.From))
            {
                continue;
            }

            // Entries apply in list order, so a later entry sees the output of earlier ones and
            // can rewrite it.
            var next = ReplaceWord(text, entry.From, entry.To);
            // A hit is counted only when the text actually changed, so a case-only match with the
            // same replacement adds nothing.
            if (!ReferenceEquals(next, text) && next != text)
            {
                hits.Add($"{entry.From}→{entry.To}");
            }
            text = next;
        }

        // Deterministic fixes that the acceptance tests found the model missing:
        // glued ASR compounds, self-corrections, and email rendering.
        int splits = 0;
        if (!SkipSentence(text))
        {
            text = AsrGlue.Split(text, out splits);
        }

        int falseStarts = 0;
        if (!SkipSentence(text))
        {
            text = AsrFalseStart.Apply(text, out falseStarts);
        }

        text = SpokenEmail.Apply(text);
        if (!SkipSentence(text))
        {
            text = SpokenNumber.Apply(text);
        }

        int polishHits = 0;
        if (cfg.LocalPolish && !SkipSentence(text))
        {
            text = LocalPolish.Apply(text, out polishHits);
        }

        if (cfg.AutoPunctuate && !SkipSentence(text))
        {
            // Text carrying the private-use delimiter is left unpunctuated.
            if (text.IndexOf(SpokenCommands.BreakMark) < 0)
            {
                text = Punctuate(text);
            }
        }

        // Whitespace is collapsed before punctuation spacing is fixed, so "word  ," becomes
        // "word," in one pass; the outer Trim drops a space the removal exposed.
        text = SpaceBeforePunct().Replace(ExtraSpace().Replace(text.Trim(), " "), "$1").Trim();
        if (!SkipSentence(text))
        {
            // Applied after spoken substitutions and punctuation — their replacements can
            // glue a period to the next clause. Skipped when the text is unmistakably a
            // file or URL, which splitting would break.
            text = SplitMissingSpace(text);
        }

        snippets ??= Array.Empty<SnippetEntry>();
        // Snippets expand after punctuation so their bodies are not capitalized, stopped or
        // re-spaced.
        text = SnippetStore.Expand(text, snippets, out var snippetHits);
        text = SpokenCommands.MaterializeBreaks(text, cfg.AutoPunctuate);
        // Checked again against the config and not taken from codeMode; both give the same result.
        if (string.Equals(cfg.InsertMode, "code", StringComparison.OrdinalIgnoreCase))
        {
            // Last, so a stop added by any earlier rule is stripped too.
            text = StripCodeTrailingStop(text);
        }
        return new PostprocessResult
        {
            Text = text,
            FillersRemoved = fillers,
            DictionaryHits = hits.Count,
            RepeatedTokensCollapsed = collapsed,
            GlueSplits = splits,
            FalseStarts = falseStarts,
            Hits = hits,
            SnippetHits = snippetHits.Count,
            LocalPolishHits = polishHits,
            CommandHits = commandHits,
            SendEnter = sendEnter
        };
    }

    /// <summary>
    /// Drop runs of consecutive duplicate tokens ("and and and" -> "and") and of repeated
    /// phrases, ignoring surrounding punctuation so "word, word, word" also collapses.
    /// Highly compressible text collapses from 3 repeats, other text from 5. Whisper on
    /// disfluent speech (and on silence) sometimes emits an endless stutter. Returns the
    /// collapsed-token count through <paramref name="collapsed"/>.
    /// </summary>
    public static string CollapseRepeated(string text, out int collapsed)
    {
        collapsed = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return text ?? "";
        }

        // Fewer than three tokens cannot form a minimum run, so the text is returned as is.
        var parts = ExtraSpace().Split(text.Trim());
        if (parts.Length < 3)
        {
            return text;
        }

        // Example: fifty copies of "the" compress far below the raw size, a ratio well above 2.4,
        // so three repeats already collapse; ordinary prose sits lower and needs five.
        var minRun = GzipRatio(text) >= 2.4 ? 3 : 5;
        var words = CollapseWordRuns(parts, minRun, ref collapsed);
        words = CollapsePhraseRuns(words, ref collapsed);
        // With nothing collapsed the original text is returned unchanged, keeping its original
        // spacing and newlines.
        if (collapsed == 0)
        {
            return text;
        }

        return string.Join(" ", words);
    }

    /// <summary>
    /// Replace word-boundary-anchored occurrences of <paramref name="from"/> with <paramref name="to"/>
    /// (case-insensitive). Regex-safe: both sides are escaped before substitution, so any
    /// punctuation in the dictionary entry is treated literally.
    /// </summary>
    public static string ReplaceWord(string text, string from, string to)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(from))
        {
            return text;
        }

        // \w lookarounds replace \b so an entry starting or ending in punctuation, such as "c#",
        // still matches at word edges.
        var pattern = @"(?<!\w)" + Regex.Escape(from) + @"(?!\w)";
        // Doubling "$" keeps replacement text literal; otherwise "$1" in an entry would be read as
        // a group reference.
        var replacement = (to ?? "").Replace("$", "$$", StringComparison.Ordinal);
        return Regex.Replace(text, pattern, replacement, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>Collapse runs of `minRun`+ the same token to a single one.</summary>
    private static List<string> CollapseWordRuns(string[] tokens, int minRun, ref int collapsed)
    {
        var result = new List<string>(tokens.Length);
        int i = 0;
        while (i < tokens.Length)
        {
            int j = i + 1;
            while (j < tokens.Length && SameCore(tokens[i], tokens[j]))
            {
                j++;
            }

            int run = j - i;
            // Shorter runs are copied unchanged, so "very very" survives; the first token keeps
            // its own punctuation.
            if (run >= minRun)
            {
                result.Add(tokens[i]);
                collapsed += run - 1;
            }
            else
            {
                for (int k = i; k < j; k++)
                {
                    result.Add(tokens[k]);
                }
            }

            i = j;
        }

        return result;
    }

    /// <summary>Collapse an n-gram (2 to 6 words) that repeats 4+ times back to back
    /// ("go on go on go on go on" -> "go on"; fewer repeats are too false-positive-prone).</summary>
    private static List<string> CollapsePhraseRuns(List<string> words, ref int collapsed)
    {
        var result = new List<string>(words.Count);
        int i = 0;
        while (i < words.Count)
        {
            int best = 1, bestCount = 1;
            // Four copies must fit in what is left: with 10 words left at i, maxN is 2, so only
            // bigrams are tried.
            int maxN = Math.Min(6, (words.Count - i) / 4);
            for (int n = maxN; n >= 2; n--)
            {
                if (RepeatsFrom(words, i, n, 4, out var reps))
                {
                    best = n;
                    bestCount = reps;
                    break; // longest first so a 6-ngram wins over its 2-gram halves
                }
            }

            if (best > 1)
            {
                for (int k = 0; k < best; k++)
                {
                    result.Add(words[i + k]);
                }

                // Example: "go on" repeated five times gives best 2 and bestCount 5, adding 8
                // collapsed words and skipping 10.
                collapsed += best * (bestCount - 1);
                i += best * bestCount;
                continue;
            }

            result.Add(words[i]);
            i++;
        }

        return result;
    }

    private static bool RepeatsFrom(List<string> words, int start, int n, int minReps, out int reps)
    {
        reps = 1;
        if (n < 2 || minReps < 2 || start + n * minReps > words.Count)
        {
            return false;
        }

        for (int r = 1; r < minReps; r++)
        {
            if (!PhraseEqual(words, start, start + r * n, n))
            {
                return false;
            }
        }

        reps = minReps;
        // After the required copies, greedily counts any further back-to-back copies so the whole
        // run collapses.
        for (int next = start + minReps * n; next + n <= words.Count && PhraseEqual(words, start, next, n); next += n)
        {
            reps++;
        }

        return true;
    }

    private static bool PhraseEqual(List<string> words, int a, int b, int n)
    {
        for (int k = 0; k < n; k++)
        {
            if (!SameCore(words[a + k], words[b + k]))
            {
                return false;
            }
        }

        return true;
    }

    private static bool SameCore(string a, string b) =>
        CoreToken(a).Equals(CoreToken(b), StringComparison.OrdinalIgnoreCase);

    private static string CoreToken(string token)
    {
        int start = 0, end = token.Length;
        while (start < end && char.IsPunctuation(token[start]))
        {
            start++;
        }

        while (end > start && char.IsPunctuation(token[end - 1]))
        {
            end--;
        }

        // A token made only of punctuation compares as itself, so "--" matches "--" but not "!!".
        return start < end ? token[start..end] : token;
    }

    /// <summary>Raw bytes / gzip size; repetition pushes the ratio up.</summary>
    internal static double GzipRatio(string text)
    {
        var raw = System.Text.Encoding.UTF8.GetBytes(text ?? "");
        if (raw.Length == 0)
        {
            return 1.0;
        }

        using var buf = new MemoryStream();
        // The gzip stream must be closed before buf.Length is read; leaveOpen keeps buf usable
        // after that.
        using (var gz = new System.IO.Compression.GZipStream(buf, System.IO.Compression.CompressionLevel.SmallestSize, leaveOpen: true))
        {
            gz.Write(raw, 0, raw.Length);
        }

        long compressed = buf.Length;
        // The gzip header makes short strings compress larger than they are, so their ratio falls
        // below 1 and they use the stricter run of five.
        return compressed <= 0 ? 1.0 : (double)raw.Length / compressed;
    }

    private static string StripFillers(string text, bool capitalize, out int removed)
    {
        removed = 0;
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        // Built from the match boundaries directly, in a single pass over the text.
        var builder = new System.Text.StringBuilder(text.Length);
        int copied = 0;
        bool raise = false;
        foreach (Match m in Fillers().Matches(text))
        {
            if (!IsFillerAt(text, m))
            {
                continue;
            }

            RemovedWords.AppendChunk(builder, text.AsSpan(copied, m.Index - copied), ref raise);
            removed++;
            RemovedWords.TrimEndSpaces(builder);
            // Checked after trailing spaces are trimmed, so "Done. um" sees the stop and treats
            // the filler as starting a sentence.
            var startedSentence = RemovedWords.AtSentenceStart(builder);

            int end = m.Index + m.Length;
            var next = end < text.Length ? text[end] : '\0';
            // The filler's own comma is consumed; a comma before it is dropped too unless it
            // closes an opener, or always when a number follows, so "three, um, four" does not
            // keep a comma between the numbers.
            if (next == ',')
            {
                end++;
                if (builder.Length > 0 && builder[^1] == ','
                    && (NextWordIsNumber(text, end) || !RemovedWords.CommaClosesOpener(builder)))
                {
                    builder.Length--;
                }
            }
            else if (next is '.' or '?' or '!')
            {
                // A filler that is a whole sentence takes its stop with it ("Ok. Um. Next" -> "Ok.
                // Next"); otherwise the stop stays and ends the kept clause.
                if (startedSentence)
                {
                    end++;
                }
                else if (builder.Length > 0 && builder[^1] == ',')
                {
                    // "go, um." -> "go.": drop the comma before the filler too.
                    builder.Length--;
                }
            }
            else
            {
                // No punctuation after: drop a dangling comma left before the filler.
                RemovedWords.DropOrphanComma(builder);
            }

            // Only a capitalized filler marks a new sentence; "um" in lower case never raises the
            // next word.
            if (startedSentence && capitalize && char.IsUpper(m.Value[0]))
            {
                raise = true; // next real word capitalizes in place
            }

            // Keep one space between the kept text and what follows.
            if (builder.Length > 0 && !char.IsWhiteSpace(builder[^1]))
            {
                builder.Append(' ');
            }

            copied = end;
        }

        // Returns the original string when nothing was removed, keeping its exact spacing.
        if (removed == 0)
        {
            return text;
        }

        RemovedWords.AppendChunk(builder, text.AsSpan(copied), ref raise);
        return builder.ToString().Trim();
    }

    /// <summary>
    /// True when the word starting at <paramref name="from"/> (after whitespace) is a
    /// spoken number.
    /// </summary>
    private static bool NextWordIsNumber(string text, int from)
    {
        int s = from;
        while (s < text.Length && char.IsWhiteSpace(text[s]))
        {
            s++;
        }

        int e = s;
        while (e < text.Length && !char.IsWhiteSpace(text[e]))
        {
            e++;
        }

        return e > s && SpokenNumber.IsNumberWord(text[s..e]);
    }

    /// <summary>
    /// Post-validation for fillers a regex can't judge without context. An all-caps match
    /// of more than one letter is an acronym, not a hesitation. "mm" right after a number
    /// ("07 mm hole") is the millimetre unit, not a hesitation.
    /// </summary>
    private static bool IsFillerAt(string text, Match m)
    {
        var word = m.Value.TrimEnd(',');
        // Single letters are excluded, so a lone "M" or "H" is still judged as a filler.
        if (word.Length > 1 && word.All(char.IsUpper))
        {
            return false;
        }

        if (word.StartsWith("mm", StringComparison.OrdinalIgnoreCase))
        {
            var before = text.AsSpan(0, m.Index).TrimEnd();
            if (!before.IsEmpty && char.IsDigit(before[^1]))
            {
                return false;
            }
        }

        return true;
    }

    private static string SplitMissingSpace(string text)
    {
        return MissingSpaceAfterSentence().Replace(text, m =>
        {
            var right = m.Groups[2].Value;
            // Only a dot can be an identifier separator; "?" and "!" before a capital are always
            // split.
            if (m.Groups[1].Value == "." && LooksLikeIdentifierDot(text, m.Index, right, m.Index + m.Length))
            {
                return m.Value;
            }

            return m.Groups[1].Value + " " + right;
        });
    }

    /// <summary>
    /// A dot inside an identifier or path is not sentence-final: the word before it holds
    /// a capital, dot or underscore ("Config.Load"), the word after it holds a later
    /// capital or digit ("file.Name2"), or it is followed by "(", ".", "&lt;", "[" or "_".
    /// </summary>
    private static bool LooksLikeIdentifierDot(string text, int dot, string right, int end)
    {
        var left = dot;
        // Scans back over letters, digits, dots and underscores to find the start of a dotted name
        // such as "a.b_c".
        while (left > 0 && (char.IsLetterOrDigit(text[left - 1]) || text[left - 1] is '.' or '_'))
        {
            left--;
        }

        foreach (var c in text.AsSpan(left, dot - left))
        {
            if (char.IsUpper(c) || c is '.' or '_')
            {
                return true;
            }
        }

        // Starts at index 1 because the first character after the dot is already a capital by the
        // regex.
        for (var k = 1; k < right.Length; k++)
        {
            if (char.IsUpper(right[k]) || char.IsDigit(right[k]))
            {
                return true;
            }
        }

        return end < text.Length && text[end] is '(' or '.' or '<' or '[' or '_';
    }

    /// <summary>Paths, URLs and emails are not sentences — punctuation rules must not break them.</summary>
    private static bool SkipSentence(string text) => SpokenPath.LooksLikePath(text) || SpokenEmail.LooksLikeEmail(text);

    /// <summary>
    /// Code mode: a spoken path or identifier is not a sentence, so a single trailing '.'
    /// is removed. When the rest already holds a sentence stop, the text is real prose
    /// and is left alone.
    /// </summary>
    private static string StripCodeTrailingStop(string text)
    {
        text = text.Trim();
        // A lone "." is kept as typed.
        if (text.Length < 2 || text[^1] != '.')
        {
            return text;
        }

        var body = text[..^1];
        // Example: "Hello. world." keeps its final stop because "Hello." is a stop; "config.json."
        // loses it because the inner dot precedes a letter.
        if (HasSentenceStop(body))
        {
            return text;
        }

        return body.TrimEnd();
    }

    /// <summary>A stop that ends a sentence: '!', '?', or a '.' not followed by a letter.
    /// The dot in ".ts" is an extension and doesn't count.</summary>
    private static bool HasSentenceStop(string text)
    {
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c is '!' or '?')
            {
                return true;
            }

            if (c == '.' && (i + 1 >= text.Length || !char.IsLetter(text[i + 1])))
            {
                return true;
            }
        }

        return false;
    }

    private static string Punctuate(string text)
    {
        text = text.Trim();
        if (text.Length == 0) return text;
        // Very naive: capitalize the first letter and ensure a trailing sentence punctuation mark.
        if (char.IsLetter(text[0]) && char.IsLower(text[0]))
        {
            text = char.ToUpperInvariant(text[0]) + text[1..];
        }

        // Only text ending in a letter or digit gets a period; text ending in a quote, bracket or
        // any punctuation is left open.
        if (char.IsLetterOrDigit(text[^1]))
        {
            text += ".";
        }

        return text;
    }

    /// <summary>
    /// One separating space, provided the text doesn't already end with whitespace,
    /// so the next dictation doesn't glue onto this one.
    /// </summary>
    public static string EnsureTrailingSpace(string text)
    {
        if (string.IsNullOrEmpty(text) || char.IsWhiteSpace(text[^1]))
        {
            return text;
        }

        return text + " ";
    }
}
