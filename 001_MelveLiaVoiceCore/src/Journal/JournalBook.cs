using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MelveLia.Voice.Core.Capture;
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.OAuth;

namespace MelveLia.Voice.Core.Journal;

/// <summary>
/// One entry as it went in, for the listener to speak and to carry forward: which note it
/// joined, and whether that note was made for it.
/// </summary>
public sealed record JournalAdded(long NoteId, string Block, bool CreatedNote);

/// <summary>Why an entry is still waiting, so the reply can say what to do about it.</summary>
public enum JournalWait
{
    /// <summary>There is no network, or nothing worse is known. Retried on the next turn.</summary>
    Offline,
    /// <summary>Signed out. The entry stays queued until someone signs back in.</summary>
    SignedOut,
    /// <summary>The account's connection has to be made again.</summary>
    Reconnect,
    /// <summary>The account's note limit is reached.</summary>
    NotesLimit,
    /// <summary>The server asked for payment for a reason other than the note limit.</summary>
    NoNotes,
    /// <summary>The server refused it outright, and it has been dropped so it cannot jam the line.</summary>
    Refused
}

/// <summary>The outcome of sending one queued entry.</summary>
/// <param name='Placed'>Null when the entry is still waiting, with <c>Wait</c> saying why.</param>
public sealed record JournalResult(
    JournalEntry Entry,
    bool Added,
    JournalWait Wait = JournalWait.Offline,
    JournalAdded? Placed = null);

/// <summary>
/// Writes journal entries into day notes on the server, one note per day, each entry
/// appended to its day's note as its own block.
/// <para> Note ids are cached per day after the first lookup or creation. A 404 on an
/// append drops that day's cache line and looks again, once, so a note deleted on another
/// device is re-found rather than written into the void. The cache belongs to the account
/// that filled it: switching accounts drops it first, since different accounts never share
/// a day's note. </para>
/// </summary>
public sealed class JournalBook
{
    private readonly IJournalApi _api;
    private readonly SemaphoreSlim _flush = new(1, 1);
    private readonly Dictionary<string, long> _days = new(StringComparer.Ordinal);
    private AccountStamp? _daysAccount;
    private DateTimeOffset _blockedUntil;

    /// <summary>Seams for the tests. Left alone, the book reads the clock and the sign-in file.</summary>
    internal Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.UtcNow;
    internal Func<AccountStamp?> SignedIn { get; set; } = AccountStamp.Current;

    public JournalBook(IJournalApi api) => _api = api;

    /// <summary>The server being written to.</summary>
    public IJournalApi Api => _api;

