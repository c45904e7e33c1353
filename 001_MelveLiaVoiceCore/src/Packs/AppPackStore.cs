using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.Text;

namespace MelveLia.Voice.Core.Packs;

/// <summary>
/// The shape on disk. Which apps are allowed to hear their own names, and nothing else: a
/// pack's commands are built into the catalog, the way every other command's are.
/// </summary>
public sealed class AppPackFile
{
    /// <summary>
    /// The name is fixed by this attribute, and the options set no naming policy, so the on-disk
    /// key is always "enabled".
    /// </summary>
    [JsonPropertyName("enabled")]
    public List<string> Enabled { get; set; } = [];
}

/// <summary>
/// Which application speech packs are enabled, read from the app packs file.
/// <para> Empty unless the user turns a pack on, so no pack answers by default. </para>
/// </summary>
public static class AppPackStore
{
    private static readonly object Gate = new();

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null
    };

    private static readonly JsonStore<AppPackFile> Store = new(
        () => VoicePaths.AppPacksFile, JsonOptions, "app packs", Normalize, false);

    /// <summary>Raised when the enabled set changes.</summary>
    public static event EventHandler? Changed;

    /// <summary>Enabled app ids, ordered, lower case, and naming only packs the catalog has.</summary>
    public static IReadOnlyList<string> EnabledIds()
    {
        // The stored list can hold ids in other cases, duplicates, or packs the catalog has
        // dropped. They are filtered here on every read, not rewritten on disk.
        lock (Gate)
            return ReadLocked().Enabled
                .Select(NormalizeId)
                .Where(id => AppPackCatalog.Named(id) != null)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
    }

    /// <summary>Whether a pack is on, by its catalog id.</summary>
    public static bool IsEnabled(string? packId)
    {
        var id = NormalizeId(packId);
        if (id.Length == 0) return false;
        lock (Gate)
            return ReadLocked().Enabled.Any(x => NormalizeId(x) == id);
    }

    /// <summary>
    /// Turn a pack on or off, idempotent, and say so only when something actually changed,
    /// since every listener re-derives its grammar and that should mean something.
    /// </summary>
    public static void SetEnabled(string? packId, bool enabled)
    {
        var id = NormalizeId(packId);
        // An unknown or empty id is ignored without writing anything or raising Changed.
        if (AppPackCatalog.Named(id) == null) return;
        lock (Gate)
        {
            var file = ReadLocked();
            var have = file.Enabled.Any(x => NormalizeId(x) == id);
            if (enabled && !have)
            {
                file.Enabled.Add(id);
            }
            else if (!enabled && have)
            {
                // Every spelling of the id is removed, including any that differ only in case or
                // padding on disk.
                file.Enabled.RemoveAll(x => NormalizeId(x) == id);
            }
            else
            {
                // Nothing changed, so nothing is written and no event is raised.
                return;
            }
            // A failed write raises no event, because listeners would otherwise re-derive a
            // grammar from a set that was never stored.
            if (!WriteLocked(file)) return;
        }
        // Raised outside the lock, so a handler that reads the store does not run while Gate is
        // held.
        RaiseChanged();
    }

    /// <summary>
    /// The pack command a whole take is, cue or seek, or null. A password field and a
    /// reserved phrase never match.
    /// </summary>
    public static AppPackMatch? MatchWholeTake(string? text, bool password)
    {
        if (password) return null;
        var take = NormalizeTake(text);
        if (take.Length == 0) return null;
        if (SpokenCommands.IsReservedPhrase(take)) return null;
        // Packs are tried in enabled order, and within each pack fixed cues come before a seek.
        // The first match wins.
        foreach (var id in EnabledIds())
        {
            var pack = AppPackCatalog.Named(id);
            if (pack == null) continue;
            foreach (var command in pack.Commands)
                foreach (var cue in command.Cues)
                    if (take.Equals(RunCommandStore.NormalizeCue(cue), StringComparison.OrdinalIgnoreCase))
                        return new AppPackMatch(pack.Id, pack.Label, command, 0);
            // A seek is open-ended, so it cannot live among fixed cues.
            var seek = AppPackSeek.TryMatch(take, pack);
            if (seek != null) return seek;
        }
        return null;
    }

    /// <summary>
    /// One take normalised the way the run command parse does it. A leading "command" is
    /// the user spelling the lead out, so it is dropped.
    /// </summary>
    public static string NormalizeTake(string? text)
    {
        var take = RunCommandStore.NormalizeTake(text);
        if (take.StartsWith("command ", StringComparison.OrdinalIgnoreCase))
        {
            // What follows "command" is normalised again, so a leftover leading space or other
            // mess does not break cue equality.
            take = RunCommandStore.NormalizeCue(take["command ".Length..]);
        }
        return RepairAsr(take);
    }

    /// <summary>
    /// The take with known mis-hearings of a player's name put right, then normalised as a cue.
    /// </summary>
    public static string RepairAsr(string? take)
    {
        var t = take ?? "";
        if (t.Length == 0) return t;
        // The recognizer often hears the P as an H.
        t = t.Replace("hot player", "pot player", StringComparison.OrdinalIgnoreCase);
        t = t.Replace("hotplayer", "potplayer", StringComparison.OrdinalIgnoreCase);
        return RunCommandStore.NormalizeCue(t);
    }

    /// <summary>Lower cased and trimmed, so on disk and stored ids agree about a pack's name.</summary>
    public static string NormalizeId(string? id) => (id ?? "").Trim().ToLowerInvariant();

    private static AppPackFile ReadLocked() => Store.Read();

    private static bool WriteLocked(AppPackFile file) => Store.Write(file);

    private static void Normalize(AppPackFile file)
    {
        file.Enabled ??= [];
        // Null entries from hand-edited JSON are dropped before any normalisation sees them.
        file.Enabled.RemoveAll(id => id == null);
    }

    private static void RaiseChanged()
    {
        try
        {
            // A throwing handler is swallowed, so one bad listener cannot undo or break a change
            // that has already been written.
            Changed?.Invoke(null, EventArgs.Empty);
        }
        catch (Exception)
        {
        }
    }
}
