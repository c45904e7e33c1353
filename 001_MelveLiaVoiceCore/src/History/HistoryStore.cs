using System.Text.Json;
using System.Text.Json.Serialization;
using MelveLia.Voice.Core.Asr;
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.Insert;
using MelveLia.Voice.Core.Text;

namespace MelveLia.Voice.Core.History;

/// <summary>
/// Where History and Home get their take list: one file, one path, one cache.
/// </summary>
public static class HistoryStore
{
    /// <summary>
    /// Every read, write and cache swap happens under this one lock; events are raised only after
    /// it is released.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNamingPolicy = null };

    /// <summary>
    /// The path is looked up on every read and write, not once, so a change of the history file
    /// location is picked up by the next call.
    /// </summary>
    private static readonly JsonStore<HistoryFile> Store = new(
        () => VoicePaths.HistoryFile, JsonOptions, "history", Normalize, false);

    private sealed class HistoryFile
    {
        [JsonPropertyName("entries")]
        public List<HistoryEntry> Entries { get; set; } = new();
    }

    // The copy all readers share, guarded by Gate. Every reader hands out clones, never
    // this list itself. The stamp is the file the list was read from; a write puts the
    // list it wrote in place, so the next read never parses it back.
    private static HistoryFile? _cache;
    private static string _cachePath = "";
    /// <summary>
    /// A missing file stamps as (0, -1) and a failed look-up as (-1, -1), so neither can equal the
    /// stamp of a real file.
    /// </summary>
    private static (long Ticks, long Length) _cacheStamp;
    /// <summary>
    /// Counts parses from disk, so a test can check that a write followed by a read does not parse
    /// again.
    /// </summary>
    private static int _diskReads;
    // The latest take that was not stored because history is off, and the file it belongs to.
    private static HistoryEntry? _unsaved;
    /// <summary>
    /// The path is kept with the take so that a take held back for one history file is never shown
    /// once the path points at another.
    /// </summary>
    private static string? _unsavedPath;
    internal static int DiskReads => Volatile.Read(ref _diskReads);

    internal static void ResetCache()
    {
        // Clearing the unsaved take along with the cache leaves the next read starting only from
        // what is on disk.
        lock (Gate) { _cache = null; _unsaved = null; }
    }

    /// <summary>
    /// Raised after every change to the take list: an append, a prune, an edit, a
    /// remove. Raised outside the lock, so a handler may call back into the store.
    /// </summary>
    public static event EventHandler? Changed;

