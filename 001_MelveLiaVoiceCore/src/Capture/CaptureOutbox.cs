using System.Net.Http;
using System.Text.Json;
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.History;
using MelveLia.Voice.Core.OAuth;

namespace MelveLia.Voice.Core.Capture;

// Voice tasks that MelveLia couldn't take. A capture made while the sign-in is not
// usable is kept on this desktop, encrypted, and flushed later, oldest first. Each
// capture carries a ClientId, so a retry of one already parked is not queued twice.
public static class CaptureOutbox
{
    public const string NotAddedReason = "Not added";
    public const string TaskCapReason = "Free task cap. Upgrade on melvelia.io.";

    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    // One flush at a time. Overlapping sweeps would both work on the same snapshot
    // and create two copies.
    private static int _flushing;

    public static string FilePath => Path.Combine(VoicePaths.Root, "outbox.bin");

    internal static string LegacyPath => Path.Combine(VoicePaths.Root, "outbox.json");

    private static readonly JsonStore<List<OutboxEntry>> Store = new(
        () => FilePath, JsonOptions, "capture outbox",
        normalize: Normalize, protect: true);

    // Plaintext file from an earlier release, moved into the encrypted store on read.
    private static readonly JsonStore<List<OutboxEntry>> Legacy = new(
        () => LegacyPath, JsonOptions, "capture outbox (plaintext)",
        normalize: Normalize, protect: false);

    // Drops records with no draft. A record from an older build may have no
    // ClientId; it gets an empty one here and a real one at the next flush.
    private static void Normalize(List<OutboxEntry> list)
    {
        list.RemoveAll(e => e?.Draft == null);
        foreach (var entry in list)
        {
            entry.Draft.ClientId ??= "";
        }
    }

    public static bool Enqueue(CaptureDraft draft)
    {
        return Enqueue(draft, AccountStamp.Current());
    }

