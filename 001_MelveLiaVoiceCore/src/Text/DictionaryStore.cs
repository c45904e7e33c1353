using System.Text.Json;
using System.Text.Json.Serialization;
using MelveLia.Voice.Core.Config;

namespace MelveLia.Voice.Core.Text;

/// <summary>One replacement: a misheard <see cref="From"/> and the <see cref="To"/> it should become.</summary>
public sealed class DictionaryEntry
{
    [JsonPropertyName("from")]
    public string From { get; set; } = "";

    [JsonPropertyName("to")]
    public string To { get; set; } = "";

    [JsonPropertyName("category")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Category { get; set; }
}

/// <summary>The on-disk dictionary (<c>dictionary.json</c>). The array is the canonical store.</summary>
public sealed class DictionaryFile
{
    [JsonPropertyName("replacements")]
    public List<DictionaryEntry> Replacements { get; set; } = [];

    /// <summary>
    /// Which <see cref="DictionaryStore.CurrentSeedGeneration"/> the seed has been applied through.
    /// Seed rows are merged in only for files below the generation that introduced them.
    /// Existing rows are never overwritten.
    /// </summary>
    [JsonPropertyName("seed_generation")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int SeedGeneration { get; set; }
}

/// <summary>
/// The compound-word dictionary — the replacement table the deterministic
/// <see cref="TranscriptPost.Apply"/> stage uses to put known names back together after ASR
/// splits them ("day key" → "MelveLia").
/// </summary>
public static class DictionaryStore
{
    /// <summary>
    /// Raising this number is what makes ApplySeedGeneration merge newly introduced rows into
    /// existing files.
    /// </summary>
    public const int CurrentSeedGeneration = 3;

    /// <summary>
    /// Duplicate From values are allowed here; ApplySeedGeneration checks the file before adding,
    /// so only one lands.
    /// </summary>
    public static readonly DictionaryEntry[] Seed =
    [
        new DictionaryEntry { From = "melvelia", To = "MelveLia" },
        new DictionaryEntry { From = "day key", To = "MelveLia" },
        new DictionaryEntry { From = "date keep", To = "MelveLia" },
        new DictionaryEntry { From = "datekeep", To = "MelveLia" },
        new DictionaryEntry { From = "daykey", To = "MelveLia" },
        new DictionaryEntry { From = "melvelia", To = "MelveLia" },
        new DictionaryEntry { From = "melvelia voice", To = "MelveLia Voice" },
    ];

    /// <summary>Generation at which each seed row was INTRODUCED — rows are only
    /// added in users whose seed_generation is below that. Absent = generation 0.</summary>
    private static readonly Dictionary<string, int> SeedInjectedAt = new(
        StringComparer.OrdinalIgnoreCase)
    {
        ["melvelia"] = 3,
        ["melvelia voice"] = 3,
    };

    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null,
    };

    private static readonly JsonStore<DictionaryFile> Store = new(
        () => VoicePaths.DictionaryFile, JsonOptions, "dictionary", Normalize);

    /// <summary>Raised after the dictionary changes.</summary>
    public static event EventHandler? Changed;

    /// <summary>Entries from disk, longest spoken form first; a missing, corrupt or unreadable file yields the seed.</summary>
    public static IReadOnlyList<DictionaryEntry> Load()
    {
        lock (Gate)
            return SortedForApply(ReadLocked().Replacements);
    }

    /// <summary>
    /// Everything for the dictionary page: word (<c>to</c>) mode — every spoken spelling
    /// (<c>from</c>) grouped behind it — alphabetical by correct spelling, then by spoken.
    /// Order is display-only; apply order stays longest-first (<see cref="Load"/>).
    /// </summary>
    public static IReadOnlyList<DictionaryEntry> List()
    {
        lock (Gate)
            return ReadLocked().Replacements
                .Where(Valid)
                .Select(Clone)
                .OrderBy(e => e.To, StringComparer.OrdinalIgnoreCase)
                .ThenBy(e => e.From, StringComparer.OrdinalIgnoreCase)
                .ToArray();
    }

