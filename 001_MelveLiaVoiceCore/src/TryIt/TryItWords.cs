namespace MelveLia.Voice.Core.TryIt;

/// <summary>
/// Works a recording out against the sentence, for the reply line, the save,
/// and the picture of what was got wrong.
/// </summary>
public static class TryItWords
{
    /// <summary>
    /// Each word of <paramref name="text"/>, and whether it is missing from
    /// the run of words shared with <paramref name="reference"/>. <c>null</c>
    /// compares against nothing, so every word goes unmarked.
    /// </summary>
    public static IReadOnlyList<TryItWord> Marks(string text, string? reference)
    {
        var words = Split(text);
        if (reference is null) return words.Select(w => new TryItWord(w, false)).ToList();

        var a = words.Select(Key).ToArray();
        var b = Split(reference).Select(Key).ToArray();
        var kept = Common(a, b);
        return words.Select((w, i) => new TryItWord(w, !kept[i])).ToList();
    }

    /// <summary>How well the recording read the sentence back.</summary>
    public static TryItScore Score(string text, string sentence)
    {
        var a = Split(text).Select(Key).ToArray();
        var b = Split(sentence).Select(Key).ToArray();
        // Distance is taken from the sentence to the recording; capped at the sentence length so a
        // long ramble still scores 0 rather than below it, e.g. 12 against 5 words is 5 wrong.
        var wrong = Math.Min(Distance(b, a), b.Length);
        return new TryItScore(wrong, b.Length);
    }

    /// <summary>Words separated by whitespace, so punctuation stays joined on.</summary>
    public static IReadOnlyList<string> Split(string text)
    {
        // Trailing whitespace would otherwise end the loop on an empty word; each word keeps the
        // spaces after it, so joining the list gives back the trimmed text.
        var s = (text ?? "").Trim();
        var words = new List<string>();
        for (var i = 0; i < s.Length;)
        {
            var start = i;
            while (i < s.Length && !char.IsWhiteSpace(s[i])) i++;
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
            words.Add(s[start..i]);
        }
        return words;
    }

    /// <summary>The word without the punctuation and the capital.</summary>
    public static string Key(string word)
    {
        var s = (word ?? "").Trim();
        var start = 0;
        var end = s.Length;
        while (start < end && char.IsPunctuation(s[start])) start++;
        while (end > start && char.IsPunctuation(s[end - 1])) end--;
        // A word of nothing but punctuation keys to empty, and two such words count as the same.
        return s[start..end].ToLowerInvariant();
    }

    /// <summary>
    /// Which words of <paramref name="a"/> run, in order, the way words run
    /// across <paramref name="b"/>. A word counts once, so <c>like like</c>
    /// against <c>like</c> keeps one of them rather than both.
    /// </summary>
    private static bool[] Common(string[] a, string[] b)
    {
        // runs[i, j] is the longest shared run of a[i..] and b[j..]; the extra row and column stay
        // zero so the ends need no check.
        var runs = new int[a.Length + 1, b.Length + 1];
        for (var i = a.Length - 1; i >= 0; i--)
            for (var j = b.Length - 1; j >= 0; j--)
                runs[i, j] = a[i] == b[j]
                    ? runs[i + 1, j + 1] + 1
                    : Math.Max(runs[i + 1, j], runs[i, j + 1]);

        var kept = new bool[a.Length];
        int r = 0, t = 0;
        // Walking forward, it takes a match at once, otherwise steps past whichever word leaves
        // the longer run, which keeps each word of b used at most once.
        while (r < a.Length && t < b.Length)
        {
            if (a[r] == b[t])
            {
                kept[r] = true;
                r++;
                t++;
            }
            else if (runs[r + 1, t] >= runs[r, t + 1]) r++;
            else t++;
        }
        return kept;
    }

    /// <summary>Words changed, dropped or added getting from one to the other.</summary>
    private static int Distance(string[] a, string[] b)
    {
        var above = new int[b.Length + 1];
        var row = new int[b.Length + 1];
        // The first row is the cost of building b's first j words from nothing.
        for (var j = 0; j <= b.Length; j++) above[j] = j;

        for (var i = 1; i <= a.Length; i++)
        {
            row[0] = i;
            for (var j = 1; j <= b.Length; j++)
                row[j] = Math.Min(
                    above[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1),
                    Math.Min(above[j] + 1, row[j - 1] + 1));
            (above, row) = (row, above);
        }
        return above[b.Length];
    }
}
