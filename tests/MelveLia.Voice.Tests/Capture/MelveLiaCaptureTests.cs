/*
 * Runs spoken task capture against the rig's in-process server. A phrase loses its prefix, becomes
 * a draft built against the account's lists and tags, and is created or archived through
 * MelveLiaTaskClient. A failed create can be parked in CaptureOutbox, whose flush sends, drops or
 * keeps each entry for the signed-in account only. The clock is fixed, so relative days resolve to
 * known due dates.
 */
using MelveLia.Voice.Core.Capture;
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.History;
using MelveLia.Voice.Core.OAuth;

namespace MelveLia.Voice.Tests;

[Collection(MelveLiaCollection.Name)]
public class MelveLiaCaptureTests
{
    /// <summary>
    /// Morning time, so "tomorrow at 3 pm" is the next calendar day at 15:00.
    /// </summary>
    private static readonly DateTime Now = new(2026, 3, 10, 9, 0, 0);

    private static async Task<CaptureDraft> DraftAsync(MelveLiaRig rig, MelveLiaTaskClient client, string spoken)
    {
        // The catalog is loaded first because Build matches spoken list and tag names against
        // client.Lists and client.Tags.
        await client.EnsureCatalogAsync();
        return CapturePipeline.Build(CapturePipeline.StripCapturePrefix(spoken), new VoiceConfig(), Now, [],
            client.Lists, client.Tags, rig.Account.Snapshot().State);
    }

    [Fact]
    public async Task ASpokenTaskLandsInItsListWithDuePriorityAndTagsAndUndoArchivesIt()
    {
        using var rig = new MelveLiaRig();
        var errands = rig.Server.AddList("Errands");
        var health = rig.Server.AddTag("health");
        await rig.ConnectAsync();
        var client = new MelveLiaTaskClient(rig.Account);

        var draft = await DraftAsync(rig, client, "MelveLia task call the dentist tomorrow at 3 pm high priority tag health on my errands list");
        var created = await client.CreateAsync(draft);

        var item = Assert.Single(rig.Server.Items);
        Assert.Equal(created.Id, item.Id);
        // The title is capitalized with the command words removed, high priority maps to 3, list
        // and tag resolve to the server's ids, and the due time carries no offset.
        Assert.Equal(("Call the dentist", errands, "2026-03-11T15:00", 3), (item.Title, item.ListId, item.DueDate, item.Priority));
        Assert.Equal([health], item.TagIds);

        await client.ArchiveAsync(created.Id);
        Assert.True(item.Archived);
    }

    [Fact]
    public async Task AnEarlierToAndATimeWithoutAColonStayInTheTitleAndTheDueTime()
    {
        using var rig = new MelveLiaRig();
        var errands = rig.Server.AddList("Errands");
        await rig.ConnectAsync();
        var client = new MelveLiaTaskClient(rig.Account);

        // The "to" in "to the post office" stays in the title, and 1430 is read as 14:30.
        var draft = await DraftAsync(rig, client, "MelveLia task take the parcel to the post office tomorrow at 1430 on my errands list");

        Assert.Equal(("Take the parcel to the post office", errands, "2026-03-11T14:30"), (draft.Title, draft.ListId, draft.DueDate));
    }

    [Fact]
    public async Task AnUnreachableServerLeavesTheTaskInTheOutboxUntilAFlush()
    {
        using var rig = new MelveLiaRig();
        await rig.ConnectAsync();
        var client = new MelveLiaTaskClient(rig.Account);
        var draft = await DraftAsync(rig, client, "MelveLia task buy stamps");
        rig.Server.Unreachable = true;

        // A transport failure is retryable, so the draft is parked; while the server is down the
        // flush leaves it waiting, the third count.
        var down = await Assert.ThrowsAsync<HttpRequestException>(() => client.CreateAsync(draft));
        Assert.True(CaptureOutbox.IsRetryable(down));
        Assert.True(CaptureOutbox.Enqueue(draft));
        Assert.Equal(new OutboxFlushResult(0, 0, 1, false), await CaptureOutbox.FlushAsync(client));
        rig.Server.Unreachable = false;

        // Once reachable, the flush sends it, and the created item keeps the draft's ClientId.
        Assert.Equal(new OutboxFlushResult(1, 0, 0, false), await CaptureOutbox.FlushAsync(client));
        Assert.Equal((draft.ClientId, "Buy stamps"), (rig.Server.Items[0].ClientId, rig.Server.Items[0].Title));
    }

