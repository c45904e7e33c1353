/*
 * Keeps a persisted queue of candidate from→to corrections with hit counts, plus a list of
 * dismissed pairs that blocks them from being queued again. Enqueue trims both sides and rejects
 * blank, identical or already-in-dictionary pairs. Under Gate it then reads the file through
 * Store, bumps or inserts, caps and writes. Accept copies a pair into DictionaryStore as an alias
 * before dropping it from both lists, while Dismiss moves it into the dismissed list.
 * IngestHistory replays history entries through the text pipeline to produce new candidates. Pairs
 * match on From ignoring case and To exactly, and Changed fires only after Gate is released.
 */
using System.Text.Json;
using MelveLia.Voice.Core.Config;

namespace MelveLia.Voice.Core.Text;

/// <summary>
/// Candidate corrections that were observed repeatedly but are not yet trusted enough
/// to become automatic dictionary replacements.
/// </summary>
public static class DictionaryReviewStore
{
    /// <summary>
    /// New items go in at index 0, so the cap drops the oldest from the end; a 51st item triggers
    /// RemoveRange(50, 1).
    /// </summary>
    public const int MaxItems = 50;
    public const int MaxDismissed = 200;

    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null,
    };

    /// <summary>
    /// Each Read and Write resolves FilePath again, and Normalize runs on every file read back.
    /// </summary>
    private static readonly JsonStore<DictionaryReviewFile> Store = new(
        () => FilePath, JsonOptions, "review", Normalize);

    public static event EventHandler? Changed;

    public static string FilePath
    {
        get
        {
            VoicePaths.EnsureRoot();
            return Path.Combine(VoicePaths.Root, "review.json");
        }
    }

    public static IReadOnlyList<DictionaryReviewItem> List()
    {
        lock (Gate)
            return ReadLocked().Items.Select(Clone).ToArray();
    }

    public static bool Enqueue(string? from, string? to)
        => Enqueue(from, to, countRepeat: true);

    /// <summary>
    /// With countRepeat false, an already queued pair is left untouched and reported as false, so
    /// replaying the same history never inflates Hits.
    /// </summary>
    private static bool Enqueue(string? from, string? to, bool countRepeat)
    {
        from = (from ?? "").Trim();
        to = (to ?? "").Trim();
        if (from.Length == 0 || to.Length == 0 || from.Equals(to, StringComparison.Ordinal))
            return false;
        // The dictionary check runs before Gate is taken and compares To exactly, so a pair
        // differing only in To casing still gets queued.
        var existing = DictionaryStore.Load();
        if (existing.Any(e => e.From.Equals(from, StringComparison.OrdinalIgnoreCase)
            && e.To == to))
            return false;
        bool changed;
        lock (Gate)
        {
            var file = ReadLocked();
            // A dismissed pair stays blocked until Remove clears it from Dismissed, which Accept
            // does.
            if (file.Dismissed.Exists(e => Same(e, from, to)))
                return false;
            var item = file.Items.Find(e => Same(e, from, to));
            if (item is not null)
            {
                if (!countRepeat) return false;
                item.Hits++;
            }
            else
            {
                file.Items.Insert(0, new DictionaryReviewItem { From = from, To = to, Hits = 1 });
                if (file.Items.Count > MaxItems)
                    file.Items.RemoveRange(MaxItems, file.Items.Count - MaxItems);
            }
            WriteLocked(file);
            changed = true;
        }
        // Every path that reaches here has set changed to true, since each rejection returns
        // earlier.
        if (changed) RaiseChanged();
        return changed;
    }

    public static bool Enqueue(DictionarySuggestion suggestion) => Enqueue(suggestion.From, suggestion.To);

    public static int Accept(string? from, string? to)
    {
        // A null or blank side makes AddAliases skip it, and the returned count comes from
        // AddAliases alone, even when the pair was never queued.
        int added = DictionaryStore.AddAliases(to!, [from!]);
        // Passing dismissed: false also clears any dismissed record for the pair.
        Remove(from, to, dismissed: false);
        return added;
    }

    public static bool Dismiss(string? from, string? to) => Remove(from, to, dismissed: true);

    private static bool Remove(string? from, string? to, bool dismissed)
    {
        from = (from ?? "").Trim();
        to = (to ?? "").Trim();
        int removed = 0;
        lock (Gate)
        {
            var file = ReadLocked();
            // Only removals from Items count toward the result and the event, so dismissing an
            // unqueued pair writes the file but returns false and raises nothing.
            removed = file.Items.RemoveAll(e => Same(e, from, to));
            bool stateChanged = removed > 0;
            bool wasDismissed = file.Dismissed.RemoveAll(e => Same(e, from, to)) > 0;
            // Blank pairs are never recorded as dismissed; Dismissed is capped at 200, dropping
            // the oldest from its end.
            if (dismissed && from.Length > 0 && to.Length > 0)
            {
                file.Dismissed.Insert(0, new DictionaryReviewItem { From = from, To = to });
                if (file.Dismissed.Count > MaxDismissed)
                    file.Dismissed.RemoveRange(MaxDismissed, file.Dismissed.Count - MaxDismissed);
                stateChanged = true;
            }
            else if (wasDismissed)
            {
                stateChanged = true;
            }
            if (stateChanged) WriteLocked(file);
        }
        if (removed > 0) RaiseChanged();
        return removed > 0;
    }

    /// <summary>Replays un-enhanced history entries through the suggestion policy; returns how many were queued.</summary>
    public static int IngestHistory()
    {
        var dict = DictionaryStore.Load();
        int added = 0;
        var cfg = Config.VoiceConfig.Load();
        var snippets = SnippetStore.Load();
        foreach (var entry in History.HistoryStore.Load())
        {
            // Entries that were enhanced or carry any capture status are skipped.
            if (entry.EnhancedAt is not null || !string.IsNullOrEmpty(entry.CaptureStatus))
                continue;
            var suggestion = DictionarySuggest.FromHistory(
                entry.RawText, entry.Text, PipelineText(entry, cfg, dict, snippets), dict);
            if (suggestion is not null && Enqueue(suggestion.Value.From, suggestion.Value.To, countRepeat: false))
                added++;
        }
        return added;
    }

    private static DictionaryReviewFile ReadLocked()
        => Store.Read();

    private static bool WriteLocked(DictionaryReviewFile file)
        => Store.Write(file);

    private static void Normalize(DictionaryReviewFile file)
    {
        file.Items ??= [];
        file.Items.RemoveAll(e => e is null);
        foreach (var item in file.Items)
        {
            item.From ??= "";
            item.To ??= "";
        }
        file.Dismissed ??= [];
        // Blank items are kept as empty strings, but dismissed rows with a blank side are dropped.
        file.Dismissed.RemoveAll(e => e is null || string.IsNullOrWhiteSpace(e.From)
            || string.IsNullOrWhiteSpace(e.To));
    }

    private static bool Same(DictionaryReviewItem e, string from, string to)
        => e.From.Equals(from, StringComparison.OrdinalIgnoreCase) && e.To.Equals(to, StringComparison.Ordinal);

    private static string? PipelineText(History.HistoryEntry entry, Config.VoiceConfig cfg,
        IReadOnlyList<DictionaryEntry> dict, IReadOnlyList<SnippetEntry> snippets)
    {
        if (string.IsNullOrWhiteSpace(entry.RawText)) return null;
        try
        {
            var modeCfg = Insert.ContextMode.Resolve(entry.ApplicationId, cfg).Overlay(cfg);
            return TranscriptPost.Apply(entry.RawText, modeCfg, dict, snippets).Text;
        }
        catch (Exception ex)
        {
            // A pipeline failure is logged and treated as no pipeline text, so one bad entry does
            // not stop the ingest loop.
            VoiceLog.Write("review ingest pipeline", ex);
            return null;
        }
    }

    /// <summary>
    /// Copies let List callers hold items detached from the objects Store returned.
    /// </summary>
    private static DictionaryReviewItem Clone(DictionaryReviewItem e)
        => new() { From = e.From, To = e.To, Hits = e.Hits };

    private static void RaiseChanged()
    {
        // Handler exceptions are logged rather than thrown, so the mutating call that raised the
        // event still completes normally.
        try { Changed?.Invoke(null, EventArgs.Empty); } catch (Exception ex) { VoiceLog.Write("review changed", ex); }
    }
}
