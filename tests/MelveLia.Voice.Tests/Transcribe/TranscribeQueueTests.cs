/*
 * Drives TranscribeQueue end to end with a test engine, labeller and notes API. A queued Opus file
 * is transcribed, titled, saved as a note, searched, edited, renamed, redated, removed and
 * restored. Other tests show that a pass pauses while dictation is active, and that a failed save
 * either waits for a retry or is announced through NoteRefused. Each instance points VoicePaths at
 * a fresh temp root, so TranscribeStore sees only that test's jobs, and Until polls the store
 * because the queue works in the background.
 */
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.Transcribe;

namespace MelveLia.Voice.Tests;

[Collection("VoicePaths")]
public class TranscribeQueueTests
{
    private readonly string _root = Directory.CreateTempSubdirectory("voice-transcribe").FullName;

    public TranscribeQueueTests() => VoicePaths.SetRootForTests(_root);

    /// <summary>
    /// Returns fixed transcript and title text. Held counts Hold calls with Interlocked because the
    /// queue calls it from its own work, and the returned MemoryStream only serves as the
    /// IDisposable.
    /// </summary>
    private sealed class Engine : ITranscribeEngine
    {
        public bool IsDictating { get; set; }
        public int Held;
        public Task<string> TranscribeAsync(float[] samples16k, CancellationToken ct) => Task.FromResult("hello from the test");
        public IDisposable Hold() { Interlocked.Increment(ref Held); return new MemoryStream(); }
        public Task<string> TitleAsync(string spoken, CancellationToken ct) => Task.FromResult("Test greeting");
    }

    /// <summary>
    /// Returns no speaker turns, so the transcript has no labelled speakers from this labeller.
    /// </summary>
    private sealed class Labeller : ISpeakerLabeller
    {
        public Task<IReadOnlyList<SpeakerTurn>> LabelAsync(float[] samples16k, IReadOnlyList<SpeechSpan> speech,
            Action<int, int> progress, CancellationToken ct) => Task.FromResult<IReadOnlyList<SpeakerTurn>>([]);
    }

    /// <summary>
    /// Records created notes and rename/replace calls. When Fail is set, CreateAsync, RenameAsync
    /// and ReplaceAsync throw it.
    /// </summary>
    internal sealed class Notes : ITranscriptNotesApi
    {
        public List<(string Title, string Content)> Created { get; } = [];
        public List<string> Calls { get; } = [];
        public Exception? Fail { get; set; }
        public bool SignedIn { get; set; } = true;

        public Task<long> CreateAsync(string title, string content, string clientId, CancellationToken ct)
        {
            if (Fail is { } f) throw f;
            Created.Add((title, content));
            // The first note gets id 42 (41 plus a count of 1), which is the id the expected call
            // strings name.
            return Task.FromResult(41L + Created.Count);
        }
        public Task<string> AttachAsync(long noteId, string filePath, CancellationToken ct) => Task.FromResult("a.opus");
        public Task AppendAsync(long noteId, string block, CancellationToken ct) => Task.CompletedTask;
        public Task ReplaceAsync(long noteId, string old, string replacement, CancellationToken ct) => Record($"replace {noteId} {old} => {replacement}");
        public Task RenameAsync(long noteId, string title, CancellationToken ct) => Record($"rename {noteId} {title}");
        public Task DeleteAsync(long noteId, CancellationToken ct) => Task.CompletedTask;
        public Task<IReadOnlySet<long>> DeletedIdsAsync(CancellationToken ct) => Task.FromResult<IReadOnlySet<long>>(new HashSet<long>());
        public string OpenUrl(long noteId) => "";
        private Task Record(string call) { if (Fail is { } f) throw f; Calls.Add(call); return Task.CompletedTask; }
    }

    /// <summary>
    /// Polls every 50 ms up to 600 times, about 30 s, then asserts, so a condition that never comes
    /// fails the test instead of hanging it.
    /// </summary>
    internal static void Until(Func<bool> done)
    {
        for (var i = 0; i < 600 && !done(); i++) Thread.Sleep(50);
        Assert.True(done());
    }

    private (TranscribeQueue Queue, string Id) Queued(Engine engine, Notes notes)
    {
        // The date in this name becomes RecordedAt, which is 2024-03-05 09:30 local time.
        var path = Path.Combine(_root, "standup 2024-03-05 09-30.opus");
        File.Copy(AudioFileTests.Data("speech.opus"), path);
        // With a 10 ms PausePoll, a paused pass rechecks dictation quickly enough for the polling
        // tests.
        var queue = new TranscribeQueue(engine, new Labeller(), notes) { SignedInAccount = () => null, PausePoll = TimeSpan.FromMilliseconds(10) };
        queue.Start();
        // Start runs before Add, and Add returns one job per path.
        return (queue, queue.Add([path]).Single().Id);
    }