    /// <summary>
    /// Adds each observed recognizer spelling as an alias for a term.
    /// Rows already present under another term are taken OVER, already-correct
    /// pairs are a no-op. Returns the number added or changed.
    /// A category tag upgrades EVERY alias already under that term;
    /// untagged writes keep the term's existing category.
    /// </summary>
    public static int AddAliases(string to, IEnumerable<string> froms, string? category = null)
    {
        // A null to is treated as blank and returns 0, but a null froms throws.
        ArgumentNullException.ThrowIfNull(froms);
        to = (to ?? "").Trim();
        if (to.Length == 0) return 0;
        string? wanted = NormalizeCategory(category);
        int added = 0;
        bool categoryChanged = false;
        lock (Gate)
        {
            var file = ReadLocked();
            // The category the group will carry after this write: the explicit tag,
            // else the first one its sibling rows already have.
            string? effective = wanted
                ?? file.Replacements.Where(e => e.To.Equals(to, StringComparison.OrdinalIgnoreCase))
                    .Select(e => NormalizeCategory(e.Category))
                    .FirstOrDefault(c => c is not null);
            foreach (var raw in froms)
            {
                string from = (raw ?? "").Trim();
                if (from.Length == 0 || from.Equals(to, StringComparison.Ordinal)) continue;
                // A spoken form maps to one term only; the first case-insensitive match is
                // re-pointed rather than duplicated.
                var hit = file.Replacements.Find(e =>
                    e.From.Equals(from, StringComparison.OrdinalIgnoreCase));
                if (hit is not null)
                {
                    // Take over: the existing row is re-pointed at this term.
                    if (hit.To != to || hit.From != from || hit.Category != effective)
                    { hit.From = from; hit.To = to; hit.Category = effective; added++; }
                }
                else
                {
                    file.Replacements.Add(new DictionaryEntry { From = from, To = to, Category = effective });
                    added++;
                }
            }
            // Upgrade pass: tag EVERY existing alias of the term — including ones
            // whose spoken form was not part of this write — so the cluster is one category.
            if (wanted is not null)
                foreach (var e in file.Replacements.Where(e =>
                    e.To.Equals(to, StringComparison.OrdinalIgnoreCase)))
                    if (e.Category != wanted)
                    { e.Category = wanted; categoryChanged = true; }
            if (added > 0 || categoryChanged) WriteLocked(file);
        }
        if (added > 0 || categoryChanged) RaiseChanged();
        // Category-only upgrades are written and raised but not counted in the return value.
        return added;
    }

    /// <summary>
    /// Re-spells one alias row (matched by its current From, case-insensitively)
    /// in place, keeping its correct spelling and category. A new From that
    /// already exists in another row is taken over — that row is removed —
    /// and a new From that equals the row's own correct spelling is refused.
    /// Returns success.
    /// </summary>
    public static bool RenameFrom(string oldFrom, string newFrom)
    {
        oldFrom = (oldFrom ?? "").Trim();
        newFrom = (newFrom ?? "").Trim();
        if (oldFrom.Length == 0 || newFrom.Length == 0) return false;
        if (oldFrom.Equals(newFrom, StringComparison.Ordinal)) return false;
        bool changed = false;
        lock (Gate)
        {
            var file = ReadLocked();
            var row = file.Replacements.Find(e =>
                e.From.Equals(oldFrom, StringComparison.OrdinalIgnoreCase));
            if (row is null) return false;
            // Ordinal compare, so a rename to a different casing of the correct spelling is still
            // allowed.
            if (newFrom.Equals(row.To, StringComparison.Ordinal)) return false;
            var hit = file.Replacements.Find(e =>
                e.From.Equals(newFrom, StringComparison.OrdinalIgnoreCase) && e != row);
            if (hit is not null)
            {
                // The colliding row is deleted so the spoken form stays unique across rows.
                file.Replacements.Remove(hit);
            }
            row.From = newFrom;
            WriteLocked(file);
            changed = true;
        }
        if (changed) RaiseChanged();
        return changed;
    }

    /// <summary>
    /// Removes the row(s) matching the given spoken form (<c>from</c> key),
    /// case-insensitively. Returns true when something was removed.
    /// </summary>
    public static bool RemoveFrom(string from)
    {
        from = (from ?? "").Trim();
        if (from.Length == 0) return false;

        int removed;
        lock (Gate)
        {
            var file = ReadLocked();
            // Removes all case-insensitive duplicates, not just the first.
            removed = file.Replacements.RemoveAll(e =>
                e.From.Equals(from, StringComparison.OrdinalIgnoreCase));
            if (removed > 0) WriteLocked(file);
        }

        if (removed > 0) RaiseChanged();
        return removed > 0;
    }