    /// <summary>
    /// How long the book stops asking after an answer that is nothing to do with the
    /// network. Two entries in a row would otherwise ask twice and hear the same answer.
    /// </summary>
    internal static readonly TimeSpan BlockedRetry = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Send the outbox, oldest first. Each entry is removed as it lands, so an entry that
    /// creates its day's note and a later entry for the same day share the note instead of
    /// both trying to create it.
    /// <para> A refused entry is dropped and reported instead of kept: it will answer the
    /// same way next time, and keeping it would stop every entry behind it from ever
    /// sending. </para>
    /// <para> A day note that has hit the account's note limit caps that day for this
    /// batch: every later entry for it gets the same answer without being asked, and the
    /// book stops asking for a while. Entries for another day are still tried. Entries of
    /// another account are skipped. </para>
    /// </summary>
    /// <remarks> <param name='force'>Ignore the retry interval. Connectivity has just
    /// returned, so the answer that sent these back is worth being rechecked.</param>
    /// <para> One batch runs at a time. The listener flushes after every utterance and on
    /// its timer, so two batches would otherwise walk the same outbox: each would ask the
    /// server about the same entry, and both would create a day note the other had just
    /// learnt the id of. </para> </remarks>
    public async Task<IReadOnlyList<JournalResult>> FlushAsync(bool force, CancellationToken ct = default)
    {
        await _flush.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A forced flush skips the back-off, but the back-off is still cleared only by a batch
            // that ends cleanly.
            if (!force && Now() < _blockedUntil) return Array.Empty<JournalResult>();
            var results = new List<JournalResult>();
            var capped = new HashSet<string>(StringComparer.Ordinal);
            // The account read once, under the lock, so the entries tried, the notes reused,
            // and the ones kept queued are all decided against the same account.
            var account = SignedIn();
            // A null account keeps the cache and the account it belongs to. Entries are then
            // filtered by Belongs against null.
            if (account != null && !account.SameAccount(_daysAccount))
            {
                // Different accounts' day notes are never the same note, so this account
                // looks its notes up again rather than trusting the last account's cache.
                _days.Clear();
                _daysAccount = account;
            }
            foreach (var entry in JournalOutbox.Load())
            {
                // Another account's entries belong to somebody else, and their answer is
                // theirs to hear.
                if (!AccountStamp.Belongs(entry.Account, account)) continue;
                if (capped.Contains(entry.Day))
                {
                    results.Add(new JournalResult(entry, false, JournalWait.NotesLimit));
                    continue;
                }
                JournalAdded added;
                try
                {
                    added = await AddAsync(entry, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    var wait = WaitFor(ex);
                    VoiceLog.Write($"journal entry waits: {wait} {Describe(ex)}");
                    results.Add(new JournalResult(entry, false, wait));
                    if (wait == JournalWait.Refused)
                    {
                        JournalOutbox.Remove(entry.ClientId);
                        continue;
                    }
                    if (wait == JournalWait.NotesLimit)
                    {
                        // Only this day is capped, so a later day's entries still get their turn.
                        capped.Add(entry.Day);
                        // Unlike the break below, the batch goes on, so only this day is capped
                        // for the rest of it.
                        _blockedUntil = Now() + BlockedRetry;
                        continue;
                    }
                    // Offline retries on the next turn. Anything else is about the account,
                    // which nothing on the device changes between turns, so the book stops
                    // asking for a while.
                    if (wait != JournalWait.Offline) _blockedUntil = Now() + BlockedRetry;
                    // The outbox is read again, so entries still waiting behind this one are
                    // reported with the same wait. Entries already sent are gone from it.
                    foreach (var rest in JournalOutbox.Load().SkipWhile(e => e.ClientId != entry.ClientId).Skip(1))
                    {
                        if (AccountStamp.Belongs(rest.Account, account)) results.Add(new JournalResult(rest, false, wait));
                    }
                    // An outage or account problem stops the whole batch, because every later send
                    // would get the same answer.
                    break;
                }
                // Removed only after the server has accepted the entry. A crash between the two
                // can therefore resend it; on creation the ClientId goes with the request.
                JournalOutbox.Remove(entry.ClientId);
                VoiceLog.Write($"journal entry added{(added.CreatedNote ? " (new day)" : "")} chars={entry.Text.Length}");
                results.Add(new JournalResult(entry, true, JournalWait.Offline, added));
            }
            // The back-off is cleared only when nothing in the batch is still waiting. An empty
            // batch also counts as clean.
            if (results.All(r => r.Added || r.Wait == JournalWait.Refused)) _blockedUntil = default;
            return results;
        }
        finally
        {
            _flush.Release();
        }
    }

    private async Task<JournalAdded> AddAsync(JournalEntry entry, CancellationToken ct)
    {
        // A 404 means the cached note is gone, so the entry is retried once against a
        // fresh lookup.
        for (var attempt = 0; ; attempt++)
        {
            var noteId = await DayNoteAsync(entry.Day, ct).ConfigureAwait(false);
            if (noteId == null)
            {
                // No day note yet: this entry's block starts one.
                var created = JournalDay.FirstBlock(entry.Heading, entry.Text);
                var newId = await _api.CreateDayAsync(entry.Day, created, entry.ClientId, ct).ConfigureAwait(false);
                // The new id is cached at once, so a later entry for the same day in this batch
                // appends instead of creating a second note.
                _days[entry.Day] = newId;
                return new JournalAdded(newId, created, true);
            }
            var appended = JournalDay.NextBlock(entry.Heading, entry.Text);
            try
            {
                await _api.AppendAsync(noteId.Value, appended, ct).ConfigureAwait(false);
                return new JournalAdded(noteId.Value, appended, false);
            }
            catch (MelveLiaApiException ex) when (ex.Status == 404 && attempt == 0)
            {
                _days.Remove(entry.Day);
            }
        }
    }

