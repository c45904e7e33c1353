using System.Text.Json;

namespace MelveLia.Voice.Core.Capture;

/// <summary>A MelveLia list as served by GET /api/lists.</summary>
public sealed record MelveLiaListRow(int Id, string Title, bool Archived);

/// <summary>A MelveLia tag as served by GET /api/tags.</summary>
public sealed record MelveLiaTagRow(int Id, string Name, string Scope, bool Archived);

/// <summary>
/// Parses GET /api/lists and GET /api/tags bodies and resolves spoken names to real rows.
/// Stateless and pure; MelveLiaTaskClient owns fetching and caching.
/// </summary>
public static class MelveLiaCatalog
{
    public static IReadOnlyList<MelveLiaListRow> ParseLists(string json)
    {
        // Rows without a usable id or a non-blank title are dropped silently, so a malformed entry
        // never yields an unresolvable row.
        var rows = new List<MelveLiaListRow>();
        foreach (var el in Enumerate(json, "lists"))
        {
            if (!TryInt(el, "id", out var id)) continue;
            // /api/lists names them `title`; some legacy rows carry `name` instead.
            var title = Str(el, "title") ?? Str(el, "name");
            if (string.IsNullOrWhiteSpace(title)) continue;
            // Titles are trimmed so matching in ResolveList is not defeated by stray whitespace.
            rows.Add(new MelveLiaListRow(id, title.Trim(), Bool(el, "archived")));
        }
        return rows;
    }

    public static IReadOnlyList<MelveLiaTagRow> ParseTags(string json)
    {
        var rows = new List<MelveLiaTagRow>();
        foreach (var el in Enumerate(json, "tags"))
        {
            if (!TryInt(el, "id", out var id)) continue;
            var name = Str(el, "name");
            if (string.IsNullOrWhiteSpace(name)) continue;
            // A tag with no scope counts as a task tag, so ResolveTags keeps it.
            var scope = Str(el, "scope") ?? "tasks";
            rows.Add(new MelveLiaTagRow(id, name.Trim(), scope, Bool(el, "archived")));
        }
        return rows;
    }

    /// <summary>
    /// Exact then prefix (case-insensitive) over non-archived lists; falls back to the
    /// caller's default by title.
    /// </summary>
    public static MelveLiaListRow? ResolveList(
        IEnumerable<MelveLiaListRow> lists, string? spoken, string? defaultTitle)
    {
        // Archived lists can never be matched, either by spoken name or as the default.
        var live = lists.Where(l => !l.Archived).ToList();
        if (!string.IsNullOrWhiteSpace(spoken))
        {
            var exact = live.FirstOrDefault(l => l.Title.Equals(spoken, StringComparison.OrdinalIgnoreCase));
            if (exact is not null) return exact;

            // Prefix only on a single unambiguous hit.
            var prefix = live.Where(l => l.Title.StartsWith(spoken, StringComparison.OrdinalIgnoreCase)).ToList();
            // Two or more prefix hits fall through to the default rather than picking one
            // arbitrarily.
            if (prefix.Count == 1) return prefix[0];
        }

        if (!string.IsNullOrWhiteSpace(defaultTitle))
        {
            // The default is matched exactly only; a missing or archived default yields null.
            return live.FirstOrDefault(l => l.Title.Equals(defaultTitle, StringComparison.OrdinalIgnoreCase));
        }
        return null;
    }

    /// <summary>Case-insensitive name match over a tag catalog, scope `tasks` only.</summary>
    public static IReadOnlyList<MelveLiaTagRow> ResolveTags(
        IEnumerable<MelveLiaTagRow> tags, IEnumerable<string> names)
    {
        var catalog = tags
            .Where(t => !t.Archived && t.Scope.Equals("tasks", StringComparison.OrdinalIgnoreCase))
            .ToList();
        var hits = new List<MelveLiaTagRow>();
        foreach (var name in names)
        {
            // The first catalog row with a matching name wins; unknown names are skipped, and a
            // name spoken twice adds the same tag twice.
            var hit = catalog.FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (hit is not null) hits.Add(hit);
        }
        return hits;
    }

    // ---- internals ----

    // Catalog responds either as `{"lists":[...]}` or as a bare array.
    private static IEnumerable<JsonElement> Enumerate(string json, string arrayName)
    {
        // Blank or unparsable JSON yields no rows instead of throwing, so a bad catalog body
        // becomes an empty catalog.
        if (string.IsNullOrWhiteSpace(json)) yield break;
        JsonDocument doc;
        try { doc = JsonDocument.Parse(json); }
        catch (JsonException) { yield break; }

        using (doc)
        {
            JsonElement array;
            if (doc.RootElement.ValueKind == JsonValueKind.Array) array = doc.RootElement;
            else if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty(arrayName, out var prop)
                && prop.ValueKind == JsonValueKind.Array) array = prop;
            else yield break;

            // Each element is cloned because the document is disposed when enumeration ends; only
            // object entries are yielded.
            foreach (var el in array.EnumerateArray())
                if (el.ValueKind == JsonValueKind.Object) yield return el.Clone();
        }
    }

    internal static bool TryInt(JsonElement el, string name, out int id)
    {
        id = 0;
        if (!el.TryGetProperty(name, out var p)) return false;
        // Ids may come as numbers or numeric strings; values outside Int32 range fail and the row
        // is skipped.
        if (p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out id)) return true;
        return p.ValueKind == JsonValueKind.String && int.TryParse(p.GetString(), out id);
    }

    private static string? Str(JsonElement el, string name) =>
        el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    /// <summary>
    /// Any non-boolean value, including a missing property, reads as false, so such rows count as
    /// live.
    /// </summary>
    private static bool Bool(JsonElement el, string name) =>
        el.TryGetProperty(name, out var p)
        && (p.ValueKind is JsonValueKind.True or JsonValueKind.False) && p.GetBoolean();
}