    [Fact]
    public async Task TheFreeTaskCapIsReportedAndNotRetried()
    {
        using var rig = new MelveLiaRig();
        await rig.ConnectAsync();
        rig.Server.TaskCap = 0;
        var client = new MelveLiaTaskClient(rig.Account);
        var draft = await DraftAsync(rig, client, "MelveLia task renew the passport");

        // The cap comes back as HTTP 402, which isn't retryable and maps to TaskCapReason.
        var cap = await Assert.ThrowsAsync<MelveLiaApiException>(() => client.CreateAsync(draft));
        Assert.Equal((402, false, CaptureOutbox.TaskCapReason),
            (cap.Status, CaptureOutbox.IsRetryable(cap), CaptureOutbox.FailureReason(cap)));
        // One parked before the cap was known is dropped by the flush, noted on its take, and not asked again.
        HistoryStore.Append(new HistoryEntry { Text = draft.Title, RawText = draft.Raw, Timestamp = DateTimeOffset.Now }, force: true);
        CaptureOutbox.Enqueue(draft);
        // A parked draft hitting the cap is dropped, the second count, and its take is marked
        // not_added. The next flush sends nothing, so the server saw two creates: the direct one
        // and this one.
        Assert.Equal(new OutboxFlushResult(0, 1, 0, false), await CaptureOutbox.FlushAsync(client));
        await CaptureOutbox.FlushAsync(client);
        Assert.Equal(2, rig.Server.ItemCreates);
        var take = Assert.Single(HistoryStore.Load());
        Assert.Equal(("not_added", CaptureOutbox.TaskCapReason), (take.CaptureStatus, take.CaptureReason));
    }

    [Fact]
    public async Task TheOutboxSendsAndDeletesOnlyTheSignedInAccountsTasks()
    {
        using var rig = new MelveLiaRig();
        AccountStamp Stamp(string origin, long id) => new() { Origin = origin, UserId = id, Email = id + "@example.com" };
        var a = Stamp(SiteOrigin.Production, 1);
        var b = Stamp(SiteOrigin.Production, 2);
        // The same user id on another origin counts as a different account.
        var bElsewhere = Stamp(SiteOrigin.Staging, 2);
        CaptureOutbox.Enqueue(new CaptureDraft { Title = "a's" }, a);
        CaptureOutbox.Enqueue(new CaptureDraft { Title = "b's" }, b);
        // A null stamp parks the draft unclaimed.
        CaptureOutbox.Enqueue(new CaptureDraft { Title = "unclaimed" }, null!);

        // Claiming gives the unclaimed draft to b, leaving b with two.
        Assert.Equal(2, CaptureOutbox.ClaimWaiting(b));
        var sent = new List<string>();
        Task<CreatedTask> Create(CaptureDraft d, CancellationToken _)
        {
            sent.Add(d.Title);
            return Task.FromResult(new CreatedTask(1, 0, d.Title));
        }
        // Flushing as staging b sends nothing and leaves all three; flushing as a sends only a's
        // draft.
        Assert.Equal(new OutboxFlushResult(0, 0, 3, false), await CaptureOutbox.FlushAsync(Create, default, () => bElsewhere));
        Assert.Equal(new OutboxFlushResult(1, 0, 2, false), await CaptureOutbox.FlushAsync(Create, default, () => a));
        Assert.Equal(["a's"], sent);
        // Deletion is scoped the same way: nothing for staging b, both of b's for b, after which
        // the outbox is empty.
        Assert.Equal(0, CaptureOutbox.DeleteWaiting(bElsewhere));
        Assert.Equal(2, CaptureOutbox.DeleteWaiting(b));
        Assert.Empty(CaptureOutbox.Load());
    }
}
