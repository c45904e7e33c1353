using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.Insert;
using MelveLia.Voice.Core.Text;

namespace MelveLia.Voice.Core.History;

/// <summary>
/// Why the local AI rewrite did what it did on a take, recorded into the history
/// row and shown in the take's details.
/// </summary>
public static class TakeRewrite
{
    /// <summary>The rewrite ran and changed the text.</summary>
    public const string Used = "used";
    /// <summary>It ran, and the result came back unchanged.</summary>
    public const string Unchanged = "unchanged";
    /// <summary>The take already looked clean, so the pass did not run.</summary>
    public const string Clean = "clean";
    /// <summary>Too short or not plain text to take to the model safely.</summary>
    public const string Skipped = "skipped";
    /// <summary>The active mode keeps the AI rewrite off.</summary>
    public const string OffInMode = "mode";
    /// <summary>The local AI rewrite is switched off in Settings.</summary>
    public const string Off = "off";
    /// <summary>The model did not answer before the wait ran out.</summary>
    public const string Timeout = "timeout";
    /// <summary>The model was not loaded or ready at all.</summary>
    public const string NotReady = "not-ready";
    /// <summary>The model reported a failure.</summary>
    public const string Error = "error";
    /// <summary>The guard threw out a rewritten result; the take was inserted unchanged.</summary>
    public const string RejectedPrefix = "rejected:";
    /// <summary>The next take started while this one was still being rewritten.</summary>
    public const string Stopped = "stopped";

    /// <summary>
    /// The outcome a take records before the model has been asked. Null when none applies.
    /// </summary>
    public static string? NotAttempted(VoiceConfig cfg, ContextMode mode, string text,
        bool password, int snippetHits, bool haveRewriter)
    {
        // A password field gets no outcome at all, so nothing is recorded about what was typed.
        if (password)
        {
            return null;
        }
        if (!cfg.LocalAiRewrite)
        {
            return Off;
        }
        if (!mode.LocalAiRewrite)
        {
            return OffInMode;
        }
        // A take that used snippets is skipped, so that snippet text is never sent to the model.
        if (snippetHits > 0 || !LocalRewritePolicy.CanRewrite(text, false))
        {
            return Skipped;
        }
        // Null here means the rewrite is to be attempted.
        return haveRewriter ? null : NotReady;
    }

    /// <summary>
    /// Folds the rewriter's outcome into the label the take records: "used" only when the
    /// result was accepted and actually changed the text, "unchanged" when the model ran
    /// and returned the same words, and otherwise the failure as-is ("not-ready",
    /// "timeout" and similar).
    /// </summary>
    public static string FromOutcome(RewriteOutcome outcome, bool changed) => outcome.Outcome switch
    {
        "ok" => changed ? Used : Unchanged,
        // No result at all: the rewriter had nothing to say.
        "" => NotReady,
        _ => outcome.Outcome,
    };

    /// <summary>The mode's short name: its label up to the first space.</summary>
    public static string ModeName(string modeId)
    {
        var label = ContextMode.Named(modeId).Label;
        var space = label.IndexOf(' ');
        // Example: "Email (formal)" gives "Email". A label with no space, or one starting with a
        // space, is returned whole.
        return space <= 0 ? label : label[..space];
    }

    /// <summary>The line the take's details show after the AI rewrite text.</summary>
    public static string? Describe(HistoryEntry e)
    {
        if (string.IsNullOrEmpty(e.Rewrite))
        {
            return null;
        }
        // Timing is shown only for a positive duration; zero or null leaves the line without a
        // timing part.
        var timing = e.RewriteMs is > 0
            ? EnhanceLog.EngineLabel(e.RewriteDevice ?? "", e.RewriteMs.Value)
            : null;
        var time = timing is null ? "" : $" ({timing})";
        return e.Rewrite switch
        {
            Used => $"{Used}{time}",
            Unchanged => $"ran{time}, no changes needed",
            Clean => "skipped, the take already looked clean",
            Skipped => "skipped, too short or not plain text (several lines, a path, an email or a snippet)",
            OffInMode => $"off in {ModeName(e.Mode)} mode",
            Off => Off,
            Timeout => $"too slow{time}, your words were kept",
            NotReady => "not used, the model wasn't loaded yet",
            Error => $"failed{time}, your words were kept",
            Stopped => "stopped because you started the next take, your words were kept",
            _ when e.Rewrite.StartsWith(RejectedPrefix, StringComparison.Ordinal)
                => $"not used, it changed too much{time}, your words were kept",
            _ => e.Rewrite,
        };
    }
}
