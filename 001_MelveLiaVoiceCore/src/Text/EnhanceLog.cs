using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelveLia.Voice.Core.Config;

namespace MelveLia.Voice.Core.Text;

/// <summary>
/// One polish run, as recorded in the enhance log.
/// </summary>
public sealed class EnhanceLogEntry
{
    /// <summary>When the run finished.</summary>
    [JsonPropertyName("at")] public DateTimeOffset At { get; set; }

    /// <summary>Wall time, milliseconds.</summary>
    [JsonPropertyName("ms")] public int Ms { get; set; }

    /// <summary>What asked for the run: "history", "polish-last", "try-it", or dictation.</summary>
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";

    /// <summary>gpu or cpu, the engine that did the work.</summary>
    [JsonPropertyName("device")] public string Device { get; set; } = "";

    /// <summary>ok, timeout, not-ready, error or rejected:&lt;reason&gt;.</summary>
    [JsonPropertyName("outcome")] public string Outcome { get; set; } = "";
}

/// <summary>
/// On-disk history of polish runs, newest first, so model speed can be judged without
/// repeated observation.
/// </summary>
public static class EnhanceLog
{
    public const int MaxEntries = 200;

    static readonly object Gate = new();
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static string FilePath => Path.Combine(VoicePaths.Root, "enhance-log.json");

    /// <summary>A run was recorded or cleared; the page re-reads.</summary>
    public static event EventHandler? Changed;

    /// <summary>Appends one run, newest first, trimmed to <see cref="MaxEntries"/>.</summary>
    public static void Record(EnhanceLogEntry entry)
    {
        try
        {
            lock (Gate)
            {
                // Read, insert and write all happen under Gate, so concurrent Record calls in this
                // process do not lose entries.
                var list = ReadLocked();
                list.Insert(0, entry);
                if (list.Count > MaxEntries)
                {
                    // For example, with 201 entries only index 200, the oldest, is removed.
                    list.RemoveRange(MaxEntries, list.Count - MaxEntries);
                }

                VoicePaths.EnsureRoot();
                JsonStore.Write(FilePath, list, Json, false);
            }

            // Raised after the lock is released, so handlers never run while Gate is held. The
            // sender is null.
            Changed?.Invoke(null, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, and Changed is not raised.
            VoiceLog.Write("enhance log write", ex);
        }
    }

    /// <summary>
    /// Returns an empty list when the file is absent or does not load.
    /// </summary>
    public static IReadOnlyList<EnhanceLogEntry> Read()
    {
        lock (Gate)
        {
            return ReadLocked();
        }
    }

    public static void Clear()
    {
        try
        {
            lock (Gate)
            {
                if (File.Exists(FilePath))
                {
                    File.Delete(FilePath);
                }
            }

            Changed?.Invoke(null, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            VoiceLog.Write("enhance log clear", ex);
        }
    }

    /// <summary>"GPU, 2.4 s" - the runtime that did the work and how long it took.</summary>
    public static string EngineLabel(string device, int ms)
        => (string.Equals(device, "cpu", StringComparison.OrdinalIgnoreCase) ? "CPU" : "GPU")
           + ", " + (ms / 1000d).ToString("0.0", CultureInfo.CurrentCulture) + " s";

    /// <summary>The row text for the page.</summary>
    public static string Describe(EnhanceLogEntry e)
    {
        var local = e.At.ToLocalTime();
        // Today's runs show the time only; other days also show month and day.
        var when = local.Date == DateTime.Now.Date
            ? local.ToString("h:mm tt", CultureInfo.CurrentCulture)
            : local.ToString("M/d, h:mm tt", CultureInfo.CurrentCulture);
        // Any unlisted kind, including empty, is labeled "While dictating".
        var kind = e.Kind switch
        {
            "history" => "History",
            "polish-last" => "Polish last",
            "try-it" => "Try it",
            _ => "While dictating",
        };

        return $"{when} · {kind} · {EngineLabel(e.Device, e.Ms)} · {OutcomeLabel(e.Outcome)}";
    }

    /// <summary>
    /// For example, "rejected:too long" becomes "Rejected (too long), original kept". Unknown
    /// outcomes are shown verbatim.
    /// </summary>
    public static string OutcomeLabel(string outcome) => outcome switch
    {
        "ok" => "Used",
        "timeout" => "Too slow, original kept",
        "not-ready" => "Model not loaded, original kept",
        "error" => "Failed, original kept",
        _ when outcome.StartsWith("rejected:", StringComparison.Ordinal)
            => "Rejected (" + outcome["rejected:".Length..] + "), original kept",
        _ => outcome,
    };

    static List<EnhanceLogEntry> ReadLocked()
    {
        return JsonStore.Read<List<EnhanceLogEntry>>(FilePath, Json, "enhance log",
                   out var list, out _, false) == JsonReadState.Loaded && list is not null
            ? list
            : [];
    }
}