    private async Task<long?> DayNoteAsync(string day, CancellationToken ct)
    {
        // Absence is not cached. A day without a note is looked up on every attempt until a note
        // is created.
        if (_days.TryGetValue(day, out var cached)) return cached;
        var found = await _api.FindDayAsync(day, ct).ConfigureAwait(false);
        if (found.HasValue) _days[day] = found.Value;
        return found;
    }

    /// <summary>
    /// Take one entry back out of its day's note, after the listener undid it: its block is
    /// cut out, or, when the note was created for that entry and nothing else has been
    /// written into it since, the whole note is deleted, so a cancelled entry leaves no
    /// empty day behind. A note that has moved on from the recorded block is left alone,
    /// and so is a note already gone: either way there is nothing of the entry to take back.
    /// </summary>
    public async Task<bool> UndoAsync(JournalAdded placed, CancellationToken ct = default)
    {
        // Undo holds the same semaphore as a flush, so it never runs between a flush's lookup and
        // its write to the same note.
        await _flush.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            try
            {
                var remaining = await _api.RemoveAsync(placed.NoteId, placed.Block, ct).ConfigureAwait(false);
                // The note is deleted only when it was made for this entry and the removal left
                // nothing but whitespace.
                if (placed.CreatedNote && remaining is not null && string.IsNullOrWhiteSpace(remaining))
                {
                    try
                    {
                        await _api.DeleteAsync(placed.NoteId, ct).ConfigureAwait(false);
                        // The id now names a note that does not exist: clearing the cache
                        // line means the next entry for that day looks up instead of 404ing.
                        foreach (var day in _days.Where(d => d.Value == placed.NoteId).Select(d => d.Key).ToList())
                            _days.Remove(day);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                    {
                        // An empty note is harmless; what matters is that the entry's text
                        // is gone, and it is.
                        VoiceLog.Write($"journal empty day not deleted {Describe(ex)}");
                    }
                }
                VoiceLog.Write($"journal entry undone{(placed.CreatedNote ? " (new day)" : "")}");
                return true;
            }
            catch (MelveLiaApiException ex) when (ex.Status is 400 or 404)
            {
                VoiceLog.Write($"journal undo refused {Describe(ex)}");
                return false;
            }
        }
        finally
        {
            _flush.Release();
        }
    }

    /// <summary>What is worth doing about a send that did not land, from its type alone.</summary>
    internal static JournalWait WaitFor(Exception ex) => ex switch
    {
        MelveLiaAuthException a when a.ReconnectNeeded => JournalWait.Reconnect,
        MelveLiaAuthException => OAuthSessionStore.Load(VoicePaths.MelveLiaSessionFile) != null ? JournalWait.Offline : JournalWait.SignedOut,
        MelveLiaApiException { Status: 402, Code: "tier_limit" } => JournalWait.NotesLimit,
        MelveLiaApiException { Status: 402 } => JournalWait.NoNotes,
        MelveLiaApiException { Status: 403 } => JournalWait.Reconnect,
        MelveLiaApiException when CaptureOutbox.IsRetryable(ex, default) => JournalWait.Offline,
        MelveLiaApiException => JournalWait.Refused,
        _ => JournalWait.Offline
    };

    private static string Describe(Exception ex) => ex is MelveLiaApiException api
        ? $"{api.Status} {api.Code}"
        : ex.GetType().Name;
}
