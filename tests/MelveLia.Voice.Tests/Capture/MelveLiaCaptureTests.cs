using MelveLia.Voice.Core.Capture;
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.OAuth;

namespace MelveLia.Voice.Tests;

[Collection(MelveLiaCollection.Name)]
public class MelveLiaCaptureTests
{
    private static readonly DateTime Now = new(2026, 3, 10, 9, 0, 0);

    private static async Task<CaptureDraft> DraftAsync(MelveLiaRig rig, MelveLiaTaskClient client, string spoken)
    {
        await client.EnsureCatalogAsync();
        return CapturePipeline.Build(CapturePipeline.StripCapturePrefix(spoken), new VoiceConfig(), Now, [],
            client.Lists, client.Tags, rig.Account.Snapshot().State);
    }

    [Fact]
    public async Task ASpokenTaskLandsInItsListWithDuePriorityAndTags()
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
        Assert.Equal(("Call the dentist", errands, "2026-03-11T15:00", 3), (item.Title, item.ListId, item.DueDate, item.Priority));
        Assert.Equal([health], item.TagIds);
    }
}
