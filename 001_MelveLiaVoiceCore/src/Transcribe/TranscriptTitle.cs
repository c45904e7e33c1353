using System.Text;

using MelveLia.Voice.Core.Text;

namespace MelveLia.Voice.Core.Transcribe;

/// <summary>
/// Pure helpers for the transcript-note title: checking a title the AI suggested,
/// tidying a typed title, and the first-words fallback.
/// </summary>
public static class TranscriptTitle
{
    internal const int MaxChars = 80;
    internal const int FirstWordsCount = 8;
    private const int MaxAiWords = 12;

    /// <summary>Validates a candidate the AI returned; null means rejected (empty or too
    /// many words) so the caller falls back instead.</summary>
    public static string? FromAi(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        // Only the first non-blank line of the AI reply is kept, which drops any explanation
        // written after it.
        var line = raw.Trim().Split('\n')[0].Trim();
        // Each label spelling is tried in turn, so a doubled label like "Title: title: X" loses
        // both.
        foreach (var prefix in new[] { "Title:", "title:", "TITLE:" })
        {
            if (line.StartsWith(prefix, StringComparison.Ordinal))
            {
                line = line[prefix.Length..].Trim();
            }
        }
        // Quotes, emphasis marks and a trailing full stop are removed: "\"My Plan.\"" becomes "My
        // Plan".
        line = line.Trim('"', '\'', '“', '”', '‘', '’', '*', '#', ' ').TrimEnd('.', ' ');
        line = Plain(line); // a title never carries a # heading or [link] brackets in it
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Words are counted after Plain, so markdown symbols do not count. More than 12 words
        // rejects the whole title rather than cutting it down.
        return words.Length == 0 || words.Length > MaxAiWords ? null : Cap(string.Join(' ', words));
    }

    /// <summary>A title the user typed, whitespace collapsed and capped; blank =&gt; null.</summary>
    public static string? FromPerson(string? typed)
    {
        // A null separator splits on any whitespace, which turns tabs and newlines into single
        // spaces.
        var words = (typed ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return words.Length == 0 ? null : Cap(string.Join(' ', words));
    }

    /// <summary>Leading words of the transcript for a title: first 8 words, trimmed,
    /// capped (never left blank).</summary>
    public static string FirstWords(string? spoken)
    {
        var words = Plain(spoken ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            // This fixed title is used when the transcript has no usable words.
            return "Recording";
        }
        // With ten words, the first eight are joined, trailing punctuation is trimmed, and "…" is
        // added.
        var head = string.Join(' ', words.Take(FirstWordsCount).ToList()).TrimEnd('.', ',', ';', ':', '!', '?');
        return Cap(words.Length > FirstWordsCount ? head + "…" : head);
    }

    /// <summary>Turns control and whitespace characters into single spaces and drops the
    /// markdown tokens that would break a link label or a heading
    /// (# * &lt; &gt; [ ] _ ` |).</summary>
    private static string Plain(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            if (char.IsControl(c) || char.IsWhiteSpace(c))
            {
                sb.Append(' ');
            }
            else if (c is not ('#' or '*' or '<' or '>' or '[' or ']' or '_' or '`' or '|'))
            {
                sb.Append(c);
            }
        }
        return string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    private static string Cap(string title)
    {
        if (title.Length <= MaxChars)
        {
            return title;
        }
        // The text is cut to 79 characters so that the added "…" brings the total to exactly 80.
        var cut = title[..(MaxChars - 1)];
        var space = cut.LastIndexOf(' ');
        // The cut moves back to a word break only if that break falls after character 40.
        // Otherwise it cuts mid-word so the title is not left too short.
        return (space > 40 ? cut[..space] : cut).TrimEnd('.', ',', ';', ':') + "…";
    }
}
