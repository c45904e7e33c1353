/*
 * Saves each spoken entry to an outbox, then sends queued entries through the journal book on a
 * timer, when network availability or account features change, and right after each new entry.
 * Only entries spoken in this session get a toast: their client IDs sit in a set until a flush
 * result takes them out. Added entries get an open-and-undo toast, and the others get a notice.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using MelveLia.Voice.Core;
using MelveLia.Voice.Core.Journal;
using MelveLia.Voice.Core.OAuth;
using MelveLia.Voice.Core.Session;
using Microsoft.UI.Dispatching;

namespace MelveLia.Voice.App;

internal sealed class JournalController
{
    private readonly DispatcherQueue _ui;
    private Timer? _timer;
    private readonly JournalBook _book = new(new JournalClient());
    // Toasts only for the fresh path; backlog flushes stay quiet.
    private readonly System.Collections.Generic.HashSet<string> _fresh = new(StringComparer.Ordinal);

    public JournalController(DispatcherQueue ui)
    {
        _ui = ui;
        // The first flush runs 15 seconds after construction, then every 60 seconds, with force
        // false; the event-driven flushes pass true.
        _timer = new Timer(_ => _ = FlushAsync(false), null, TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(60));
        try
        {
            // If subscribing throws, the constructor still finishes and the timer keeps flushing.
            NetworkChange.NetworkAvailabilityChanged += (_, _) => _ = FlushAsync(true);
        }
        catch (Exception) { }
        MelveLiaAccount.Default.FeaturesChanged += (_, _) => _ = FlushAsync(true);
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
    }

    public void OnSpoken(JournalSpoken spoken)
    {
        var entry = JournalEntry.Spoken(spoken.Text, spoken.SpokenAt);
        if (!JournalOutbox.Enqueue(entry))
        {
            VoiceLog.Write("journal entry not saved");
            Notify(JournalNotice.NotSaved(entry.Text));
            return;
        }
        // The ID is added only after the save succeeds. The lock is needed because timer and event
        // flushes can run at the same time.
        lock (_fresh) _fresh.Add(entry.ClientId);
        _ = FlushAsync(true);
    }

    private async Task FlushAsync(bool force)
    {
        try
        {
            // An empty outbox skips the book call.
            if (JournalOutbox.Load().Count == 0) return;
            foreach (var result in await _book.FlushAsync(force).ConfigureAwait(false))
            {
                bool fresh;
                // Remove returns true only once, so each fresh entry gets at most one toast.
                lock (_fresh) fresh = _fresh.Remove(result.Entry.ClientId);
                if (!fresh) continue;
                if (result.Added) ShowAdded(result.Entry, result.Placed!);
                else Notify(JournalNotice.For(result.Wait, result.Entry.Text));
            }
        }
        catch (Exception ex) { VoiceLog.Write("journal flush", ex); }
    }

    private void ShowAdded(JournalEntry entry, JournalAdded placed)
    {
        var open = _book.Api.OpenUrl(placed.NoteId);
        try
        {
            CaptureToast.ShowJournalAdded(entry.Day, entry.Text, open,
                () => _ = UndoAsync(placed, open));
        }
        catch (Exception ex) { VoiceLog.Write("journal toast " + ex.GetType().Name); }
    }

    private async Task UndoAsync(JournalAdded placed, string open)
    {
        bool offline = false;
        // True means undone, with no toast. False gives the not-undone toast with offline false,
        // and a throw sets offline true.
        try { if (await _book.UndoAsync(placed).ConfigureAwait(false)) return; }
        catch (Exception ex) { VoiceLog.Write("journal undo " + ex.GetType().Name); offline = true; }
        try { CaptureToast.ShowJournalNotUndone(open, offline); }
        catch (Exception ex) { VoiceLog.Write("journal toast " + ex.GetType().Name); }
    }

    private void Notify(JournalNoticeText notice)
    {
        try
        {
            // The connect action posts its work to the UI queue passed to the constructor.
            CaptureToast.ShowNotice(notice.Title, notice.Body, notice.Action,
                notice.Connect ? () => UiQueue.Post(_ui, () =>
                    App.Current.ShowSettingsRow("melvelia", "RowMelveLiaAccount")) : null);
        }
        catch (Exception ex) { VoiceLog.Write("journal toast " + ex.GetType().Name); }
    }
}
