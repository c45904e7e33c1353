namespace MelveLia.Voice.Core.Text;

public static class ShortcutText
{
    /// <summary>No-break space used in place of whitespace.</summary>
    public const char NoBreakSpace = '\u00A0';

    /// <summary>Word joiner — avoids a line break inside combos like Ctrl+Shift+R.</summary>
    public const char WordJoiner = '\u2060';

    /// <summary>
    /// NoBreak-safe string for shortcut display. Replaces whitespace with NBSP, pads "+" with word joiners.
    /// </summary>
    public static string NoBreak(string shortcut)
    {
        var sb = new System.Text.StringBuilder(shortcut.Length + 8);
        for (var i = 0; i < shortcut.Length; i++)
        {
            var c = shortcut[i];
            if (char.IsWhiteSpace(c))
            {
                sb.Append(NoBreakSpace);
                continue;
            }

            if (c != '+')
            {
                sb.Append(c);
                continue;
            }

            // Joiners go only next to visible characters; "Ctrl + R" keeps its spaces, which
            // become no-break spaces.
            if (i > 0 && Joinable(shortcut[i - 1]))
                sb.Append(WordJoiner);
            sb.Append('+');
            // The length check keeps a trailing "+" from reading past the end.
            if (i < shortcut.Length - 1 && Joinable(shortcut[i + 1]))
                sb.Append(WordJoiner);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Whitespace becomes NBSP anyway, and skipping existing joiners avoids doubling them when
    /// input is already processed.
    /// </summary>
    static bool Joinable(char c) => !char.IsWhiteSpace(c) && c != WordJoiner;
}
