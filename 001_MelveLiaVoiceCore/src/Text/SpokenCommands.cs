using System.Text.RegularExpressions;
using MelveLia.Voice.Core.Config;

namespace MelveLia.Voice.Core.Text;

/// <summary>
/// Spoken editing commands: "new line" and "new paragraph" become break markers, spoken
/// punctuation ("period", "comma", "question mark"...) becomes the mark, and a closing
/// "send it" / "press enter" asks for Enter after the insert.
/// </summary>
public static partial class SpokenCommands
{
    /// <summary>
    /// Private-use mark for a line break. A plain newline would be collapsed by the whitespace
    /// passes that follow; MaterializeBreaks turns the mark into "\n" last.
    /// </summary>
    internal const char BreakMark = '\uE000';

    public readonly record struct Result(string Text, int Hits, bool SendEnter);

    private static readonly Dictionary<string, string> Marks = new(StringComparer.OrdinalIgnoreCase)
    {
        ["new paragraph"] = "\uE000\uE000", ["new line"] = "\uE000", ["newline"] = "\uE000",
        ["period"] = ".", ["full stop"] = ".", ["comma"] = ",", ["question mark"] = "?",
        ["exclamation mark"] = "!", ["exclamation point"] = "!", ["colon"] = ":", ["semicolon"] = ";",
    };

    private static readonly string[] SendPhrases = ["send it", "press enter"];

    // Longest phrases first, so "new paragraph" is not read as a word and "new line" later.
    // "period" before a file extension is left for SpokenPath ("notes period md").
    [GeneratedRegex(@"[,.]?\s*\b(new paragraph|new line|newline|period(?!\s+(?:html?|json|cs|md|txt|ps1|exe|xml|ya?ml|png|jpe?g|js|tsx?|css|sln|csproj|py|rs|toml|log|pdf|wav|mp3)\b)|full stop|comma|question mark|exclamation (?:mark|point)|colon|semicolon)\b[,.]?",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Command();

    [GeneratedRegex(@"[,.]?\s*\b(?:send it|press enter)[.!]?\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex TrailingSend();

    [GeneratedRegex(@"([.?!]\s*)(\p{Ll})", RegexOptions.CultureInvariant)]
    private static partial Regex LowerAfterStop();

    [GeneratedRegex(@"[ \t]*\uE000[ \t]*", RegexOptions.CultureInvariant)]
    private static partial Regex BreakWithSpaces();

    [GeneratedRegex(@"(?<=^|\n)\p{Ll}", RegexOptions.CultureInvariant)]
    private static partial Regex LineStart();

    [GeneratedRegex(@"[\s\p{P}]+", RegexOptions.CultureInvariant)]
    private static partial Regex Separators();

    /// <summary>
    /// Commands run only when the config turns them on: <c>SpokenCommands</c> for breaks and
    /// punctuation, <c>SpokenSendIt</c> for the closing Enter.
    /// </summary>
    public static Result Apply(string text, VoiceConfig cfg)
    {
        if (string.IsNullOrWhiteSpace(text)) return new Result(text ?? "", 0, false);
        var hits = 0;
        var sendEnter = false;
        if (cfg.SpokenSendIt)
        {
            var m = TrailingSend().Match(text);
            // A take that is only "send it" still sends; its text becomes empty.
            if (m.Success)
            {
                text = text[..m.Index];
                sendEnter = true;
                hits++;
            }
        }

        if (cfg.SpokenCommands)
        {
            var n = 0;
            text = Command().Replace(text, m => { n++; return Marks[Separators().Replace(m.Groups[1].Value, " ")]; });
            if (n > 0)
            {
                // Punctuate skips text holding a break, so each line is stopped here, before the
                // snippets expand, as Punctuate would stop a single line.
                if (cfg.AutoPunctuate && text.IndexOf(BreakMark) >= 0)
                    text = string.Join(BreakMark, text.Split(BreakMark).Select(StopLine));
                // A word after a spoken stop starts a sentence.
                text = LowerAfterStop().Replace(text.Trim(), m => m.Groups[1].Value + char.ToUpperInvariant(m.Groups[2].Value[0]));
                hits += n;
            }
        }

        return new Result(text.Trim(), hits, sendEnter);
    }

    /// <summary>
    /// True when the phrase is a built-in command, compared without case, punctuation or extra
    /// spaces, so a user cue or dictionary word can never shadow one.
    /// </summary>
    public static bool IsReservedPhrase(string? phrase)
    {
        if (string.IsNullOrWhiteSpace(phrase)) return false;
        var key = Separators().Replace(phrase, " ").Trim();
        return Marks.ContainsKey(key) || SendPhrases.Contains(key, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Turns break marks into newlines, last, so no whitespace pass can collapse them. With
    /// <paramref name="autoPunctuate"/> each line starts with a capital.
    /// </summary>
    public static string MaterializeBreaks(string text, bool autoPunctuate)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf(BreakMark) < 0) return text;
        text = BreakWithSpaces().Replace(text, "\n");
        return autoPunctuate ? LineStart().Replace(text, m => m.Value.ToUpperInvariant()) : text;
    }

    private static string StopLine(string line)
    {
        var t = line.Trim();
        if (t.Length == 0) return t;
        if (char.IsLower(t[0])) t = char.ToUpperInvariant(t[0]) + t[1..];
        return char.IsLetterOrDigit(t[^1]) ? t + "." : t;
    }
}