    [Fact]
    public async Task AFileIsTranscribedTitledSavedAsANoteSearchedEditedRemovedAndRestored()
    {
        var engine = new Engine();
        var notes = new Notes();
        var (queue, id) = Queued(engine, notes);
        using var _ = queue;

        // Saving is automatic by default: the note is made once the row is Done.
        Until(() => TranscribeStore.Load().Single().NoteId is not null);
        var job = TranscribeStore.Load().Single();
        // Held being 1 shows the engine was held once for the single job.
        Assert.Equal((TranscribeState.Done, "Test greeting", 1), (job.State, job.Title, engine.Held));
        Assert.InRange(job.DurationSeconds, 1.2, 1.45);
        // The name's date is read as local time, so converting back to local gives 09:30 exactly.
        Assert.Equal(new DateTime(2024, 3, 5, 9, 30, 0), job.RecordedAt.ToLocalTime().DateTime);

        // A send by hand makes no second note.
        Assert.Equal(NoteState.Saved, await queue.SendAsync(id));
        // Exactly one note exists after both the automatic save and the send by hand.
        var (title, content) = Assert.Single(notes.Created);
        Assert.Equal("Test greeting", title);
        Assert.Contains("hello from the test", content);
        // The note content begins with the recorded line, which the redate below replaces in
        // place.
        var line = QueueLine(job);
        Assert.StartsWith(line, content);

        // Search finds the job regardless of case, even though the two query words are not
        // adjacent in the transcript.
        Assert.Contains(id, new TranscriptSearch().Find(TranscribeStore.Load(), "HELLO test"));
        Assert.Empty(new TranscriptSearch().Find(TranscribeStore.Load(), "goodbye"));
        Assert.Contains("hello from the test", TranscriptText.Plain(TranscribeStore.Transcript(id)!));

        // EditLine trims the text and collapses the inner whitespace and newline into one space.
        Assert.Equal("fixed words", queue.EditLine(id, 0, "  fixed \n words ")!.Lines[0].Text);
        Assert.Equal("Ann", queue.RenameSpeaker(id, 0, "Ann")!.SpeakerName(0));
        Assert.Equal(NoteDateResult.Updated, await queue.RenameAsync(id, "Standup"));
        var moved = new DateTimeOffset(2024, 3, 4, 0, 0, 0, TimeSpan.Zero);
        Assert.Equal(NoteDateResult.Updated, await queue.SetRecordedAtAsync(id, moved, timeKnown: false));
        var movedLine = QueueLine(TranscribeStore.Load().Single());
        // The rename and the recorded-line replacement both reach note 42, in that order.
        Assert.Equal(["rename 42 Standup", $"replace 42 {line} => {movedLine}"], notes.Calls);
        // With timeKnown false, the recorded line carries the date only, with no " at " time part.
        Assert.DoesNotContain(" at ", movedLine);

        // Remove returns the job and its position, and Restore puts both back, keeping the earlier
        // transcript edits.
        var (removed, index) = queue.Remove(id)!.Value;
        Assert.Empty(TranscribeStore.Load());
        queue.Restore(removed, index);
        Assert.Equal("Standup", TranscribeStore.Load().Single().Title);
        Assert.Equal("fixed words", TranscribeStore.Transcript(id)!.Lines[0].Text);
    }

    private static string QueueLine(TranscribeJob job) => TranscribeQueue.RecordedLine(job, TranscribeStore.Transcript(job.Id)!.DurationSeconds);

    [Fact]
    public void APassWaitsPausedWhileDictating()
    {
        var engine = new Engine { IsDictating = true };
        var (queue, id) = Queued(engine, new Notes { SignedIn = false });
        using var _ = queue;
        // The job stays Waiting while IsDictating is true, and its progress reports Paused.
        Until(() => queue.ProgressOf(id).Paused);
        Assert.Equal(TranscribeState.Waiting, TranscribeStore.Load().Single().State);
        engine.IsDictating = false;
        Until(() => TranscribeStore.Load().Single().State == TranscribeState.Done);
    }

    [Theory]
    [InlineData(0, NoteState.Offline)]
    [InlineData(402, NoteState.NotesLimit)]
    public async Task ASaveThatFailsWaitsForARetryOrIsAnnounced(int status, NoteState state)
    {
        // Status 0 stands for a connection failure (HttpRequestException, expected as Offline);
        // 402 is an API refusal (expected as NotesLimit).
        var notes = new Notes
        {
            Fail = status == 0 ? new HttpRequestException("down") : new Core.Capture.MelveLiaApiException(status, "tier_limit", "limit"),
        };
        var refused = new List<NoteState>();
        var (queue, id) = Queued(new Engine(), notes);
        using var _ = queue;
        // refused collects NoteRefused events raised after this subscription.
        queue.NoteRefused += (_, s) => refused.Add(s);
        Until(() => TranscribeStore.Load().Single().NoteState == state);

        // Clearing Fail lets a retry succeed if the queue attempts one.
        notes.Fail = null;
        await queue.RetryNotesAsync();
        // Only a connection retries; the notes limit is announced and left for a send by hand.
        Assert.Equal(state == NoteState.Offline ? 1 : 0, notes.Created.Count);
        Assert.Equal(state == NoteState.Offline ? [] : [state], refused);
    }
}
