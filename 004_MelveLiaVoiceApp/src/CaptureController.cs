using MelveLia.Voice.Core;
using MelveLia.Voice.Core.Capture;
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.History;
using MelveLia.Voice.Core.OAuth;
using MelveLia.Voice.Core.Text;
using Microsoft.UI.Dispatching;

namespace MelveLia.Voice.App;

/// <summary>
/// The task-capture flow: dictation take > draft > confirm card > create.
/// Undo archives the created task.
/// </summary>
internal sealed class CaptureController
{
    private readonly DispatcherQueue _ui;
    private ConfirmCaptureWindow _card;
    private readonly MelveLiaTaskClient _client = new();

    private Timer _outbox;

    public CaptureController(DispatcherQueue ui)
    {
        _ui = ui;
        // Retry failed captures; reconnect also triggers a flush.
        _outbox = new Timer(_ => _ = FlushOutboxAsync(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(60));
        try
        {
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += (_, _) => _ = FlushOutboxAsync();
        }
        catch (Exception) { }
    }

    public void Dispose()
    {
        _outbox?.Dispose();
        _outbox = null;
    }

    /// <summary>
    /// Must run on the UI thread; a call from another thread re-posts itself through the dispatcher
    /// queue and returns at once.
    /// </summary>
    public void OnTake(string text, bool mustAsk = false)
    {
        if (!_ui.HasThreadAccess)
        {
            UiQueue.Post(_ui, () => OnTake(text, mustAsk));
            return;
        }
        _ = HandleAsync(text, mustAsk);
    }

    private async Task HandleAsync(string text, bool mustAsk)
    {
        // Config and sign-in state are read once per take, so a change mid-flow applies to the
        // next take only.
        var cfg = VoiceConfig.Load();
        var sign = MelveLiaAccount.Default.Snapshot();
        try
        {
            // First catalog load lets Build place "in Groceries" even on a cold start.
            if (sign.State == MelveLiaSignInState.Connected)
                await _client.EnsureCatalogAsync().ConfigureAwait(true);
        }
        catch (Exception e) { VoiceLog.Write($"capture catalog {e.GetType().Name}"); }
        // Build runs even when the catalog load failed or the account is disconnected; it then
        // works from whatever lists and tags the client already holds.
        var draft = CapturePipeline.Build(
            text,
            cfg,
            DateTime.Now,
            DictionaryStore.Load(),
            _client.Lists,
            _client.Tags,
            sign.State);
        // File the instant the take lands. The capture status stays pending until the create succeeds.
        HistoryStore.Append(new HistoryEntry
        {
            Text = draft.Title,
            RawText = text,
            WordCount = HistoryStore.CountWords(text),
            Timestamp = DateTimeOffset.Now,
            CaptureStatus = "pending",
        });
        // Asking first returns here; the card's Add, Discard or Connect then decides the outcome,
        // and the history entry stays pending until one of them fires.
        if (CapturePipeline.AsksFirst(draft, cfg, mustAsk))
        {
            // The card is still shown even with auto-add on, because the forced ask wins; this is
            // only logged.
            if (mustAsk && cfg.AddTasksWithoutAsking)
                VoiceLog.Write("capture card shown, a Hey Voice take only types");
            ShowCard(draft, CaptureEdits.CatalogProblem(sign.State, _client.Lists.Count),
                cfg.CaptureRemindAtDue);
            return;
        }
        await SubmitAsync(draft, undo: true).ConfigureAwait(true);
    }

    /// <summary>
    /// Redo a take from History: run it through the same pipeline. With auto-add off it opens
    /// the card for review; with it on it files as before.
    /// </summary>
    public void SendHistory(string text)
        => OnTake(text);

    private void ShowCard(CaptureDraft draft, string catalogProblem, bool remindAtDue)
    {
        // Only one card at a time: any open card is closed before the new one replaces it.
        try { _card?.Close(); } catch (Exception) { }
        var win = new ConfirmCaptureWindow(draft, _client.Lists, _client.Tags, catalogProblem, remindAtDue);
        _card = win;
        win.AddRequested += async (_, _) =>
        {
            draft.Title = win.EditedTitle.Trim(); // the user can fix it before it files
            // An empty edited title keeps the card open and files nothing.
            if (draft.Title.Length == 0) return;
            win.Close();
            _card = null;
            // Undo is false here because the user already reviewed the draft on the card.
            await SubmitAsync(draft, undo: false).ConfigureAwait(true);
        };
        win.DiscardRequested += (_, _) =>
        {
            win.Close();
            _card = null;
            MarkHistory(draft, "not_added", "Discarded");
        };
        win.ConnectRequested += (_, _) =>
        {
            win.Close();
            _card = null;
            ShowAccountRow();
        };
        win.Activate();
    }

    /// <summary>
    /// One outcome, whether it came from the card or skipped it: auth failures are not queued
    /// and reopen the account row.
    /// </summary>
    private async Task SubmitAsync(CaptureDraft draft, bool undo)
    {
        CreatedTask created;
        try
        {
            created = await _client.CreateAsync(draft).ConfigureAwait(true);
        }
        catch (HttpRequestException e) when (CaptureOutbox.IsRetryable(e))
        {
            CaptureOutbox.Enqueue(draft);
            MarkHistory(draft, "queued", CaptureOutbox.FailureReason(e));
            Notify("Will retry when you're online", draft.Title);
            return;
        }
        catch (MelveLiaAuthException e)
        {
            // Don't queue, it would never succeed.
            MarkHistory(draft, "not_added", e.Message);
            NotifyNotAdded(e.Message);
            ShowAccountRow();
            return;
        }
        catch (Exception e)
        {
            MarkHistory(draft, "not_added", e.Message);
            NotifyNotAdded(e.Message);
            return;
        }
        // A success pushes the next timed flush a full minute out.
        _outbox?.Change(TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));
        var fields = Fields(draft);
        // No list title means the task went to Inbox, for both the log and the toast.
        var list = string.IsNullOrEmpty(draft.ListTitle) ? null : draft.ListTitle;
        VoiceLog.Write($"capture created task #{created.Id} in {list ?? "Inbox"} ({fields})");
        MarkHistory(draft, "ok", null, created.Id, list);
        // A take filed without the card gets its Undo here; one the user reviewed is just reported.
        if (undo) NotifyAdded(draft, created, list, fields);
        else Notify($"Added to {list ?? "Inbox"}", $"{draft.Title}  {fields}");
    }

