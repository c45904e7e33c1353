/*
 * Turns one test take into text under one setup and reports the speech time and what the AI
 * rewrite did. Model preparation happens before the stopwatch starts, so only transcription is
 * timed. The setup's overrides go onto the settings before the mode's overlay, and that merged
 * config drives both the cleanup and the rewrite.
 */
using System.Diagnostics;
using System.Globalization;
using MelveLia.Voice.Core.Asr;
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.History;
using MelveLia.Voice.Core.Text;

namespace MelveLia.Voice.Core.TryIt;

/// <summary>
/// Runs one test take through one setup the way a live take goes: speech model, the cleanup
/// passes under the setup's mode, then the AI rewrite when the setup asks for it.
/// </summary>
public static class TryItRunner
{
    public static async Task<TryItResult> RunAsync(float[] take, TryItSetup setup, VoiceConfig settings,
        IReadOnlyList<DictionaryEntry> dictionary, IReadOnlyList<SnippetEntry> snippets,
        ITryItEngines engines, CancellationToken cancellationToken)
    {
        // Throws instead of fetching the model, so the caller can offer the download.
        if (!AsrModelStore.IsReady(setup.Model)) throw new TryItModelMissingException(setup.ModelId);
        await engines.PrepareAsync(setup.ModelId, cancellationToken).ConfigureAwait(false);
        var watch = Stopwatch.StartNew();
        var heard = await engines.TranscribeAsync(setup.ModelId, take, cancellationToken).ConfigureAwait(false);
        var speechMs = (int)watch.ElapsedMilliseconds;

        var mode = setup.Mode;
        var cfg = mode.Overlay(setup.ApplyTo(settings));
        var post = TranscriptPost.Apply(heard, cfg, dictionary, snippets);
        var text = post.Text;
        var rewriter = setup.Rewrite == TryItRewrite.Off ? null : engines.Rewriter(setup.Rewrite);
        // The same record a live take keeps, so the line reads as History's detail does.
        var record = new HistoryEntry { Mode = mode.Id };
        // A null reason here, with a rewriter present, is what lets the rewrite below run.
        record.Rewrite = TakeRewrite.NotAttempted(cfg, mode, text, false, post.SnippetHits, rewriter is not null);
        if (record.Rewrite is null && rewriter is not null)
        {
            try
            {
                await rewriter.EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);
                var outcome = await LocalRewritePipeline.ApplyWithOutcomeAsync(
                    text, cfg, mode, false, rewriter, cancellationToken, false, "try-it").ConfigureAwait(false);
                // An unused or blank outcome keeps the cleaned text, and the rewrite counts as a
                // change only when the trimmed result differs.
                var rewritten = outcome.Used && !string.IsNullOrWhiteSpace(outcome.Text) ? outcome.Text.Trim() : text;
                record.Rewrite = TakeRewrite.FromOutcome(outcome, rewritten != text);
                record.RewriteMs = outcome.Ms > 0 ? outcome.Ms : null;
                record.RewriteDevice = outcome.Device;
                text = rewritten;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // A cancellation the caller did not ask for is recorded as a rewrite timeout; the
                // caller's own cancellation still propagates.
                record.Rewrite = TakeRewrite.Timeout;
            }
        }

        // For example, 1234 ms reads "Speech 1.2 s", with the decimal mark of the current culture.
        var speechLine = "Speech " + (speechMs / 1000d).ToString("0.0", CultureInfo.CurrentCulture) + " s";
        return new TryItResult(text, speechMs, speechLine, "AI rewrite " + (TakeRewrite.Describe(record) ?? TakeRewrite.Off));
    }
}
