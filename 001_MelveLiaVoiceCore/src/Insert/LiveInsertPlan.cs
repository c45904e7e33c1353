namespace MelveLia.Voice.Core.Insert;

/// <summary>Preview→final replacement after click-to-move-cursor (end-sync).</summary>
public readonly record struct LiveInsertPlan(int Backspaces, string Suffix)
{
    public bool IsNoop => Backspaces == 0 && Suffix.Length == 0;

    /// <summary>
    /// Backspaces = unwanted tail after LCP; Suffix = want[LCP..] (no spliced copy of committed text).
    /// </summary>
    public static LiveInsertPlan From(string typed, string want)
    {
        typed ??= "";
        want ??= "";
        var i = 0;
        var maxLcp = Math.Min(typed.Length, want.Length);
        // A first character differing only in case is treated as matching, so a capitalised final
        // does not force retyping the whole preview. Example: typed "hello wo", want "Hello world"
        // gives i=8, 0 backspaces, suffix "rld".
        if (maxLcp > 0
            && typed[0] != want[0]
            && char.ToLowerInvariant(typed[0]) == char.ToLowerInvariant(want[0]))
            i = 1;
        while (i < maxLcp && typed[i] == want[i])
            i++;

        // Everything typed past the common prefix is erased; zero when typed is a prefix of want.
        var backspaces = typed.Length - i;
        var suffix = want[i..];
        return new LiveInsertPlan(backspaces, suffix);
    }

    /// <summary>Whole-word block of the partial up to and including its last space; not covered by LCP.</summary>
    public static string CommittedPrefix(string partial)
    {
        if (string.IsNullOrEmpty(partial))
            return "";
        var last = partial.LastIndexOf(' ');
        // Example: "the quick bro" yields "the quick "; a partial with no space yields "".
        return last >= 0 ? partial[..(last + 1)] : "";
    }
}