    // Parks the text. Returns false when the outbox file cannot be written.
    internal static bool Enqueue(CaptureDraft draft, AccountStamp account)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // A draft that already has a ClientId keeps it, so a retry is recognised as the same
        // capture.
        if (string.IsNullOrEmpty(draft.ClientId)) draft.ClientId = NewClientId();
        lock (Gate)
        {
            // Read, check and write all happen under Gate, so two concurrent enqueues of one
            // ClientId cannot both pass the duplicate test.
            var list = ReadLocked();
            // A retry of an already-parked capture is already safe.
            if (list.Any(e => e.Draft.ClientId == draft.ClientId)) return true;
            list.Add(new OutboxEntry { Draft = draft, QueuedAt = DateTimeOffset.Now, Account = account });
            return Store.Write(list);
        }
    }

    public static IReadOnlyList<OutboxEntry> Load()
    {
        lock (Gate) return ReadLocked();
    }

    // Records that belong to no account are stamped with the given one. The count
    // returned is every record of this account, claimed now or already stamped.
    public static int ClaimWaiting(AccountStamp account)
    {
        ArgumentNullException.ThrowIfNull(account);
        lock (Gate)
        {
            var list = ReadLocked();
            // Only unstamped records are written back; if none were claimed the file is left
            // untouched.
            var unclaimed = list.Where(e => e.Account == null).ToList();
            foreach (var entry in unclaimed) entry.Account = account;
            if (unclaimed.Count > 0) Store.Write(list);
            // Every record has an account by now, since unclaimed ones were stamped just above.
            return list.Count(e => e.Account.SameAccount(account));
        }
    }

    // Deletes what belongs to the named account and nothing else, recording each
    // deletion in the history as "Not added" so no parked task is unaccounted for.
    // Returns the count deleted.
    public static int DeleteWaiting(AccountStamp account)
    {
        ArgumentNullException.ThrowIfNull(account);
        List<OutboxEntry> deleted;
        lock (Gate)
        {
            var list = ReadLocked();
            // Never deletes a capture that does not belong to the account being
            // signed out, or one nobody has claimed: it is not ours to delete yet.
            deleted = list.Where(e => e.Account != null && e.Account.SameAccount(account)).ToList();
            if (deleted.Count == 0) return 0;
            // Removal is by reference to the selected entries, so records of other accounts stay
            // even if they share text.
            list.RemoveAll(deleted.Contains);
            if (!Store.Write(list))
            {
                // Nothing left the file, so nothing is reported as deleted.
                return 0;
            }
        }
        // History is marked only after the write succeeds and outside the lock, so a slow history
        // store does not hold Gate.
        foreach (var entry in deleted) Mark(entry.Draft, "not_added", NotAddedReason);
        VoiceLog.Write("capture outbox deleted at sign-out entries=" + deleted.Count);
        return deleted.Count;
    }

    // Errors that may pass on the next try: the network, the server, rate limits and
    // a sign-in that lapsed mid flush. Any other 4xx is about the request itself, and
    // retrying would fail the same way.
    public static bool IsRetryable(Exception ex, CancellationToken ct = default)
    {
        return ex switch
        {
            HttpRequestException => true,
            OperationCanceledException => !ct.IsCancellationRequested,
            MelveLiaAuthException => true,
            MelveLiaApiException api => api.Status is 0 or 401 or 408 or 429 || api.Status >= 500,
            _ => false,
        };
    }

    // 402 is the free task cap. Any other refusal is only that this one task
    // could not be added, and must not claim the account is over its cap.
    public static string FailureReason(Exception ex)
    {
        return ex is MelveLiaApiException { Status: 402 }
            ? TaskCapReason
            : NotAddedReason;
    }

    // Sends everything the outbox holds, oldest first, against a signed-in session.
    public static Task<OutboxFlushResult> FlushAsync(MelveLiaTaskClient client, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(client);
        return FlushAsync(client.CreateAsync, ct);
    }

    internal static async Task<OutboxFlushResult> FlushAsync(
        Func<CaptureDraft, CancellationToken, Task<CreatedTask>> create, CancellationToken ct = default,
        Func<AccountStamp>? signedIn = null)
    {
        ArgumentNullException.ThrowIfNull(create);
        signedIn ??= AccountStamp.Current;
        // A second caller gets a result with nothing sent and the busy flag set, rather than
        // waiting.
        if (Interlocked.CompareExchange(ref _flushing, 1, 0) != 0)
            return new OutboxFlushResult(0, 0, 0, true);
        try
        {
            var snapshot = SnapshotLocked();
            var sent = 0;
            var dropped = 0;
            foreach (var entry in snapshot)
            {
                ct.ThrowIfCancellationRequested();
                var draft = entry.Draft;
                // Only the signed-in account's own records, checked before each creation.
                var account = signedIn();
                if (!AccountStamp.Belongs(entry.Account, account)) continue;
                CreatedTask created;
                try
                {
                    created = await create(draft, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (IsRetryable(ex, ct))
                {
                    VoiceLog.Write("capture outbox retry later: " + Describe(ex));
                    // One retryable failure ends the whole flush, so later entries keep their
                    // order and are not sent ahead of this one.
                    break;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    VoiceLog.Write("capture list=" + (draft.ListId?.ToString() ?? "-") + " fields="
                        + " queued failed:" + Describe(ex));
                    // A non-retryable failure removes the entry, because a resend would fail the
                    // same way.
                    Remove(draft.ClientId);
                    Mark(draft, "not_added", FailureReason(ex));
                    dropped++;
                    continue;
                }

                // The entry leaves the file only after the create succeeds; a crash between them
                // sends it again under the same ClientId.
                Remove(draft.ClientId);
                Mark(draft, "ok", null, created.Id, draft.ListTitle);
                sent++;
            }
            int left;
            // The count left includes entries of other accounts and any queued during the flush.
            lock (Gate) left = ReadLocked().Count;
            return new OutboxFlushResult(sent, dropped, left, false);
        }
        finally
        {
            // Cleared in finally, so an exception or cancel never leaves flushing stuck on.
            Volatile.Write(ref _flushing, 0);
        }
    }

    // Copies the outbox under the file lock. Flush then works without holding it
    // across network calls, so a capture cannot queue up behind a slow MelveLia.
    // Records without a ClientId get one here and are written back before any
    // creation; if that write fails, nothing is sent.
    private static List<OutboxEntry> SnapshotLocked()
    {
        lock (Gate)
        {
            var list = ReadLocked();
            var stamped = false;
            foreach (var entry in list.Where(e => string.IsNullOrEmpty(e.Draft.ClientId)))
            {
                entry.Draft.ClientId = NewClientId();
                stamped = true;
            }
            // Sending drafts whose new ClientId was not saved could create duplicates on the next
            // flush, so nothing is returned instead.
            if (stamped && !Store.Write(list)) return [];
            return list;
        }
    }

    // Reads the encrypted store and moves in any plaintext file left over. The
    // encrypted record always wins on a shared ClientId: when both exist, the
    // plaintext copy is stale.
    private static List<OutboxEntry> ReadLocked()
    {
        var current = Store.Read();
        if (!File.Exists(LegacyPath)) return current;
        var old = Legacy.Read();
        // A plaintext file that fails to load is left in place and ignored, so its records are not
        // lost by the migration.
        if (Legacy.LastState != JsonReadState.Loaded) return current;
        var known = current.Select(e => e.Draft.ClientId).Where(id => !string.IsNullOrEmpty(id))
            .ToHashSet(StringComparer.Ordinal);
        // Plaintext records with no ClientId cannot collide and are always carried over.
        var migrated = old.Where(e => string.IsNullOrEmpty(e.Draft.ClientId) || !known.Contains(e.Draft.ClientId)).ToList();
        migrated.AddRange(current); // current wins every ClientId collision
        // If the merged list cannot be written, the plaintext file is kept for the next read.
        if (!Store.Write(migrated)) return current;
        try
        {
            File.Delete(LegacyPath);
            VoiceLog.Write("capture outbox moved to protected storage entries=" + migrated.Count);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Encrypted copy is already committed; the plaintext file is emptied in place
            // so the next read has nothing left to merge again.
            VoiceLog.Write("capture outbox plaintext delete failed", ex);
            try { File.WriteAllText(LegacyPath, "[]"); }
            catch (Exception again) when (again is IOException or UnauthorizedAccessException) { }
        }
        return migrated;
    }

    // Drops one capture by its ClientId, so the same text queued twice is not
    // cleared by one save.
    private static void Remove(string clientId)
    {
        lock (Gate)
        {
            var list = ReadLocked();
            // The file is written only when something was actually removed.
            if (list.RemoveAll(e => e.Draft.ClientId == clientId) > 0) Store.Write(list);
        }
    }

    // The outcome lands on the capture's history entry rather than in a separate
    // log. A failure here is only the record-keeping; the outcome still stands.
    private static void Mark(CaptureDraft draft, string status, string? reason, int? itemId = null, string? list = null)
    {
        try
        {
            // The history entry is found by the raw dictated text.
            HistoryStore.PatchCapture(draft.Raw, status, reason, itemId, list);
        }
        catch (Exception ex)
        {
            VoiceLog.Write("capture outbox history", ex);
        }
    }

    // Short text for the log: the status of an API error, otherwise the
    // exception's type name, never its detail.
    private static string Describe(Exception ex)
    {
        return ex is MelveLiaApiException api ? api.Status.ToString() : ex.GetType().Name;
    }

    // Per-task, not per-batch: two captures must not share an id, or the second
    // one's save looks like a retry of the first.
    private static string NewClientId() => "voice_" + Guid.NewGuid().ToString("N");
}