    private void NotifyAdded(CaptureDraft draft, CreatedTask created, string? list, string fields)
    {
        try
        {
            // The toast's Undo arrives off the UI thread, like its other actions.
            CaptureToast.ShowAdded(list ?? "Inbox", $"{draft.Title}  {fields}", TaskUrl(created.Id),
                () => UiQueue.Post(_ui, () => _ = UndoAsync(draft, created)));
        }
        catch (Exception e)
        {
            VoiceLog.Write($"capture toast {e.GetType().Name}");
        }
    }

    /// <summary>Undo archives the created task, and History says it was taken back.</summary>
    private async Task UndoAsync(CaptureDraft draft, CreatedTask created)
    {
        try
        {
            await _client.ArchiveAsync(created.Id).ConfigureAwait(true);
        }
        catch (Exception e)
        {
            VoiceLog.Write($"capture undo #{created.Id} {e.GetType().Name}");
            Notify("Not undone", $"{draft.Title} is still in MelveLia.");
            return;
        }
        VoiceLog.Write($"capture undo archived task #{created.Id}");
        MarkHistory(draft, "not_added", "Undone");
    }

    /// <summary>The task in MelveLia's web app, in the reminder link's shape, which the toast turns
    /// into the installed app's own link when it is there.</summary>
    private static string TaskUrl(int itemId)
    {
        var session = OAuthSessionStore.Load(VoicePaths.MelveLiaSessionFile);
        var origin = string.IsNullOrEmpty(session?.Origin) ? SiteOrigin.Production : session.Origin;
        return $"{origin}/?notif=open&item={itemId}&user={session?.AccountUserId ?? 0}";
    }

    private void NotifyNotAdded(string reason)
    {
        // A blank reason or the bare "Not added" adds nothing; otherwise one trailing period is
        // stripped and re-added, so "Offline." becomes "Offline. ".
        var detail = string.IsNullOrWhiteSpace(reason) || reason == "Not added"
            ? ""
            : reason.Trim().TrimEnd('.') + ". ";
        Notify(
            "Not added to MelveLia",
            detail + "The take is in History.",
            actionLabel: "Open History",
            onAction: () => App.Current.ShowDashboard("history"));
    }

    private void ShowAccountRow()
        => App.Current.ShowSettingsRow("melvelia", "RowMelveLiaAccount");

    private void Notify(string title, string body, string? actionLabel = null, Action? onAction = null)
    {
        try
        {
            // The toast action is posted back to the UI queue because toast activation does not
            // arrive on the UI thread.
            CaptureToast.ShowNotice(title, body, actionLabel, onAction == null
                ? null
                : () => UiQueue.Post(_ui, onAction));
        }
        catch (Exception e)
        {
            VoiceLog.Write($"capture toast {e.GetType().Name}");
        }
    }

    /// <summary>Resend anything an outage stranded. Called on a timer and when connectivity comes back.</summary>
    private async Task FlushOutboxAsync()
    {
        // Any failure is only logged, since the timer and network event discard the returned task.
        try { await CaptureOutbox.FlushAsync(_client).ConfigureAwait(false); }
        catch (Exception e) { VoiceLog.Write($"capture outbox {e.GetType().Name}"); }
    }

    /// <summary>Which optionals survived onto the task, for the toast and the log.</summary>
    private static string Fields(CaptureDraft d)
    {
        var f = new List<string>();
        // A due date containing 'T' carries a time of day, so it shows as "time"; a plain date
        // shows as "due".
        if (!string.IsNullOrEmpty(d.DueDate)) f.Add(d.DueDate.Contains('T') ? "time" : "due");
        if (!string.IsNullOrEmpty(d.Deadline)) f.Add("deadline");
        if (d.Priority.HasValue) f.Add("prio");
        if (d.Repeat != null) f.Add("repeat");
        // With no optional fields the result is "-", never an empty string.
        return f.Count == 0 ? "-" : string.Join(",", f);
    }

    private static void MarkHistory(
        CaptureDraft draft,
        string status,
        string? reason,
        int? itemId = null,
        string? list = null)
    {
        // Matches the first entry with the same raw text or the same title, so a repeated take or
        // title can patch an older entry.
        var entry = HistoryStore.Load().FirstOrDefault(e => e.RawText == draft.Raw || e.Text == draft.Title);
        // With no matching entry nothing is patched.
        if (entry == null) return;
        entry.CaptureStatus = status;
        entry.CaptureReason = reason;
        entry.CaptureItemId = itemId;
        entry.CaptureList = list;
        // The persisted patch is keyed on the raw text alone, unlike the lookup above.
        HistoryStore.PatchCapture(draft.Raw, status, reason, itemId, list);
    }
}
