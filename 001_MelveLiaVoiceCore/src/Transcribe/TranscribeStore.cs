using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

using MelveLia.Voice.Core.Config;

using MelveLia.Voice.Core.OAuth;

namespace MelveLia.Voice.Core.Transcribe;

/// <summary>
/// The transcribe tool's own file of jobs, separate from the recorder's <c>recordings.json</c>.
/// </summary>
public static class TranscribeStore
{
    /// <summary>
    /// One lock for the job list and the transcript files, so a read-change-write of the list is
    /// never interleaved within this process.
    /// </summary>
    private static readonly object Gate = new();

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private static readonly JsonStore<TranscribeJobList> Jobs =
        new(() => Path.Combine(Dir, "jobs.json"), Json, "transcribe jobs", null, false);

    public static string Dir => Path.Combine(VoicePaths.Root, "transcribe");

    // One file per job, named after its id: transcripts would make every save of the list
    // pointlessly big, and a transcript is written whole, so nothing here is read-modify-write.
    private static string TranscriptPath(string id) => Path.Combine(Dir, id + ".json");

    public static List<TranscribeJob> Load()
    {
        // Copies, so a caller editing what it got back cannot change the cached list without a
        // write.
        lock (Gate) return [.. Jobs.Read().Jobs.Select(j => j.Copy())];
    }

    /// <summary>Adds the job; false when one with the same id is already there, which is then given back.</summary>
    public static (TranscribeJob Job, bool Added) Add(TranscribeJob job)
    {
        lock (Gate)
        {
            var list = Jobs.Read();
            var existing = list.Jobs.FirstOrDefault(j => j.Id == job.Id);
            // The stored job is given back, not the one passed in, so the caller sees what was
            // already there.
            if (existing is not null) return (existing.Copy(), false);

            // A copy goes into the list, so the caller's instance stays detached from it.
            list.Jobs.Add(job.Copy());
            // The first job is the first write into the store's own folder.
            Directory.CreateDirectory(Dir);
            Jobs.Write(list);
            return (job, true);
        }
    }

    public static TranscribeJob? Update(string id, Action<TranscribeJob> change)
    {
        lock (Gate)
        {
            var list = Jobs.Read();
            var job = list.Jobs.FirstOrDefault(j => j.Id == id);
            if (job is null) return null;

            // The change runs inside the lock on the live entry; it should not call back into this
            // store.
            change(job);
            Jobs.Write(list);
            return job.Copy();
        }
    }

    /// <summary>Clears the attention marker; idempotent.</summary>
    public static void MarkViewed(string id)
    {
        lock (Gate)
        {
            var list = Jobs.Read();
            var job = list.Jobs.FirstOrDefault(j => j.Id == id);
            // Skips the write when the job is gone or already viewed, which keeps repeat calls
            // free.
            if (job is not { IsNew: true }) return;

            job.IsNew = false;
            Jobs.Write(list);
        }
    }

    /// <summary>Removes the job and gives it back, so the caller can undo by handing it back to <see cref="Restore"/>.</summary>
    public static TranscribeJob? Remove(string id)
    {
        lock (Gate)
        {
            var list = Jobs.Read();
            var index = list.Jobs.FindIndex(j => j.Id == id);
            if (index < 0) return null;

            var job = list.Jobs[index];
            list.Jobs.RemoveAt(index);
            Jobs.Write(list);
            return job.Copy();
        }
    }

    /// <summary>Puts a removed job back where it was; a no-op if something else has since taken that id.</summary>
    public static void Restore(TranscribeJob job, int index)
    {
        lock (Gate)
        {
            var list = Jobs.Read();
            if (list.Jobs.Any(j => j.Id == job.Id)) return;

            // Clamped so an index from a longer list still lands, e.g. index 7 into 3 jobs goes at
            // the end.
            list.Jobs.Insert(Math.Clamp(index, 0, list.Jobs.Count), job.Copy());
            Jobs.Write(list);
        }
    }

    /// <summary>Deletes a job's transcript, unless the job's back or never left.</summary>
    public static void Purge(string id)
    {
        lock (Gate)
        {
            // Checked under the lock so a job restored after removal keeps its transcript.
            if (Jobs.Read().Jobs.Any(j => j.Id == id)) return;
            try { File.Delete(TranscriptPath(id)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { VoiceLog.Write("transcript purge", ex); }
        }
    }

    public static Transcript? Transcript(string id)
    {
        var path = TranscriptPath(id);
        lock (Gate)
        {
            // A missing transcript gives null without logging; only a failed read is logged.
            if (!File.Exists(path)) return null;
            try { return JsonSerializer.Deserialize<Transcript>(File.ReadAllText(path), Json); }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                VoiceLog.Write("transcript read", ex);
                return null;
            }
        }
    }

    /// <summary>
    /// When the transcript was last written — what a cached note is compared against, since an
    /// edit is saved as fresh words and has to be pushed like a new transcript.
    /// </summary>
    public static DateTime TranscriptStamp(string id) => File.GetLastWriteTimeUtc(TranscriptPath(id));

    /// <summary>
    /// The whole transcript is written at once; there is no partial update.
    /// </summary>
    public static void SaveTranscript(string id, Transcript transcript)
    {
        lock (Gate) JsonStore.Write(TranscriptPath(id), transcript, Json, false);
    }

    /// <summary>
    /// What identifies a recording from one run to the next: a hash of its content, not its path,
    /// so the same file found under another path keeps its id.
    /// </summary>
    public static string IdOf(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // 32 hex characters, the first 128 bits of the SHA-256; reading with ReadWrite sharing
        // lets the recorder keep the file open.
        return Convert.ToHexStringLower(SHA256.HashData(stream))[..32];
    }
}
