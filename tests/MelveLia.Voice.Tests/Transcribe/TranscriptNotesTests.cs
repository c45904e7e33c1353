/*
 * Runs TranscriptNotes against the MelveLiaRig server. It creates a note, attaches a recording,
 * and renames the note, then checks the server's note has the new title, the transcript folder,
 * the content and the attachment. A deletion made on the server shows up in DeletedIdsAsync, and
 * renaming the deleted note fails with status 404.
 */
using MelveLia.Voice.Core.Capture;
using MelveLia.Voice.Core.Transcribe;

namespace MelveLia.Voice.Tests;

[Collection(MelveLiaCollection.Name)]
public class TranscriptNotesTests
{
    [Fact]
    public async Task ANoteIsCreatedGivenItsRecordingRenamedAndSeenDeletedElsewhere()
    {
        using var rig = new MelveLiaRig();
        // Connecting first is what makes SignedIn true for the new TranscriptNotes.
        await rig.ConnectAsync();
        ITranscriptNotesApi notes = new TranscriptNotes(rig.Account);
        Assert.True(notes.SignedIn);

        var id = await notes.CreateAsync("Standup", "**Sam:** Hello.\n", "voice_t1", default);
        // A GUID makes the temp file name unique, and AttachAsync is expected to return that bare
        // file name.
        var audio = Path.Combine(Path.GetTempPath(), "standup-" + Guid.NewGuid().ToString("N") + ".m4a");
        await File.WriteAllBytesAsync(audio, new byte[64]);
        try
        {
            Assert.Equal(Path.GetFileName(audio), await notes.AttachAsync(id, audio, default));
        }
        finally
        {
            // The temp file is removed even when the attach assertion fails.
            File.Delete(audio);
        }
        await notes.RenameAsync(id, "Monday standup", default);
        var note = Assert.Single(rig.Server.Notes);
        Assert.Equal(("Monday standup", TranscriptNotes.Folder, "**Sam:** Hello.\n"), (note.Title, note.Folder, note.Content));
        Assert.Equal([Path.GetFileName(audio)], note.Attachments);

        // Nothing counts as deleted until the server drops the note.
        Assert.Empty(await notes.DeletedIdsAsync(default));
        rig.Server.DeleteNote(id);
        Assert.Equal([id], await notes.DeletedIdsAsync(default));
        var gone = await Assert.ThrowsAsync<MelveLiaApiException>(() => notes.RenameAsync(id, "Late", default));
        Assert.Equal(404, gone.Status);
    }
}
