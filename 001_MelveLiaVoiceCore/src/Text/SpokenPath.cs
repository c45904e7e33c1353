using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MelveLia.Voice.Core.Text;

/// <summary>
/// Undoes the speech normalization that hurts code and file paths.
///
/// Spoken separators arrive as words ("notes dot md", "build dash tools").
/// This pass runs on the joined transcript, at delivery, and restores them:
///   - "dot"/"period" before a known extension -> '.' glued to the extension
///   - "dash"/"hyphen" -> '-' when a neighbouring token is path-shaped;
///                        otherwise left as spoken
///   - "underscore"    -> always '_'
///   - number words    -> digits next to path punctuation, and in code
///                        context also after path punctuation
///   - with glueDroppedDash: spaces around '-', '/', '_' are removed, a
///                        dropped dash between a word and a file name is
///                        restored, and known extensions are lower-cased
/// </summary>
public static partial class SpokenPath
{
    // Placeholder marks from the private use area, so protected punctuation
    // survives the later passes until it is materialized.
    private const char DashMark = '\uE001';
    private const char UnderscoreMark = '\uE002';
    private const char DotMark = '\uE003';

    // Spoken "dot" before a known extension, or "period" before a known
    // extension at the end of a clause: "open file dot html" -> file.html.
    [GeneratedRegex(@"\s*\b(?:dot\s+(?<ext>html?|json|cs|md|txt|ps1|exe|xml|ya?ml|png|jpe?g|js|tsx?|css|sln|csproj|py|go|rs|toml|log|pdf|wav|mp3)\b|period\s+(?<ext>html?|json|cs|md|txt|ps1|exe|xml|ya?ml|png|jpe?g|js|tsx?|css|sln|csproj|py|go|rs|toml|log|pdf|wav|mp3)\b(?=\s*(?:$|[^\s\p{L}\p{N}])))",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DotExtension();

    [GeneratedRegex(@"\s+(?:dash|hyphen)\s+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Dash();

    [GeneratedRegex(@"\s+underscore\s+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Underscore();

    [GeneratedRegex(@"\s*([_/-])\s*", RegexOptions.CultureInvariant)]
    private static partial Regex SpaceAroundPathPunct();

    // A stray space before a known extension dot: "notes .md" -> "notes.md",
    // unless more word characters or dots follow the extension.
    [GeneratedRegex(@"\s+(\.(?:html?|json|cs|md|txt|ps1|exe|xml|ya?ml|png|jpe?g|js|tsx?|css|sln|csproj|py|go|rs|toml|log|pdf|wav|mp3))\b(?![.\w])",
        RegexOptions.CultureInvariant)]
    private static partial Regex SpaceBeforeExtensionDot();

    // A space between a letter and a digit that starts a path piece:
    // "target 2.py" -> "target2.py". "item 1." keeps its space.
    [GeneratedRegex(@"(?<=\p{L})\s+(?=\d(?:[/_-]|[.][A-Za-z]))", RegexOptions.CultureInvariant)]
    private static partial Regex SpaceBeforeGluedDigit();

    // Same gap, but the digit is followed by a placeholder mark.
    [GeneratedRegex(@"(?<=\p{L})\s+(?=\d[\uE001\uE002\uE003])",
        RegexOptions.CultureInvariant)]
    private static partial Regex SpaceBeforeMarkedDigit();

    /// <summary>
    /// A word followed by a file name with a known extension, where the word
    /// is not an article, preposition or command verb: "daily log.md" is a
    /// candidate for "daily-log.md".
    /// </summary>
    [GeneratedRegex(@"\b(?!(?:the|a|an|this|that|my|our|your|to|on|in|of|for|and|or|at|from|with|into|please|read|open|edit|check|update|see|view|delete|remove|create|add|fix|run|show|look|move|rename|copy|save|load|use|write|change|commit|push|grep|cat|test|build|review|compare|attach|send|summarize|summarise|explain|refactor|revert|restore|diff|prepare|make|draft|generate|finish|format|print|append|clean|close|start|paste|upload|download|share|sign|ship|publish|merge|split|rewrite|tidy|trim|sort|fill|import|export|install|modify|replace|scan|skim|go|keep|leave|put|get|find|search|fetch|pull|stage|lint|debug|rerun|reread)\b)([A-Za-z][A-Za-z0-9]*)\s+([A-Za-z][A-Za-z0-9]*\.(?:html?|json|cs|md|txt|ps1|exe|xml|ya?ml|png|jpe?g|js|tsx?|css|sln|csproj|py|go|rs|toml|log|pdf|wav|mp3))\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DroppedDashBeforeFile();

    private static readonly Dictionary<string, string> Numbers = new(StringComparer.OrdinalIgnoreCase)
    {
        ["zero"] = "0", ["one"] = "1", ["two"] = "2", ["three"] = "3", ["four"] = "4",
        ["five"] = "5", ["six"] = "6", ["seven"] = "7", ["eight"] = "8", ["nine"] = "9",
    };

    [GeneratedRegex(@"(?:^|[.!?:;\n])\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex ClauseStartBefore();

    [GeneratedRegex(@"^,?\s+\p{L}", RegexOptions.CultureInvariant)]
    private static partial Regex ProseAfter();

    // Spelled-out digits; turned into digits only in path or code context.
    [GeneratedRegex(@"\b(zero|one|two|three|four|five|six|seven|eight|nine)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex NumberWord();

    [GeneratedRegex(@"\.(html?|json|cs|md|txt|ps1|exe|xml|ya?ml|png|jpe?g|js|tsx?|css|sln|csproj|py|go|rs|toml|log|pdf|wav|mp3)\b(?!\(|\.\w)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex KnownExtension();

    /// <summary>
    /// Restore the raw path / command text. Structural words become
    /// punctuation and number words next to path punctuation become digits.
    /// With glueDroppedDash the text is treated as code: number words after
    /// path punctuation become digits too, spaces around '-', '/', '_' are
    /// removed, a dropped dash before a file name is restored and known
    /// extensions are lower-cased.
    /// </summary>
    public static string Apply(string text, bool glueDroppedDash = false)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        var glue = glueDroppedDash;
        // Structural words become placeholder marks first, so the number pass
        // can see the path context.
        text = DotExtension().Replace(text, m => DotMark + m.Groups["ext"].Value.ToLowerInvariant());
        // A space left before a known extension dot is dropped.
        text = SpaceBeforeExtensionDot().Replace(text, "$1");
        // Each dash match decides separately whether to become a mark. It reads its neighbours
        // from the text before this pass, so an earlier dash that already became a mark does not
        // change the tokens seen here.
        text = Dash().Replace(text, m =>
        {
            // The token before the match ends where the match begins, because the match takes the
            // leading whitespace with it.
            var before = TokenAt(text, m.Index, true);
            var after = TokenAt(text, m.Index + m.Length, false);
            // A non-path dash keeps its whole match, spaces and all, so the word "dash" stays in
            // plain prose.
            return IsPathishToken(before) || IsPathishToken(after) ? DashMark.ToString() : m.Value;
        });
        // Underscore has no context check: a spoken "underscore" always becomes a mark.
        text = Underscore().Replace(text, UnderscoreMark.ToString());
        // This must run after the marks are placed, since a mark beside a number word is what lets
        // it turn into a digit.
        text = GlueNumberWords(text, glue);
        if (!glue)
        {
            // Without code context only a digit that directly precedes a mark is glued, for
            // example "target 2" followed by a dash mark. The marks then become real punctuation.
            return Materialize(SpaceBeforeMarkedDigit().Replace(text, ""));
        }
        // In code context the marks are materialized before the space removal, so the removal also
        // sees the '-' and '_' that were produced from speech.
        text = Materialize(text);
        // No spaces around path punctuation.
        text = SpaceAroundPathPunct().Replace(text, "$1");
        // This runs after the spaces around punctuation are removed, so a file name like "log.md"
        // is already one piece when it is matched.
        text = GlueDroppedDash(text);
        // A word glued to a following digit that starts a path piece.
        text = SpaceBeforeGluedDigit().Replace(text, "");
        // Lower-casing comes last, so extensions that were glued or restored along the way are
        // covered too.
        return KnownExtension().Replace(text, m => m.Value.ToLowerInvariant());
    }

    /// <summary>
    /// Restores the dash between a word and a following file name, except when
    /// the pair starts a clause and prose follows it.
    /// </summary>
    private static string GlueDroppedDash(string text) =>
        DroppedDashBeforeFile().Replace(text, m =>
        {
            // Only the text before and after the whole match is checked, never the pair itself.
            var before = text[..m.Index];
            var after = text[(m.Index + m.Length)..];
            var clauseStart = ClauseStartBefore().IsMatch(before);
            var prose = ProseAfter().IsMatch(after);
            // A pair that opens a clause and is followed by more words reads as prose, so it stays
            // as spoken. For example, ". Daily log.md, then" keeps its space.
            return clauseStart && prose ? m.Value : m.Groups[1].Value + "-" + m.Groups[2].Value;
        });

    /// <summary>
    /// After this call no placeholder mark is left in the text.
    /// </summary>
    private static string Materialize(string text) =>
        text.Replace(DashMark, '-').Replace(UnderscoreMark, '_').Replace(DotMark, '.');

    /// <summary>
    /// A token that is clearly a file/command path rather than spoken prose:
    /// no spaces, and a slash or backslash, or a dot followed later by a letter.
    /// </summary>
    public static bool LooksLikePath(string text)
    {
        if (string.IsNullOrEmpty(text) || text.Contains(' '))
        {
            return false;
        }
        if (text.Contains('/') || text.Contains('\\'))
        {
            return true;
        }
        var dot = text.IndexOf('.');
        // A dot in the last position, or no dot at all, cannot be followed by a letter.
        if (dot < 0 || dot >= text.Length - 1)
        {
            return false;
        }
        // Only the first dot is checked, but any letter after it counts, so "v1.2a" passes and
        // "1.2" does not.
        for (var i = dot + 1; i < text.Length; i++)
        {
            if (char.IsLetter(text[i]))
            {
                return true;
            }
        }
        return false;
    }

    // A number word becomes a digit when a placeholder mark touches it, or in
    // code context when path punctuation follows it or precedes it directly.
    private static string GlueNumberWords(string text, bool code) => NumberWord().Replace(text, m =>
    {
        var start = m.Index;
        var end = start + m.Length;
        // Treating the start and end of the text as a space means a word at the edge has no
        // punctuation next to it.
        var before = start > 0 ? text[start - 1] : ' ';
        var after = end < text.Length ? text[end] : ' ';
        // A letter or digit just before the word also triggers the change in code context, even
        // though the \b anchor in the regex excludes that case for word characters.
        if ((IsMark(before) || IsMark(after)
            || (code && (IsPathPunctAt(text, end) || before is '-' or '.' or '/' or '_' || char.IsLetterOrDigit(before))))
            && Numbers.TryGetValue(m.Value, out var digit))
        {
            return digit;
        }
        return m.Value;
    });

    private static bool IsMark(char c) => c is DashMark or UnderscoreMark or DotMark;

    private static bool IsPathishToken(string token)
    {
        if (string.IsNullOrEmpty(token))
        {
            return false;
        }
        // a number word counts as path context
        if (Numbers.ContainsKey(token))
        {
            return true;
        }
        // leading extension dot (whole ".js" or token starting ".ext")
        if ((token is ['.', ..] or [DotMark, ..]) && token.Length > 1 && char.IsLetter(token[1]))
        {
            return true;
        }
        // A token made only of digits counts as pathish. So does any token that contains a
        // separator or an internal extension dot.
        var allPath = true;
        var hasPath = false;
        for (var i = 0; i < token.Length; i++)
        {
            var ch = token[i];
            var sep = ch is '-' or '/' or '\\' or '_' || IsMark(ch);
            if (sep)
            {
                hasPath = true;
            }
            else if (ch == '.' && i + 1 < token.Length && char.IsLetter(token[i + 1]))
            {
                // Internal extension dot in a file name.
                hasPath = true;
            }
            else if (!char.IsDigit(ch))
            {
                allPath = false;
            }
        }
        return hasPath || allPath;
    }

    // Token on the given side (run of non-whitespace); path marks are not
    // whitespace so a whole dashed path reads as one token.
    private static string TokenAt(string text, int index, bool before)
    {
        // The search skips whitespace first and then takes the run of non-whitespace, so the
        // spaces around the dash match are stepped over.
        if (before)
        {
            var end = index;
            // If the index is 0 or only whitespace comes before it, the result is an empty string.
            while (end > 0 && char.IsWhiteSpace(text[end - 1]))
            {
                end--;
            }
            var start = end;
            while (start > 0 && !char.IsWhiteSpace(text[start - 1]))
            {
                start--;
            }
            return text.Substring(start, end - start);
        }
        var from = index;
        while (from < text.Length && char.IsWhiteSpace(text[from]))
        {
            from++;
        }
        var to = from;
        while (to < text.Length && !char.IsWhiteSpace(text[to]))
        {
            to++;
        }
        return text.Substring(from, to - from);
    }

    // Dash, slash and underscore, or a dot followed by a letter.
    private static bool IsPathPunctAt(string text, int i) => i < text.Length && text[i] switch
    {
        '-' or '/' or '_' => true,
        '.' => i + 1 < text.Length && char.IsLetter(text[i + 1]),
        _ => false,
    };
}
