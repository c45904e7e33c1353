namespace MelveLia.Voice.App;

/// <summary>
/// How a notice names the thing it speaks of: the thing's own words in quotes, cut to one short
/// line, so "“call mom about…” deleted" says which one went. Nameless things fall back to their
/// kind ("Transcript deleted").
/// </summary>
internal static class NoticeName
{
    /// <summary>Longest quoted name, in characters, before it is cut with an ellipsis.</summary>
    internal const int Longest = 40;

    public static string Quote(this string? text, string noun)
    {
        // Line breaks and runs of spaces would break the notice's one line.
        var name = string.Join(' ', (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (name.Length == 0) return noun;
        if (name.Length > Longest) name = name[..(Longest - 1)].TrimEnd() + "…";
        return "“" + name + "”";
    }
}
