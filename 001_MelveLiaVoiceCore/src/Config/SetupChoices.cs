using System.Text.Json;

namespace MelveLia.Voice.Core.Config;

public sealed record SetupChoicesOutcome(
    IReadOnlyList<string> Applied,
    IReadOnlyList<string> Ignored,
    bool Corrupt,
    bool RewriteOn);

/// <summary>
/// Applies the installer's setup-page checkbox choices (setup-choices.json) on
/// first launch after install. The installer writes this file; the client
/// consumes and deletes it at startup.
/// </summary>
public static class SetupChoices
{
    // The closed set of booleans a setup page can carry, each with its getter and
    // setter. The tags are the stable keys the installer writes into the file.
    private static readonly IReadOnlyDictionary<string, (Func<VoiceConfig, bool> get, Action<VoiceConfig, bool> set)> Flags =
        new Dictionary<string, (Func<VoiceConfig, bool>, Action<VoiceConfig, bool>)>(StringComparer.Ordinal)
        {
            // Each entry pairs a getter with the setter so Merge can tell whether a value actually
            // changes.
            ["preload_engine"] = (c => c.PreloadEngine, (c, v) => c.PreloadEngine = v),
            ["auto_update"] = (c => c.AutoUpdate, (c, v) => c.AutoUpdate = v),
            ["show_overlay"] = (c => c.ShowOverlay, (c, v) => c.ShowOverlay = v),
            ["history_enabled"] = (c => c.HistoryEnabled, (c, v) => c.HistoryEnabled = v),
            ["save_recordings"] = (c => c.SaveRecordings, (c, v) => c.SaveRecordings = v),
            ["local_ai_rewrite"] = (c => c.LocalAiRewrite, (c, v) => c.LocalAiRewrite = v),
        };
    private const string IdleKey = "idle_unload_minutes";

    /// <summary>
    /// Read <see cref="VoicePaths.SetupChoicesFile"/>, merge its flags into the
    /// config, then delete the file.
    /// Null when no file exists. A corrupt file applies nothing and is deleted;
    /// a read IO failure keeps the file for a later start.
    /// </summary>
    public static SetupChoicesOutcome? ApplyPending()
    {
        var file = VoicePaths.SetupChoicesFile;
        if (!File.Exists(file)) return null;

        string json;
        try { json = File.ReadAllText(file); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            VoiceLog.Write("setup choices unreadable; kept for next start", ex);
            return null;
        }
        var outcome = Parse(json, out var choices);

        // A read-failed config must not be written back over its readable file;
        // keep the choices for a later start instead of deleting them.
        if (choices.Count > 0 && VoiceConfig.Load().ReadFailed)
        {
            VoiceLog.Write("setup choices not applied; config unreadable, kept for next start");
            return null;
        }
        // UpdateIf takes Merge's result, so a file that matches the current config need not
        // trigger a write.
        if (choices.Count > 0)
            VoiceConfig.UpdateIf(cfg => Merge(cfg, choices));

        // Deleted even when corrupt or fully ignored, so a bad file is not retried on every start.
        try { File.Delete(file); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            VoiceLog.Write("setup choices delete failed", ex);
        }
        VoiceLog.Write(outcome.Corrupt
            ? "setup choices corrupt; deleted, nothing applied"
            : "setup choices applied " + string.Join(' ', outcome.Applied) +
              (outcome.Ignored.Count > 0 ? " ignored=" + string.Join(',', outcome.Ignored) : ""));
        return outcome;
    }

    internal static SetupChoicesOutcome Parse(string json, out Dictionary<string, object> choices)
    {
        choices = [];
        var applied = new List<string>();
        var ignored = new List<string>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return new SetupChoicesOutcome([], [], Corrupt: true, RewriteOn: false);
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                var value = prop.Value;
                // Only JSON true/false count; "true" as a string or 1 is ignored rather than
                // coerced.
                if (Flags.ContainsKey(prop.Name) && value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                {
                    choices[prop.Name] = value.GetBoolean();
                    applied.Add(prop.Name + "=" + (value.GetBoolean() ? "true" : "false"));
                }
                else if (prop.Name == IdleKey && value.ValueKind == JsonValueKind.Number &&
                         value.TryGetInt32(out var minutes) &&
                         VoiceConfig.IdleUnloadChoices.Contains(minutes))
                {
                    choices[prop.Name] = minutes;
                    applied.Add(prop.Name + "=" + minutes);
                }
                else
                {
                    // Unknown keys are logged, not fatal, so a newer installer's keys do not void
                    // the whole file.
                    ignored.Add(prop.Name);
                }
            }
        }
        catch (JsonException)
        {
            // Nothing partial survives a parse error; valid keys seen before the bad token are
            // dropped too.
            choices.Clear();
            return new SetupChoicesOutcome([], [], Corrupt: true, RewriteOn: false);
        }
        // True only when the file explicitly turned local rewrite on; absent or false both give
        // false.
        var rewriteOn = choices.TryGetValue("local_ai_rewrite", out var lv) && lv is bool and true;
        return new SetupChoicesOutcome(applied, ignored, Corrupt: false, RewriteOn: rewriteOn);
    }

    internal static bool Merge(VoiceConfig cfg, IReadOnlyDictionary<string, object> choices)
    {
        var changed = false;
        // Relies on Parse's typing: bools only for Flags keys, int only for the idle key; anything
        // else is skipped.
        foreach (var (key, value) in choices)
        {
            if (value is bool b && Flags.TryGetValue(key, out var flag))
            {
                if (flag.get(cfg) != b)
                {
                    flag.set(cfg, b);
                    changed = true;
                }
            }
            else if (key == IdleKey && value is int minutes && cfg.IdleUnloadMinutes != minutes)
            {
                // Already validated against IdleUnloadChoices in Parse.
                cfg.IdleUnloadMinutes = minutes;
                changed = true;
            }
        }
        return changed;
    }
}
