namespace MelveLia.Voice.Core.Insert;

/// <summary>
/// The Modes page's two lists: the apps the user assigned a mode, and the built-in assignments
/// still in effect (one the user overrode is theirs now), each filtered by the page's search.
/// </summary>
public static class AppModeList
{
    public sealed record Entry(string Process, ContextMode Mode);

    public static IReadOnlyList<Entry> Yours(IDictionary<string, string>? appModes, string? query)
        => Filter((appModes ?? new Dictionary<string, string>()).Select(kv => new Entry(kv.Key, ContextMode.Named(kv.Value))), query);

    public static IReadOnlyList<Entry> Builtins(IDictionary<string, string>? appModes, string? query)
        => Filter(ContextMode.BuiltinApps
            .Where(kv => appModes is null || !appModes.Keys.Any(k => string.Equals(k, kv.Key, StringComparison.OrdinalIgnoreCase)))
            .Select(kv => new Entry(kv.Key, ContextMode.Named(kv.Value))), query);

    /// <summary>The built-in list's header, which also names the count for screen readers.</summary>
    public static string BuiltinHeader(int count, bool filtering)
        => filtering
            ? count == 1 ? "1 built-in app matches" : $"{count} built-in apps match"
            : $"Built-in apps ({count})";

    // A query matches the process name or the mode's label; sorted by process name.
    static IReadOnlyList<Entry> Filter(IEnumerable<Entry> entries, string? query)
    {
        var q = query?.Trim() ?? "";
        return entries
            .Where(e => q.Length == 0
                || e.Process.Contains(q, StringComparison.OrdinalIgnoreCase)
                || e.Mode.Label.Contains(q, StringComparison.OrdinalIgnoreCase))
            .OrderBy(e => e.Process, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