    /// <summary>
    /// Removes EVERY spelling of one correct word (every row whose <c>to</c> matches).
    /// </summary>
    public static int RemoveTo(string to)
    {
        to = (to ?? "").Trim();
        if (to.Length == 0) return 0;

        int removed;
        lock (Gate)
        {
            var file = ReadLocked();
            removed = file.Replacements.RemoveAll(e =>
                e.To.Equals(to, StringComparison.OrdinalIgnoreCase));
            if (removed > 0) WriteLocked(file);
        }

        if (removed > 0) RaiseChanged();
        return removed;
    }

    public static void WriteDefault()
    {
        lock (Gate)
            WriteDefaultLocked();
    }

    private static DictionaryFile ReadLocked()
    {
        var file = Store.Read();
        // Missing and corrupt files are replaced on disk by the seed; an unreadable file is left
        // untouched so nothing is overwritten.
        switch (Store.LastState)
        {
            case JsonReadState.Missing:
            case JsonReadState.Corrupt:
                WriteDefaultLocked();
                return SeededFile();
            case JsonReadState.Unreadable:
                // Serve defaults WITHOUT the merging write.
                return SeededFile();
        }

        // Runs on every read, but only writes once per file, since it sets SeedGeneration to
        // current.
        if (ApplySeedGeneration(file))
            WriteLocked(file);
        return file;
    }

    private static DictionaryFile SeededFile() => new()
    {
        SeedGeneration = CurrentSeedGeneration,
        Replacements = Seed.Select(Clone).ToList(),
    };

    private static void Normalize(DictionaryFile file)
    {
        file.Replacements ??= [];
        file.Replacements.RemoveAll(e => e is null);
        foreach (var e in file.Replacements)
        {
            e.From ??= "";
            e.To ??= "";
        }
    }

    private static void WriteDefaultLocked() => WriteLocked(SeededFile());

    /// <summary>
    /// Brings an existing user dictionary up to <see cref="CurrentSeedGeneration"/>,
    /// adding ONLY seed rows introduced after the generation they last saw. A
    /// missing seed_generation means 0 (pre-generation files on disk), so
    /// pre-existing users get the newer rows once. Existing rows with the same
    /// From are never modified or "unremoved" — deleting a seeded entry keeps
    /// it deleted. Returns true when the file was changed.
    /// </summary>
    private static bool ApplySeedGeneration(DictionaryFile file)
    {
        // Files already at or beyond the current generation are never touched, including ones from
        // a newer build.
        if (file.SeedGeneration >= CurrentSeedGeneration) return false;
        foreach (var seed in Seed)
        {
            // Rows absent from SeedInjectedAt count as generation 0 and are never merged into
            // existing files; e.g. a file at 2 gains "melvelia" and "melvelia voice" only.
            if (SeedInjectedAt.TryGetValue(seed.From, out int gen)
                && file.SeedGeneration < gen
                && !file.Replacements.Any(e =>
                    e.From.Equals(seed.From, StringComparison.OrdinalIgnoreCase)))
                file.Replacements.Add(Clone(seed));
        }
        // Set even when nothing was added, so a row deleted later is not re-added on the next
        // read.
        file.SeedGeneration = CurrentSeedGeneration;
        return true;
    }

    /// <summary>
    /// Longest "from" first, so a longer phrase is replaced before any of its words and the result
    /// can't be double-rewritten by a shorter overlap (e.g. "day key" before a "day" rule).
    /// </summary>
    private static IReadOnlyList<DictionaryEntry> SortedForApply(IEnumerable<DictionaryEntry> entries)
        => entries
            .Where(Valid)
            .Select(Clone)
            .OrderByDescending(e => e.From.Length)
            .ToArray();

    /// <summary>
    /// A blank From would match everywhere, so such rows are hidden from both apply and display.
    /// </summary>
    private static bool Valid(DictionaryEntry e) =>
        !string.IsNullOrWhiteSpace(e.From) && e.To is not null;

    /// <summary>Trimmed tag, or null for blank/absent (untagged).</summary>
    private static string? NormalizeCategory(string? category)
    {
        string c = (category ?? "").Trim();
        return c.Length == 0 ? null : c;
    }

    private static DictionaryEntry Clone(DictionaryEntry e) => new()
    {
        From = e.From.Trim(),
        To = e.To,
        // A blank category becomes untagged.
        Category = NormalizeCategory(e.Category),
    };

    private static bool WriteLocked(DictionaryFile file) => Store.Write(file);

    private static void RaiseChanged()
    {
        try { Changed?.Invoke(null, EventArgs.Empty); } catch (Exception ex) { VoiceLog.Write("dictionary changed", ex); }
    }
}
