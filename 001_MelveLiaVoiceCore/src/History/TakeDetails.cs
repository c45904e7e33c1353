using MelveLia.Voice.Core.Asr;

namespace MelveLia.Voice.Core.History;

/// <summary>
/// The take's details as lines, and the short badge on an enhanced take. Pure, so a
/// test can pin what a given row will say.
/// </summary>
public static class TakeDetails
{
    /// <summary>The badge under an enhanced take: what ran the rewrite, if one did.</summary>
    public static string BadgeLabel(HistoryEntry e)
    {
        if (e.EnhancedAt is null)
        {
            return "";
        }
        var engine = string.IsNullOrEmpty(e.EnhanceEngine) ? null : e.EnhanceEngine;
        // A rewrite that was used names the AI rewrite; any other enhancement shows its time, or
        // the engine if one was recorded.
        if (e.Rewrite == TakeRewrite.Used)
        {
            return engine is null ? "AI rewrite" : "AI rewrite · " + engine;
        }
        return engine is null
            ? HistoryStore.FormatEnhanced(e.EnhancedAt.Value)
            : "Enhanced · " + engine;
    }

    /// <summary>
    /// Everything the history row has on one take, in display order. Only what was
    /// recorded is said, so a row from before the cleanup numbers existed shows what
    /// it always did.
    /// </summary>
    public static IReadOnlyList<string> Lines(HistoryEntry e)
    {
        var c = System.Globalization.CultureInfo.CurrentCulture;
        var lines = new List<string>();
        if (e.DurationSeconds > 0)
        {
            // Example: 12 words over 6.0 s gives 120 wpm; a word count of zero shows no pace at
            // all.
            var pace = HistoryStore.AverageWpm(e.WordCount, e.DurationSeconds);
            lines.Add($"Audio: {e.DurationSeconds.ToString("0.0", c)} s, "
                + HistoryStore.FormatWordCount(e.WordCount)
                + (pace > 0 ? ", " + HistoryStore.FormatPace(pace) : ""));
        }
        lines.Add($"Transcribed by {HistoryStore.FormatModel(e.Model)}"
            + (e.TranscriptionMs > 0 ? " in " + (e.TranscriptionMs / 1000.0).ToString("0.0", c) + " s" : ""));
        var app = HistoryStore.AppLabel(e);
        var mode = string.IsNullOrEmpty(e.Mode) ? null : TakeRewrite.ModeName(e.Mode) + " mode";
        if (app is not null || mode is not null)
        {
            // The nulls are removed so a row with only the app or only the mode shows no stray
            // comma.
            lines.Add("App: " + string.Join(", ", new[] { app, mode }.Where(s => s is not null)));
        }
        var cleanup = CleanupParts(e);
        if (cleanup.Count > 0)
        {
            lines.Add("Cleanup: " + string.Join(", ", cleanup));
        }
        else if (e.Cleanup is not null)
        {
            lines.Add("Cleanup: nothing to fix");
        }
        if (TakeRewrite.Describe(e) is { } rewrite)
        {
            lines.Add("AI rewrite: " + rewrite);
        }
        // When the AI rewrite was used, its own line and badge already cover the enhancement, so
        // the time is not shown again.
        if (e.EnhancedAt is { } enhanced && e.Rewrite != TakeRewrite.Used)
        {
            lines.Add("Enhanced: " + HistoryStore.FormatShortWhen(enhanced)
                + (string.IsNullOrEmpty(e.EnhanceEngine) ? "" : " (" + e.EnhanceEngine + ")"));
        }
        return lines;
    }

    private static List<string> CleanupParts(HistoryEntry e)
    {
        var parts = new List<string>();
        if (e.Cleanup is { } c)
        {
            if (c.Fillers > 0)
            {
                parts.Add(Count(c.Fillers, "filler", "fillers") + " removed");
            }
            if (c.FalseStarts > 0)
            {
                parts.Add(Count(c.FalseStarts, "false start", "false starts") + " removed");
            }
            if (c.Polish > 0)
            {
                parts.Add(Count(c.Polish, "polish fix", "polish fixes"));
            }
        }
        if (e.DictionaryHits.Count > 0)
        {
            parts.Add(Count(e.DictionaryHits.Count, "dictionary fix", "dictionary fixes")
                + " (" + string.Join(", ", e.DictionaryHits) + ")");
        }
        return parts;
    }

    private static string Count(int n, string one, string many) =>
        n.ToString(System.Globalization.CultureInfo.CurrentCulture) + " " + (n == 1 ? one : many);
}