    /// <summary>
    /// Records a finished take, then applies the retention policy so an over-limit take
    /// is never written at all. Returns false when the policy says not to keep this
    /// take (history off) or the write fails, so the caller can still reflect that in its own state.
    /// <paramref name="force"/> stores the take even when history is off, as does a take
    /// with <see cref="HistoryEntry.InsertStatus"/> set, which would otherwise vanish with no trace.
    /// </summary>
    public static bool Append(HistoryEntry entry, bool force = false)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // The policy is read before taking the lock, so loading the config never runs while other
        // callers wait on Gate.
        var (enabled, days) = ReadPolicy();
        // A take with an insert status is kept even with history off, because that status may be
        // the only record that the take failed or was not typed.
        bool keep = force || enabled || !string.IsNullOrEmpty(entry.InsertStatus);
        int pruned = 0;
        lock (Gate)
        {
            var file = ReadLocked();
            HistoryEntry? stored = null;
            if (keep)
            {
                stored = Clone(entry);
                // Index 0 keeps the list newest first, which Latest and Recent depend on.
                file.Entries.Insert(0, stored);
                _unsaved = null;
            }
            else
            {
                _unsaved = Clone(entry);
                _unsavedPath = VoicePaths.HistoryFile;
            }
            // The new take is passed in as the one row to spare, so a take whose timestamp is
            // already outside the window is still stored. With history off nothing is spared, but
            // old rows are still dropped.
            pruned = PruneEntries(file.Entries, days, DateTimeOffset.UtcNow, stored);
            // With history off, the file is written only when pruning removed something; otherwise
            // the disk is left alone.
            if (keep || pruned > 0)
            {
                if (!WriteLocked(file))
                {
                    // On a failed write no event is raised and the caller sees false, even though
                    // the list in memory already holds the take.
                    return false;
                }
            }
        }
        if (!keep)
        {
            VoiceLog.Write("history off, take not stored");
        }
        if (keep || pruned > 0)
        {
            RaiseChanged();
        }
        if (pruned > 0)
        {
            VoiceLog.Write($"history pruned rows={pruned} days={days}");
        }
        // With history off this returns false even when pruning succeeded, because the take itself
        // was not kept.
        return keep;
    }

    /// <summary>Drops entries outside the retention window.</summary>
    public static int Prune(DateTimeOffset? now = null)
    {
        var (_, days) = ReadPolicy();
        // Zero or fewer days means keep forever, so the file is not even read.
        if (days <= 0)
        {
            return 0;
        }
        int pruned;
        lock (Gate)
        {
            var file = ReadLocked();
            pruned = PruneEntries(file.Entries, days, now ?? DateTimeOffset.UtcNow, keep: null);
            if (pruned == 0 || !WriteLocked(file))
            {
                return 0;
            }
        }
        RaiseChanged();
        VoiceLog.Write($"history pruned rows={pruned} days={days}");
        return pruned;
    }

    public static HistoryEntry? Latest() => LatestWhere(scan: 1, _ => true);

    // Looks at the newest takes only, plus the take not stored while history was off.
    private static HistoryEntry? LatestWhere(int scan, Func<HistoryEntry, bool> match)
    {
        lock (Gate)
        {
            // Only the first scan rows are searched, so a matching row further down is never found
            // here.
            var fileHit = ReadLocked().Entries.Take(scan).FirstOrDefault(match);
            var unsaved = _unsavedPath == VoicePaths.HistoryFile ? _unsaved : null;
            if (unsaved is not null && match(unsaved)
                && (fileHit is null || unsaved.Timestamp >= fileHit.Timestamp))
            {
                return Clone(unsaved);
            }
            return fileHit is null ? null : Clone(fileHit);
        }
    }

    private static int PruneEntries(List<HistoryEntry> entries, int days, DateTimeOffset now, HistoryEntry? keep)
    {
        if (days <= 0 || entries.Count == 0) { return 0; }
        var cutoff = now - TimeSpan.FromDays(days);
        // A row with a default timestamp is never pruned, since its age cannot be known. Example:
        // with days 30 and now at 1 March, every row before 30 January goes.
        return entries.RemoveAll(e => !ReferenceEquals(e, keep) && e.Timestamp != default && e.Timestamp < cutoff);
    }

    private static (bool Enabled, int RetentionDays) ReadPolicy()
    {
        try
        {
            var cfg = VoiceConfig.Load();
            return (cfg.HistoryEnabled, cfg.EffectiveHistoryRetentionDays);
        }
        catch (Exception ex)
        {
            VoiceLog.Write("history policy", ex);
            // If the config cannot be read, history counts as on with no retention, so takes are
            // stored and nothing is deleted.
            return (true, 0);
        }
    }

    /// <summary>The whole list, newest first, no cap. Detached copy, so callers may mutate.</summary>
    public static IReadOnlyList<HistoryEntry> Load()
    {
        lock (Gate)
        {
            return ReadLocked().Entries.Select(Clone).ToArray();
        }
    }

    /// <summary>
    /// The newest <paramref name="count"/> takes, still detached copies but without
    /// copying the rest of the list.
    /// </summary>
    public static IReadOnlyList<HistoryEntry> Recent(int count)
    {
        if (count <= 0)
        {
            return Array.Empty<HistoryEntry>();
        }
        lock (Gate)
        {
            // Take runs before Select, so only the newest count rows are cloned.
            return ReadLocked().Entries.Take(count).Select(Clone).ToArray();
        }
    }

    public static IReadOnlyList<HistoryEntry> Search(string? query)
    {
        lock (Gate)
        {
            // The search runs over clones, so AppLabel and the caller never touch the shared
            // cached rows.
            var copy = ReadLocked().Entries.Select(Clone).ToArray();
            if (string.IsNullOrWhiteSpace(query))
            {
                return copy;
            }
            var q = query.Trim();
            return copy.Where(e =>
                (e.Text?.Contains(q, StringComparison.CurrentCultureIgnoreCase) ?? false)
                || (e.RawText?.Contains(q, StringComparison.CurrentCultureIgnoreCase) ?? false)
                || (e.ApplicationId?.Contains(q, StringComparison.CurrentCultureIgnoreCase) ?? false)
                || (AppLabel(e)?.Contains(q, StringComparison.CurrentCultureIgnoreCase) ?? false))
                .ToArray();
        }
    }

    /// <summary>Text to show and copy: the raw text of a captured take not yet enhanced, else Text.</summary>
    public static string DisplayText(HistoryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // RawText is shown only when it has visible characters; an empty or whitespace raw text
        // falls back to Text.
        return !string.IsNullOrEmpty(entry.CaptureStatus) && entry.EnhancedAt is null
            && !string.IsNullOrWhiteSpace(entry.RawText)
            ? entry.RawText!
            : entry.Text ?? "";
    }

    /// <summary>Short label for history and the home last-take card.</summary>
    public static string InsertLabel(HistoryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (string.Equals(entry.InsertStatus, "transcription_failed", StringComparison.OrdinalIgnoreCase))
        {
            return "Transcription failed";
        }
        if (string.Equals(entry.InsertStatus, "not_inserted", StringComparison.OrdinalIgnoreCase))
        {
            return string.IsNullOrEmpty(entry.InsertReason) ? "Not typed" : "Not typed · " + entry.InsertReason;
        }
        return "";
    }

    /// <summary>Latest take that actually has words (home card).</summary>
    public static HistoryEntry? LatestWithText(int scan = 10) =>
        scan > 0 ? LatestWhere(scan, e => !string.IsNullOrEmpty(e.Text)) : null;

    /// <summary>Removes rows that match by timestamp and text.</summary>
    public static bool Remove(DateTimeOffset timestamp, string text)
    {
        int removed;
        lock (Gate)
        {
            var file = ReadLocked();
            // Every row that matches is removed, not just the first, so a duplicate row with the
            // same timestamp and text goes too.
            removed = file.Entries.RemoveAll(e => SameRow(e, timestamp, text));
            if (removed > 0)
            {
                // A failed write is ignored here: the event still fires and true is returned, but
                // the cache has already been dropped, so the next read reloads from disk.
                WriteLocked(file);
            }
        }
        if (removed > 0)
        {
            RaiseChanged();
        }
        return removed > 0;
    }

    /// <summary>Finds one row the way <see cref="Update"/> and <see cref="Remove"/> match it.</summary>
    public static HistoryEntry? Find(DateTimeOffset timestamp, string text)
    {
        lock (Gate)
        {
            var hit = ReadLocked().Entries.FirstOrDefault(e => SameRow(e, timestamp, text));
            return hit is null ? null : Clone(hit);
        }
    }

    /// <summary>Puts a removed row back in its place, newest first.</summary>
    public static void Restore(HistoryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        lock (Gate)
        {
            var file = ReadLocked();
            // Inserts before the first strictly older row, so a restored row goes after any rows
            // with the same timestamp; if none is older it goes at the end.
            var at = file.Entries.FindIndex(e => e.Timestamp < entry.Timestamp);
            file.Entries.Insert(at < 0 ? file.Entries.Count : at, Clone(entry));
            if (!WriteLocked(file))
            {
                return;
            }
        }
        RaiseChanged();
    }

    /// <summary>
    /// Updates the row that matches both timestamp and current text (persistent edits).
    /// <paramref name="markEnhanced"/> stamps the row as enhanced by <paramref name="enhanceEngine"/>.
    /// </summary>
    public static bool Update(DateTimeOffset timestamp, string text, string newText, bool markEnhanced = false, string? enhanceEngine = null)
    {
        ArgumentNullException.ThrowIfNull(newText);
        // An empty or blank edit is refused, so an edit can never clear a take's text.
        if (string.IsNullOrWhiteSpace(newText))
        {
            return false;
        }
        bool changed = false;
        lock (Gate)
        {
            var file = ReadLocked();
            var entry = file.Entries.FirstOrDefault(e => SameRow(e, timestamp, text));
            if (entry is null)
            {
                return false;
            }
            // On a captured take not yet enhanced the text shown is the raw text, so
            // an edit of that text rewrites RawText.
            if (!markEnhanced && !string.IsNullOrEmpty(entry.CaptureStatus)
                && entry.EnhancedAt is null
                && !string.IsNullOrWhiteSpace(entry.RawText)
                && (entry.RawText ?? "") == (text ?? ""))
            {
                if (entry.RawText == newText)
                {
                    // An edit that matches the raw text as it stands counts as done, so nothing is
                    // written and no event is raised.
                    return true;
                }
                entry.RawText = newText;
                entry.WordCount = CountWords(newText);
                if (!WriteLocked(file))
                {
                    return false;
                }
                changed = true;
            }
            else if (entry.Text != newText)
            {
                entry.Text = newText;
                entry.WordCount = CountWords(newText);
                if (markEnhanced)
                {
                    entry.EnhancedAt = DateTimeOffset.UtcNow;
                    entry.EnhanceEngine = enhanceEngine;
                }
                if (!WriteLocked(file))
                {
                    return false;
                }
                changed = true;
            }
        }
        // Already the current text: nothing to write, but the click was consumed.
        if (changed)
        {
            RaiseChanged();
        }
        return true;
    }

    /// <summary>
    /// Sets the capture fields on the first row whose raw or shown text matches <paramref name="raw"/>.
    /// </summary>
    public static bool PatchCapture(string raw, string status, string? reason, int? itemId, string? list)
    {
        bool found;
        lock (Gate)
        {
            var file = ReadLocked();
            // Only the first match is patched, searching newest first, so of several takes with
            // the same words only the latest one gets the capture fields.
            var entry = file.Entries.FirstOrDefault(e =>
                (e.RawText ?? "") == (raw ?? "") || (e.Text ?? "") == (raw ?? ""));
            if (entry is null)
            {
                return false;
            }
            entry.CaptureStatus = status;
            entry.CaptureReason = reason;
            entry.CaptureItemId = itemId;
            entry.CaptureList = list;
            WriteLocked(file);
            found = true;
        }
        if (found)
        {
            RaiseChanged();
        }
        // Reaching this line means a row was found, so found is always true here.
        return true;
    }

    public static HistoryTotals Totals()
    {
        lock (Gate)
        {
            var list = ReadLocked().Entries;
            int words = 0;
            double speak = 0;
            int counted = 0;
            foreach (var e in list)
            {
                // Failed transcriptions do not count toward the number of takes, the words or the
                // speaking time.
                if (string.Equals(e.InsertStatus, "transcription_failed", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                counted++;
                // Older rows with no stored word count fall back to counting their text now.
                words += e.WordCount > 0 ? e.WordCount : CountWords(e.Text);
                speak += Math.Max(0, e.DurationSeconds);
            }
            return new HistoryTotals(words, speak, counted, AverageWpm(words, speak));
        }
    }

    public static int CountWords(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }
        // A null separator array splits on any whitespace. Example: "a  b\tc" gives 3.
        return text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
    }

    public static double AverageWpm(int words, double speakingSeconds)
    {
        if (words <= 0 || speakingSeconds <= 0)
        {
            return 0;
        }
        // Example: 150 words over 90 seconds gives 150 / 1.5 = 100 wpm.
        return words / (speakingSeconds / 60.0);
    }

    public static string FormatSpeakingTime(double seconds)
    {
        if (double.IsNaN(seconds) || seconds < 0)
        {
            seconds = 0;
        }
        // The value is rounded to whole seconds before splitting. Example: 3725.4 becomes 3725,
        // shown as "1h 2m"; the seconds are dropped once hours appear.
        var total = (int)Math.Round(seconds);
        var h = total / 3600;
        var m = (total % 3600) / 60;
        var s = total % 60;
        if (h > 0)
        {
            return m > 0 ? $"{h}h {m}m" : $"{h}h";
        }
        if (m > 0)
        {
            return s > 0 ? $"{m}m {s}s" : $"{m}m";
        }
        return $"{s}s";
    }

    public static string FormatPace(double wpm) =>
        wpm <= 0 ? "0 wpm" : $"{Math.Round(wpm).ToString("N0", System.Globalization.CultureInfo.CurrentCulture)} wpm";

    public static string RetentionLabel(int days) =>
        days <= 0 ? "Forever" : days == 1 ? "1 day" : $"{days.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)} days";

    public static string FormatWordCount(int n) =>
        n == 1 ? "1 word" : $"{n.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)} words";

    /// <summary>App label for History: the stored name when known, else one looked up from the id.</summary>
    public static string? AppLabel(HistoryEntry e)
    {
        if (!string.IsNullOrWhiteSpace(e.ApplicationName))
        {
            return e.ApplicationName.Trim();
        }
        return string.IsNullOrEmpty(e.ApplicationId) ? null : AppName.For(e.ApplicationId!);
    }

    /// <summary>Model column: short label for a known model id, else the stored id verbatim.</summary>
    public static string FormatModel(string? modelId)
    {
        if (string.IsNullOrWhiteSpace(modelId))
        {
            // A blank model id is shown with this label, the same model Clone puts on a row whose
            // model is blank.
            return AsrModels.ParakeetV3.HistoryLabel;
        }
        foreach (var m in AsrModels.All)
        {
            if (m.Id.Equals(modelId, StringComparison.OrdinalIgnoreCase))
            {
                return m.HistoryLabel;
            }
        }
        return modelId.Trim();
    }

    public static string FormatWhen(DateTimeOffset timestamp) =>
        timestamp.ToLocalTime().ToString("M/d/yyyy, h:mm:ss tt", System.Globalization.CultureInfo.CurrentCulture);

    public static string FormatEnhanced(DateTimeOffset at) => "Enhanced · " + FormatShortWhen(at);

    public static string FormatShortWhen(DateTimeOffset at)
    {
        var local = at.ToLocalTime();
        return local.Date == DateTime.Now.Date
            ? local.ToString("h:mm tt", System.Globalization.CultureInfo.CurrentCulture)
            : local.ToString("M/d, h:mm tt", System.Globalization.CultureInfo.CurrentCulture);
    }

    private static HistoryFile ReadLocked()
    {
        var path = VoicePaths.HistoryFile;
        var stamp = Stamp(path);
        // The cache is trusted only if the path and the file's write time and length all still
        // match, so a change to the file from elsewhere forces a re-read.
        if (_cache is not null && _cachePath == path && stamp == _cacheStamp)
        {
            return _cache;
        }
        // Drop the cache before reading, so a read that fails leaves none behind.
        _cache = null;
        var file = Store.Read();
        Interlocked.Increment(ref _diskReads);
        if (Store.LastState is not (JsonReadState.Loaded or JsonReadState.Missing))
        {
            // A corrupt or unreadable file is passed back uncached, so every read tries again
            // until the file decodes.
            return file;
        }
        // Only a clean read is kept, so the copy everyone shares is always one that decoded.
        _cache = file;
        _cachePath = path;
        _cacheStamp = stamp;
        return file;
    }

    /// <summary>
    /// Storing the list already in memory is what makes the next read free: without it
    /// the write would invalidate its own cache and the next reader would parse the file
    /// straight back. Returns false when the write fails, leaving no cache behind.
    /// </summary>
    private static bool WriteLocked(HistoryFile file)
    {
        // The cache is dropped first, so a failed write does not leave a list in memory that
        // differs from the file.
        _cache = null;
        if (!Store.Write(file))
        {
            return false;
        }
        var path = VoicePaths.HistoryFile;
        _cache = file;
        _cachePath = path;
        // The stamp is taken after the write, so it matches the file this write produced.
        _cacheStamp = Stamp(path);
        return true;
    }

    private static (long Ticks, long Length) Stamp(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists ? (info.LastWriteTimeUtc.Ticks, info.Length) : (0, -1);
        }
        catch (Exception)
        {
            return (-1, -1);
        }
    }

    private static void Normalize(HistoryFile file)
    {
        file.Entries ??= new List<HistoryEntry>();
        // Null slots in the JSON array are dropped, so the rest of the code never sees a null row.
        file.Entries.RemoveAll(e => e is null);
        foreach (var e in file.Entries)
        {
            // CleanupParts reads DictionaryHits.Count without a null check, which relies on this.
            e.DictionaryHits ??= new List<string>();
        }
    }

    /// <summary>
    /// Same take row, by timestamp and by what is on screen. On a captured take the
    /// raw text matches too, since that may be what is shown.
    /// </summary>
    private static bool SameRow(HistoryEntry e, DateTimeOffset timestamp, string? text)
    {
        if (e.Timestamp != timestamp)
        {
            return false;
        }
        var shown = text ?? "";
        if ((e.Text ?? "") == shown)
        {
            return true;
        }
        // Raw text counts as a match only on a captured take, because only there can the raw text
        // be what is shown.
        return !string.IsNullOrEmpty(e.CaptureStatus) && (e.RawText ?? "") == shown;
    }

    private static HistoryEntry Clone(HistoryEntry e) => new()
    {
        Text = e.Text ?? "",
        RawText = e.RawText ?? "",
        WordCount = e.WordCount,
        DurationSeconds = e.DurationSeconds,
        TranscriptionMs = e.TranscriptionMs,
        Model = string.IsNullOrWhiteSpace(e.Model) ? "parakeet-v3" : e.Model,
        DictionaryHits = e.DictionaryHits is { Count: > 0 } ? e.DictionaryHits.ToList() : new List<string>(),
        ApplicationId = e.ApplicationId,
        ApplicationName = e.ApplicationName,
        Timestamp = e.Timestamp,
        EnhancedAt = e.EnhancedAt,
        EnhanceEngine = e.EnhanceEngine,
        CaptureStatus = e.CaptureStatus,
        CaptureList = e.CaptureList,
        CaptureItemId = e.CaptureItemId,
        CaptureReason = e.CaptureReason,
        InsertStatus = e.InsertStatus,
        InsertReason = e.InsertReason,
        Mode = e.Mode,
        Rewrite = e.Rewrite,
        RewriteMs = e.RewriteMs,
        RewriteDevice = e.RewriteDevice,
        Cleanup = e.Cleanup is null ? null : new TakeCleanup
        {
            Fillers = e.Cleanup.Fillers,
            Polish = e.Cleanup.Polish,
            FalseStarts = e.Cleanup.FalseStarts,
        },
    };

    private static void RaiseChanged()
    {
        try
        {
            Changed?.Invoke(null, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // A screen's handler failing must not keep the take from the disk or
            // the next subscriber from hearing about it.
            VoiceLog.Write("history changed", ex);
        }
    }
}
