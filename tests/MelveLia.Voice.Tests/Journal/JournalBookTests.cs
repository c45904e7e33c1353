/*
 * Queues spoken entries in the outbox, flushes them into the test server's notes and undoes them.
 * It also maps each error the server can answer with to the reason an entry waits.
 */
using MelveLia.Voice.Core.Capture;
using MelveLia.Voice.Core.Journal;
using MelveLia.Voice.Core.OAuth;

namespace MelveLia.Voice.Tests;

[Collection(MelveLiaCollection.Name)]
public class JournalBookTests
{
    [Fact]
    public async Task ASpokenEntryGoesIntoTodaysNoteAndUndoTakesItOut()
    {
        using var rig = new MelveLiaRig();
        await rig.ConnectAsync();
        var book = new JournalBook(new JournalClient(rig.Account));
        var at = DateTimeOffset.Now;

        Assert.True(JournalOutbox.Enqueue(JournalEntry.Spoken("Walked the dog.", at)));
        // A forced flush returns one result per queued entry, and Placed says where that entry
        // went.
        var first = Assert.Single(await book.FlushAsync(force: true)).Placed!;
        JournalOutbox.Enqueue(JournalEntry.Spoken("Read a chapter.", at.AddMinutes(5)));
        var second = Assert.Single(await book.FlushAsync(force: true)).Placed!;

        // The day's first entry creates the dated note in the journal folder; the second appends
        // to it, so the content is both blocks in order.
        Assert.Equal((true, false), (first.CreatedNote, second.CreatedNote));
        Assert.Empty(JournalOutbox.Load());
        var note = Assert.Single(rig.Server.Notes);
        Assert.Equal((JournalDay.Title(at), JournalDay.Folder, first.Block + second.Block), (note.Title, note.Folder, note.Content));
        // Undoing the second entry removes just its block.
        Assert.True(await book.UndoAsync(second));
        Assert.Equal(first.Block, note.Content);
        // The note made for the first entry goes with it.
        Assert.True(await book.UndoAsync(first));
        Assert.Empty(rig.Server.Notes);
    }

    /// <summary>
    /// A 402 with tier_limit means the notes limit, and any other 402 means no notes at all. A 403,
    /// or an auth error asking for a reconnect, means Reconnect; other auth errors mean SignedOut.
    /// 429, 503 and network failures mean Offline; 400 and 404 mean Refused.
    /// </summary>
    public static TheoryData<Exception, JournalWait> Answers => new()
    {
        { new MelveLiaApiException(402, "tier_limit", ""), JournalWait.NotesLimit },
        { new MelveLiaApiException(402, "", ""), JournalWait.NoNotes },
        { new MelveLiaApiException(403, "", ""), JournalWait.Reconnect },
        { new MelveLiaAuthException("", reconnectNeeded: true), JournalWait.Reconnect },
        { new MelveLiaAuthException(""), JournalWait.SignedOut },
        { new MelveLiaApiException(429, "", ""), JournalWait.Offline },
        { new MelveLiaApiException(503, "", ""), JournalWait.Offline },
        { new HttpRequestException(), JournalWait.Offline },
        { new MelveLiaApiException(400, "", ""), JournalWait.Refused },
        { new MelveLiaApiException(404, "", ""), JournalWait.Refused },
    };

    [Theory]
    [MemberData(nameof(Answers))]
    public void EachAnswerSaysWhyTheEntryWaits(Exception answer, JournalWait wait)
    {
        using var rig = new MelveLiaRig();
        Assert.Equal(wait, JournalBook.WaitFor(answer));
    }
}
