/*
 * Saves cue-to-expansion snippets in a JSON file, expands those cues inside transcribed text, and
 * rewrites some spoken programming terms. SnippetStore uses the same read-modify-write under Gate
 * as the command store and raises Changed after the lock is released. Expand walks the text one
 * character at a time, and at each word start tries the snippets longest first, replacing the
 * first case-insensitive match that also ends at a word boundary and recording its cue in hits.
 * SpokenCode.Apply runs two regex substitutions and then a token pass that turns spoken "dash" and
 * "slash" sequences into flags and joined paths.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.RegularExpressions;
using MelveLia.Voice.Core.Config;

namespace MelveLia.Voice.Core.Text;

/// <summary>One voice snippet: cue word(s) that expand to saved dictated text.</summary>
public sealed class SnippetEntry
{
    /// <summary>
    /// The JSON property names fix the lowercase keys used in the file.
    /// </summary>
    [JsonPropertyName("cue")] public string Cue { get; set; } = "";
    [JsonPropertyName("expansion")] public string Expansion { get; set; } = "";
}

/// <summary>On-disk snippet library.</summary>
public sealed class SnippetFile
{
    [JsonPropertyName("snippets")] public List<SnippetEntry> Snippets { get; set; } = [];
}

/// <summary>
/// Snippet library: cue → expansion, applied to text after ASR.
/// </summary>
public static partial class SnippetStore
{
    static readonly object Gate = new();
    static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNamingPolicy = null };

    static readonly JsonStore<SnippetFile> Store = new(
        static () => VoicePaths.SnippetsFile, JsonOptions, "snippets", Normalize, false);

    public static event EventHandler? Changed;

    /// <summary>Sorted, valid entries (longest cue first) for apply.</summary>
    public static IReadOnlyList<SnippetEntry> Load()
    {
        // Returns normalized copies already in apply order, so the result can be handed straight
        // to Expand.
        lock (Gate)
            return SortedForApply(ReadLocked().Snippets);
    }

    public static IReadOnlyList<SnippetEntry> List()
    {
        lock (Gate)
        {
            return ReadLocked().Snippets
                .Where(Valid)
                .Select(Clone)
                .OrderBy(static e => e.Cue, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }

    /// <summary>
    /// There is no count cap or reserved-phrase check here, and an empty expansion is accepted.
    /// </summary>
    public static bool Upsert(string cue, string expansion)
    {
        cue = NormalizeCue(cue);
        expansion = expansion ?? "";
        if (cue.Length == 0)
            return false;
        lock (Gate)
        {
            var file = ReadLocked();
            var existing = file.Snippets.FirstOrDefault(e =>
                NormalizeCue(e.Cue).Equals(cue, StringComparison.OrdinalIgnoreCase));
            // A matched entry keeps its stored cue spelling; only the expansion changes.
            if (existing is not null)
                existing.Expansion = expansion;
            else
                file.Snippets.Add(new SnippetEntry { Cue = cue, Expansion = expansion });
            if (!WriteLocked(file))
                return false;
        }
        RaiseChanged();
        return true;
    }

    public static bool Remove(string cue)
    {
        cue = NormalizeCue(cue);
        if (cue.Length == 0)
            return false;
        var changed = false;
        lock (Gate)
        {
            var file = ReadLocked();
            var removed = file.Snippets.RemoveAll(e =>
                NormalizeCue(e.Cue).Equals(cue, StringComparison.OrdinalIgnoreCase));
            if (removed > 0)
            {
                WriteLocked(file);
                changed = true;
            }
        }
        if (changed)
            RaiseChanged();
        return changed;
    }

    /// <summary>
    /// Replace cue words (case-insensitive, word-bounded) with expansion; a . ! ? right after a cue is dropped.
    /// Longest cue wins at each position (greedy, no overlaps). Does not chain replacements.
    /// </summary>
    public static string Expand(string? text, IReadOnlyList<SnippetEntry>? snippets,
                                out IReadOnlyList<string> hits)
    {
        var found = new List<string>();
        hits = found;
        // Null or empty text is returned unchanged with an empty hits list.
        if (string.IsNullOrEmpty(text) || snippets is null || snippets.Count == 0)
            return text!;
        // Expand sorts again itself, so callers may pass an unsorted list.
        var list = SortedForApply(snippets);
        if (list.Count == 0)
            return text;
        var src = text;
        var sb = new System.Text.StringBuilder(src.Length);
        var i = 0;
        while (i < src.Length)
        {
            // Matches are tried only after a non-word character, so a cue "btw" never fires inside
            // "abtw".
            if (!AtWordStart(src, i))
            {
                sb.Append(src[i]);
                i++;
                continue;
            }

            SnippetEntry? pick = null;
            foreach (var e in list)
            {
                var cue = e.Cue;
                if (i + cue.Length > src.Length)
                    continue;
                if (!src.AsSpan(i, cue.Length).Equals(cue.AsSpan(), StringComparison.OrdinalIgnoreCase))
                    continue;
                // The cue must also end at a boundary, so "sig" does not match the start of
                // "signal".
                if (!AtWordEnd(src, i + cue.Length))
                    continue;
                pick = e;
                break;
            }

            if (pick is null)
            {
                sb.Append(src[i]);
                i++;
                continue;
            }

            // Example: with "sig" mapped to "Thanks", "See sig. Bye" becomes "See Thanks Bye" and
            // hits holds "sig", because the "." after the cue is skipped.
            sb.Append(pick.Expansion);
            found.Add(pick.Cue);
            // Scanning resumes after the cue in the source text, so an expansion is never
            // rescanned and cues inside it stay as they are.
            i += pick.Cue.Length;
            if (i < src.Length && IsSentencePunct(src[i]))
                i++;
        }
        return sb.ToString();
    }

    public static string NormalizeCue(string cue) => ExtraSpace().Replace((cue ?? "").Trim(), " ");

    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant)]
    private static partial Regex ExtraSpace();

    static bool Valid(SnippetEntry e) => NormalizeCue(e.Cue).Length > 0;

    static SnippetEntry Clone(SnippetEntry e) => new()
    {
        Cue = e.Cue,
        Expansion = e.Expansion
    };

    static IReadOnlyList<SnippetEntry> SortedForApply(IEnumerable<SnippetEntry> items)
    {
        // Longest cue first, then the cue with more spaces, then alphabetical order, so "thanks a
        // lot" is tried before "thanks" at the same position.
        return items
            .Where(Valid)
            .Select(static e => new SnippetEntry
            {
                Cue = NormalizeCue(e.Cue),
                Expansion = e.Expansion ?? ""
            })
            .OrderByDescending(static e => e.Cue.Length)
            .ThenByDescending(static e => e.Cue.Count(static ch => ch == ' '))
            .ThenBy(static e => e.Cue, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>Left boundary: string start, or previous char is not a word char.</summary>
    static bool AtWordStart(string text, int i) => i <= 0 || !IsWordChar(text[i - 1]);

    /// <summary>Right boundary: string end, or next char is not a word char.</summary>
    static bool AtWordEnd(string text, int i) => i >= text.Length || !IsWordChar(text[i]);

    /// <summary>
    /// Word chars for cue bounds: letters, digits, apostrophe (contractions).
    /// Everything else is a boundary.
    /// </summary>
    static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '\'';

    /// <summary>
    /// These are the only characters dropped after a cue; a comma or colon is kept.
    /// </summary>
    static bool IsSentencePunct(char c) => c is '.' or '!' or '?';

    static SnippetFile ReadLocked() => Store.Read();

    static bool WriteLocked(SnippetFile file) => Store.Write(file);

    static void Normalize(SnippetFile file)
    {
        file.Snippets ??= [];
        file.Snippets.RemoveAll(static e => e is null);
        // A null expansion read from the file becomes "", so Expand can append it without a check.
        foreach (var e in file.Snippets)
            e.Expansion ??= "";
    }

    static void RaiseChanged()
    {
        try
        {
            Changed?.Invoke(null, EventArgs.Empty);
        }
        catch
        {
        }
    }
}

/// <summary>
/// Verbatim post-ASR fixes. No fuzzy match.
///
/// Git: "get status|commit|…" → "git status|commit|…".
/// "page.ts" → "page.tsx".
///
/// Code flags: "dash dash no edit" → "--no-edit", "dash dash force dash with dash lease" → "--force-with-lease",
/// "dash s" → "-s". Short "-s" requires a prior token. "word slash x" → "word/x".
/// </summary>
public static partial class SpokenCode
{
    /// <summary>
    /// The lookahead replaces only the word "get", and only before a listed subcommand: "Get
    /// status" becomes "git status", while "get lost" is left alone.
    /// </summary>
    [GeneratedRegex(
        @"\bget\b(?=\s+(?:status|commit|push|pull|clone|add|log|diff|branch|checkout|merge|rebase|stash|fetch|remote|init|tag|reset|revert|show|blame)\b)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex GetAsGit();

    /// <summary>
    /// The captured group keeps the original casing ("Page.ts" becomes "Page.tsx"), and "page.tsx"
    /// is not matched because a word character follows "ts".
    /// </summary>
    [GeneratedRegex(@"\b(page)\.ts\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PageTsAsTsx();

    public static string Apply(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return text!;
        var g = GetAsGit().Replace(text!, "git");
        g = PageTsAsTsx().Replace(g, "$1.tsx");
        return SpokenFlags(g);
    }

    internal static string SpokenFlags(string text)
    {
        // Tokens are rejoined with single spaces only when something changed; otherwise the
        // original text is returned, spacing included.
        var toks = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (toks.Length < 2)
            return text;
        var outToks = new List<string>(toks.Length);
        var i = 0;
        var changed = false;
        while (i < toks.Length)
        {
            // A long flag needs "dash dash" followed by at least one word.
            if (Is(toks, i, "dash") && Is(toks, i + 1, "dash") && i + 2 < toks.Length)
            {
                var parts = new List<string> { toks[i + 2] };
                var j = i + 3;
                // Each further "dash word" pair adds a part: "dash dash no dash edit" gives parts
                // no and edit.
                while (Is(toks, j, "dash") && j + 1 < toks.Length)
                {
                    parts.Add(toks[j + 1]);
                    j += 2;
                }

                // When only one word followed, known multi-word flags spoken without inner dashes
                // are tried, so "dash dash dry run" becomes "--dry-run".
                if (parts.Count == 1)
                {
                    foreach (var phrase in MultiWordFlags)
                    {
                        // The bounds check makes sure the phrase's remaining words exist before
                        // they are read.
                        if (!Core(parts[0]).Equals(phrase[0], StringComparison.OrdinalIgnoreCase) ||
                            j + phrase.Length - 1 > toks.Length)
                            continue;
                        var ok = true;
                        for (var k = 1; k < phrase.Length && ok; k++)
                            ok = Core(toks[j + k - 1]).Equals(phrase[k], StringComparison.OrdinalIgnoreCase);
                        if (!ok)
                            continue;
                        for (var k = 1; k < phrase.Length; k++)
                            parts.Add(toks[j + k - 1]);
                        j += phrase.Length - 1;
                        break;
                    }
                }

                // Trailing punctuation is stripped from all parts except the last, so "dash dash
                // force with lease." becomes "--force-with-lease.".
                for (var k = 0; k < parts.Count - 1; k++)
                    parts[k] = Core(parts[k]);
                outToks.Add("--" + string.Join("-", parts).ToLowerInvariant());
                i = j;
                changed = true;
                continue;
            }

            // Needs a token before it, so "dash s" at the start stays as words; "commit dash m"
            // becomes "commit -m", and only one to three ASCII letters count as a short flag.
            if (i > 0 && Is(toks, i, "dash") && i + 1 < toks.Length && IsShortFlag(toks[i + 1]))
            {
                outToks.Add("-" + toks[i + 1].ToLowerInvariant());
                i += 2;
                changed = true;
                continue;
            }

            // Joins only when the previous output token has no trailing punctuation: "src slash
            // app" becomes "src/app", and the following token is appended as spoken.
            if (outToks.Count > 0 && Is(toks, i, "slash") && i + 1 < toks.Length &&
                Core(outToks[^1]).Length == outToks[^1].Length)
            {
                outToks[^1] = outToks[^1] + "/" + toks[i + 1];
                i += 2;
                changed = true;
                continue;
            }

            outToks.Add(toks[i]);
            i++;
        }

        return changed ? string.Join(" ", outToks) : text;
    }

    /// <summary>
    /// The token must be exactly the word with no trailing punctuation, so "dash," does not count.
    /// </summary>
    static bool Is(string[] tokens, int i, string word)
        => i < tokens.Length &&
           Core(tokens[i]).Equals(word, StringComparison.OrdinalIgnoreCase) &&
           tokens[i].Length == word.Length;

    static bool IsShortFlag(string token)
    {
        var core = Core(token);
        return core.Length is >= 1 and <= 3 && core.All(char.IsAsciiLetter);
    }

    /// <summary>
    /// Strips trailing punctuation only; leading characters are kept.
    /// </summary>
    static string Core(string token)
    {
        var end = token.Length;
        while (end > 0 && char.IsPunctuation(token[end - 1]))
            end--;
        return token[..end];
    }

    /// <summary>
    /// Phrases are tried in order and the first full match wins.
    /// </summary>
    static readonly string[][] MultiWordFlags =
    [
        ["force", "with", "lease"],
        ["dry", "run"],
        ["set", "upstream"],
        ["no", "verify"],
        ["no", "edit"],
        ["no", "ff"],
        ["ff", "only"]
    ];
}
