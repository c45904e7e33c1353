using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace MelveLia.Voice.Core.Transcribe;

/// <summary>
/// Transcribes files one at a time, in the order they were added, and lets
/// finished transcripts be sent to the journal.
/// </summary>
/// <remarks>
/// <para>
/// One at a time because the model already takes every core it can and two
/// copies would only fight over them.
/// </para>
/// <para>
/// DONE just means the text is there. Sending it to the journal is a second
/// step and travels with the row, so a transcript that could not reach the
/// journal is still on screen and can be sent again.
/// </para>
/// </remarks>
public sealed class TranscribeQueue : IDisposable
{
    private readonly ITranscribeEngine _engine;
    private readonly ISpeakerLabeller _speakers;
    private readonly ITranscriptNotesApi _notes;

    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _wake = new(0, int.MaxValue);
    private readonly object _gate = new();
    private CancellationTokenSource? _current;
    private string? _currentId;
    private readonly Dictionary<string, TranscribeProgress> _progress = new(StringComparer.Ordinal);

    // Recordings a remove sent to the Recycle Bin, with where they were and when they went,
    // so an undo can bring them back.
    private readonly Dictionary<string, (string Path, DateTimeOffset At)> _recycled = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Timer> _purges = new(StringComparer.Ordinal);

    // One note date or title update at a time, so two of them cannot send the same change.
    private readonly SemaphoreSlim _noteDates = new(1, 1);

    // How often a paused pass looks again, and how often the label count is asked for while
    // a pass is running.
    // internal so the tests can shorten them.
    internal TimeSpan PausePoll { get; set; } = TimeSpan.FromMilliseconds(300);
    internal TimeSpan SpeakerTick { get; set; } = TimeSpan.FromSeconds(1);

    // The clock itself.
    // internal so a test can say what time it is instead of waiting.
    internal Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.Now;

    // Whose note the transcript would become, asked afresh whenever one is made, because
    // the recording belongs to whoever is signed in while it is sent.
    internal Func<MelveLia.Voice.Core.OAuth.AccountStamp?> SignedInAccount { get; set; }
        = OAuth.AccountStamp.Current;

    // How long a removed row stays on hold so a remove can be taken back.
    internal TimeSpan PurgeAfter { get; set; } = TimeSpan.FromMinutes(2);

    // Where a file the user removed goes.
    internal Func<string, bool> CanRecycle { get; set; } = RecycleBin.CanTake;
    internal Func<string, bool> Recycle { get; set; } = RecycleBin.Send;
    internal Func<string, DateTimeOffset, bool> Unrecycle { get; set; } = RecycleBin.Restore;

    // How often, and how far apart, sending a file to the Recycle Bin is tried.
    internal const int RecycleTries = 12;
    internal TimeSpan RecycleRetry { get; set; } = TimeSpan.FromMilliseconds(250);

    public TranscribeQueue(ITranscribeEngine engine, ISpeakerLabeller? speakers = null, ITranscriptNotesApi? notes = null)
    {
        _engine = engine;
        _speakers = speakers ?? new SpeakerLabels();
        _notes = notes ?? new TranscriptNotes(null);
    }

    /// <summary>Raised when a row changes, on a background thread.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// A transcript would not become a note and staying in the list cannot fix that:
    /// the notes limit was reached or the journal refused it.
    /// </summary>
    public event EventHandler<NoteState>? NoteRefused;

    /// <summary>How far along one job is; the default when it is not being transcribed.</summary>
    public TranscribeProgress ProgressOf(string id)
    {
        lock (_gate) return _progress.TryGetValue(id, out var p) ? p : default;
    }

    /// <summary>Start working through whatever was left waiting last time.</summary>
    public void Start()
    {
        // A second call does nothing, so the loop never runs twice.
        if (_loop is not null) return;

        // A crash left these half done.
        foreach (var job in TranscribeStore.Load().Where(j => j.State == TranscribeState.Transcribing))
            TranscribeStore.Update(job.Id, j => j.State = TranscribeState.Waiting);

        // Rows from before the time and the size were shown.
        MarkUnknownTimes();
        MarkSizes();

        // The semaphore counts every Kick, so a wake-up released before the loop waits is not
        // lost.
        _loop = Task.Run(() => LoopAsync(_stop.Token));
        Kick();
    }

    /// <summary>Look again, after something was added or retried.</summary>
    public void Kick()
    {
        // A Kick that arrives after Dispose is ignored.
        try { _wake.Release(); } catch (ObjectDisposedException) { }
    }

    private Task? _loop;

    /// <summary>
    /// Add files to the list, skipping one already there.
    /// </summary>
    /// <remarks>
    /// A file is identified by <see cref="TranscribeStore.IdOf"/>, so dropping the same
    /// recording twice does not transcribe it twice and does not send it twice either.
    /// </remarks>
    public List<TranscribeJob> Add(IEnumerable<string> paths)
    {
        var added = new List<TranscribeJob>();

        foreach (var path in Expand(paths))
        {
            string id;
            try
            {
                // A file can disappear between being offered and being handled,
                // and a dropped folder can be full of things that cannot be read.
                // One bad path does not take the rest of the drop down with it.
                id = TranscribeStore.IdOf(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                VoiceLog.Write("transcribe add unreadable", ex);
                continue;
            }

            // Adding a recording that is already on the list keeps its row and its
            // transcript. A failed one is queued again from the path just given.
            //
            // A known recording whose old path no longer exists takes the new path,
            // because a row pointing at nothing cannot be sent or retried. One whose
            // old path still exists keeps it.
            var when = RecordedAt.Of(path);
            // When the id is already known, TranscribeStore.Add returns the existing row, so the
            // values built here only take effect for a new row.
            var (job, isNew) = TranscribeStore.Add(new TranscribeJob
            {
                Id = id,
                Path = path,
                Name = System.IO.Path.GetFileName(path),
                AddedAt = Now(),
                RecordedAt = when.When,
                RecordedAtSource = when.Source,
                TimeUnknown = !when.Precise,
                SizeBytes = SizeOf(path),
                State = TranscribeState.Waiting,
            });
            // A failed row is queued again from the path just given. A row in any other state is
            // not queued again.
            if (!isNew && job.State == TranscribeState.Failed)
            {
                job = TranscribeStore.Update(id, j =>
                {
                    j.Path = path;
                    j.SizeBytes = SizeOf(path) ?? j.SizeBytes;
                    j.State = TranscribeState.Waiting;
                    j.Failure = TranscribeFailure.None;
                }) ?? job;
            }
            else if (!isNew
                && !string.Equals(job.Path, path, StringComparison.OrdinalIgnoreCase)
                && !File.Exists(job.Path))
            {
                job = TranscribeStore.Update(id, j =>
                {
                    j.Path = path;
                    j.SizeBytes = SizeOf(path) ?? j.SizeBytes;
                }) ?? job;
            }

            VoiceLog.Write($"transcribe add {(isNew ? "new" : "known")} ext={System.IO.Path.GetExtension(path).ToLowerInvariant()}");
            added.Add(job);
        }

        Raise();
        Kick();
        return added;
    }

    /// <summary>Eligible audio in the files and folders dragged in, in a stable order.</summary>
    internal static IEnumerable<string> Expand(IEnumerable<string> paths)
    {
        foreach (var raw in paths)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            // Surrounding quotes are stripped, for paths pasted with quotes around them.
            var path = raw.Trim().Trim('"');

            if (Directory.Exists(path))
            {
                string[] children;
                try { children = Directory.GetFiles(path); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    VoiceLog.Write("transcribe folder unreadable", ex);
                    continue;
                }

                // One folder takes its recognised audio and nothing else; its
                // subfolders are skipped, because a drag is one level.
                foreach (var child in children
                    .Where(AudioFile.IsAudio)
                    .Order(StringComparer.OrdinalIgnoreCase))
                    yield return child;
                continue;
            }

            // A path that is neither a folder nor an existing audio file is dropped without a log.
            if (File.Exists(path) && AudioFile.IsAudio(path)) yield return path;
        }
    }

    /// <summary>Transcribe a recording again; the text it replaces is overwritten.</summary>
    public void Retry(string id)
    {
        TranscribeStore.Update(id, j =>
        {
            // When the file cannot be reached the last known size is kept.
            j.SizeBytes = SizeOf(j.Path) ?? j.SizeBytes;
            j.State = TranscribeState.Waiting;
            j.Failure = TranscribeFailure.None;
        });
        Raise();
        Kick();
    }

    /// <summary>How big a file is, when it can be reached at all.</summary>
    internal static long? SizeOf(string path)
    {
        try
        {
            return new FileInfo(path).Length;
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Remove a job, with the index where it was, cancelling it if it is the one being
    /// transcribed right now.
    /// </summary>
    public (TranscribeJob Job, int Index)? Remove(string id)
    {
        var index = TranscribeStore.Load().FindIndex(j => j.Id == id);

        // The cancel happens under the lock, so it cannot reach the next job's token after the
        // loop has moved on.
        lock (_gate)
            if (_currentId == id) _current?.Cancel();

        // The row leaves the store only after the cancel. Otherwise the run could finish and write
        // Done to a row that is being removed.
        var removed = TranscribeStore.Remove(id);
        // The purge is timed only when something was actually removed, so a second remove of the
        // same id cannot start another undo window.
        if (removed is not null) SchedulePurge(id);

        Raise();
        return removed is null ? null : (removed, index);
    }

    /// <summary>
    /// Purge what was removed after a short wait that an undo can still use.
    /// </summary>
    private void SchedulePurge(string id)
    {
        lock (_gate)
        {
            // The old timer is disposed before a new one replaces it, so a repeated remove never
            // leaves two timers purging the same id.
            if (_purges.Remove(id, out var old)) old.Dispose();
            _purges[id] = new Timer(_ => Purge(id), null, PurgeAfter, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>Put a removed row back, where it was.</summary>
    public bool Restore(TranscribeJob job, int index)
    {
        bool recycled;
        (string Path, DateTimeOffset At) where;
        lock (_gate)
        {
            // Taking the entry out and stopping the timer under one lock means the purge cannot
            // run between them and throw away what is being restored.
            recycled = _recycled.Remove(job.Id, out where);
            if (_purges.Remove(job.Id, out var timer)) timer.Dispose();
        }

        // Only a recording that actually went to the Recycle Bin is taken back out.
        var ok = true;
        if (recycled)
        {
            // A failed take-back out of the Recycle Bin still restores the row; the result is only
            // handed back to the caller.
            ok = Unrecycle(where.Path, where.At);
            VoiceLog.Write($"transcribe file restored={ok}");
        }

        // A job that was taken off while it was running comes back Waiting, so the
        // runner picks it up again.
        if (job.State == TranscribeState.Transcribing) job.State = TranscribeState.Waiting;

        TranscribeStore.Restore(job, index);
        Raise();
        Kick();
        return ok;
    }

    /// <summary>Remove a row and send its recording to the Recycle Bin in one step.</summary>
    public async Task<(TranscribeJob Job, int Index, bool Recycled)?> RemoveAndDeleteAsync(string id)
    {
        var removed = Remove(id);
        if (removed is not { } pair) return null;

        var path = pair.Job.Path;

        // The recording goes to the Recycle Bin rather than being deleted, so the
        // remove can be undone like any other file.
        var recycled = false;
        if (CanRecycle(path))
        {
            var at = Now();

            // Something else can hold the file open for a moment, so sending it is
            // retried a few times before giving up.
            var tries = 1;
            while (true)
            {
                recycled = await Task.Run(() => Recycle(path)).ConfigureAwait(false);
                // The loop stops on success, after RecycleTries attempts, or once the file is
                // gone. With 12 tries and 250 ms between them it gives up after about 2.75 s.
                if (recycled || tries == RecycleTries || !File.Exists(path)) break;
                await Task.Delay(RecycleRetry).ConfigureAwait(false);
                tries++;
            }

            if (recycled)
                lock (_gate) _recycled[id] = (path, at);
        }

        VoiceLog.Write($"transcribe remove and delete recycled={recycled}");
        return (pair.Job, pair.Index, recycled);
    }

    /// <summary>
    /// Drop what is kept of a removed job once its undo has run out.
    /// </summary>
    public void Purge(string id)
    {
        lock (_gate)
        {
            // both things this is waiting on are gone now
            _recycled.Remove(id);
            if (_purges.Remove(id, out var timer)) timer.Dispose();
        }

        try
        {
            // It may have been put back faster than this ran.
            if (TranscribeStore.Load().Any(j => j.Id == id)) return;

            TranscribeStore.Purge(id);
        }
        catch (Exception ex)
        {
            VoiceLog.Write("transcribe purge", ex);
        }
    }

    /// <summary>Send one finished transcript to a new journal note.</summary>
    public async Task<NoteState> SendAsync(string id, CancellationToken ct = default)
    {
        var job = TranscribeStore.Load().FirstOrDefault(j => j.Id == id);
        if (job is not { State: TranscribeState.Done }) return NoteState.None;

        // Two sends of the same recording cannot end up as two notes.
        if (job.NoteId is not null) return job.NoteState;

        if (!_notes.SignedIn) return NoteState.None;

        var transcript = TranscribeStore.Transcript(id);
        if (transcript is null || transcript.IsEmpty) return NoteState.None;

        // Marked as asked for, so a send that fails now is retried later even when
        // transcripts are not saved automatically.
        job = TranscribeStore.Update(id, j => j.NoteSentByHand = true) ?? job;

        await SaveNoteAsync(job, transcript, ct).ConfigureAwait(false);

        return TranscribeStore.Load().FirstOrDefault(j => j.Id == id)?.NoteState ?? NoteState.None;
    }

    /// <summary>Whether a transcript can become a journal note at all.</summary>
    public bool SignedIn => _notes.SignedIn;

    /// <summary>
    /// Put a transcript's date, and its note's date, where the person now says they are.
    /// </summary>
    public async Task<NoteDateResult> SetRecordedAtAsync(
        string id, DateTimeOffset at, bool timeKnown, CancellationToken ct = default)
    {
        if (TranscribeStore.Update(id, j =>
        {
            j.RecordedAt = at.ToUniversalTime();
            j.RecordedAtSource = RecordedAtSource.User;
            j.TimeUnknown = !timeKnown;
            // As RenameAsync does: only a row with a note has a date to send.
            j.NoteDatePending = j.NoteId is not null;
        }) is null)
            return NoteDateResult.NoNote;

        VoiceLog.Write("transcript date set by the person" + (timeKnown ? "" : " without a time"));
        Raise();

        return await SyncNoteDateAsync(id, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Send the transcript's date to its journal note, whatever happened before.
    /// </summary>
    internal async Task<NoteDateResult> SyncNoteDateAsync(string id, CancellationToken ct = default)
    {
        await _noteDates.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            for (var pass = 0; pass < 3; pass++)
            {
                // Each pass reads the row again, because another date can be set while the
                // previous send was in flight.
                var job = TranscribeStore.Load().FirstOrDefault(j => j.Id == id);
                if (job is not { NoteId: { } noteId, NoteDatePending: true })
                    return NoteDateResult.NoNote;

                if (!_notes.SignedIn) return NoteDateResult.SignedOut;

                // The line the note holds now is sent along with the new one, so the journal can
                // find the text it replaces.
                var lineWas = job.NoteRecordedLine;
                var duration = NoteDuration(job);
                var want = RecordedLine(job, duration);

                // The note already says this.
                if (want == lineWas)
                {
                    TranscribeStore.Update(id, j => j.NoteDatePending = false);
                    return NoteDateResult.Updated;
                }

                try
                {
                    await _notes.ReplaceAsync(noteId, lineWas ?? WrittenBefore(job, duration), want, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    // A connection problem is left for the next retry; MelveLia's own
                    // answer (the note is gone or the change is refused) is not.
                    var refused = StateFor(ex);
                    VoiceLog.Write($"transcript note date not updated: {refused} {Describe(ex)}");

                    if (refused == NoteState.Offline) return NoteDateResult.Offline;
                    if (refused == NoteState.Reconnect) return NoteDateResult.Reconnect;

                    // Asking again would get the same answer every time.
                    TranscribeStore.Update(id, j => j.NoteDatePending = false);
                    if (ex is MelveLia.Voice.Core.Capture.MelveLiaApiException api && api.Status == 404)
                        await CheckNotesAsync(ct).ConfigureAwait(false);
                    return NoteDateResult.Refused;
                }

                // A date picked while this was in flight has to be sent too, so the
                // row is asked again.
                var after = TranscribeStore.Update(id, j =>
                {
                    j.NoteRecordedLine = want;
                    // Computed from the row as it is inside the update, with the duration from
                    // before the send. When a date was set during the send the line differs and
                    // the loop makes another pass; after three passes what is left stays pending.
                    j.NoteDatePending = RecordedLine(j, duration) != want;
                });
                VoiceLog.Write("transcript note date updated");

                if (after is not { NoteDatePending: true })
                    return NoteDateResult.Updated;
            }

            // What is still pending stays marked and is sent by the next retry.
            return NoteDateResult.Updated;
        }
        finally
        {
            _noteDates.Release();
        }
    }

    /// <summary>
    /// Put the transcript's title, and its note's title, where the person last typed it.
    /// </summary>
    public async Task<NoteDateResult> RenameAsync(
        string id, string? typed, CancellationToken ct = default)
    {
        var title = TranscriptTitle.FromPerson(typed);
        // An empty title, a missing row, or a title the row already shows changes nothing and
        // sends nothing.
        if (title is null
            || TranscribeStore.Load().FirstOrDefault(j => j.Id == id) is not { } current
            || current.DisplayTitle == title)
            return NoteDateResult.NoNote;

        if (TranscribeStore.Update(id, j =>
        {
            j.Title = title;
            // A row without a note has nothing to rename, so nothing is marked pending for it.
            j.NoteTitlePending = j.NoteId is not null;
        }) is null)
            return NoteDateResult.NoNote;

        VoiceLog.Write("transcript title set by the person");
        Raise();

        return await SyncNoteTitleAsync(id, ct).ConfigureAwait(false);
    }

    /// <summary>Send the transcript's title to its note, whatever happened before.</summary>
    internal async Task<NoteDateResult> SyncNoteTitleAsync(string id, CancellationToken ct = default)
    {
        await _noteDates.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            for (var pass = 0; pass < 3; pass++)
            {
                var job = TranscribeStore.Load().FirstOrDefault(j => j.Id == id);
                if (job is not { NoteId: { } noteId, NoteTitlePending: true })
                    return NoteDateResult.NoNote;

                if (!_notes.SignedIn) return NoteDateResult.SignedOut;

                // The title sent is held on to, so after the send the row can tell whether it was
                // typed over in the meantime.
                var sent = job.DisplayTitle;
                try
                {
                    await _notes.RenameAsync(noteId, sent, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    // Same distinction as SyncNoteDateAsync: a connection is left for the
                    // next retry rather than marked failed, and MelveLia's own answer is not.
                    var refused = StateFor(ex);
                    VoiceLog.Write($"transcript note title not updated: {refused} {Describe(ex)}");

                    if (refused == NoteState.Offline) return NoteDateResult.Offline;
                    if (refused == NoteState.Reconnect) return NoteDateResult.Reconnect;

                    TranscribeStore.Update(id, j => j.NoteTitlePending = false);
                    if (ex is MelveLia.Voice.Core.Capture.MelveLiaApiException api && api.Status == 404)
                        await CheckNotesAsync(ct).ConfigureAwait(false);
                    return NoteDateResult.Refused;
                }

                // Pending stays set only when the title was changed again while this one was in
                // flight, in which case the next pass sends the newer title.
                var after = TranscribeStore.Update(id, j => j.NoteTitlePending = j.DisplayTitle != sent);
                VoiceLog.Write("transcript note title updated");

                if (after is not { NoteTitlePending: true })
                    return NoteDateResult.Updated;
            }

            return NoteDateResult.Updated;
        }
        finally
        {
            _noteDates.Release();
        }
    }

    /// <summary>
    /// Ask MelveLia whether the transcripts' notes are still there.
    /// </summary>
    /// <remarks>
    /// A note can be deleted elsewhere, and nothing here would otherwise learn of it.
    /// A row whose note is gone goes back to Not sent.
    /// </remarks>
    public async Task CheckNotesAsync(CancellationToken ct = default)
    {
        if (!_notes.SignedIn || !TranscribeStore.Load().Any(j => j.NoteId is not null)) return;

        try
        {
            var deleted = await _notes.DeletedIdsAsync(ct).ConfigureAwait(false);
            foreach (var job in TranscribeStore.Load())
                if (job.NoteId is { } noteId && deleted.Contains(noteId))
                    ForgetNote(job.Id, noteId);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // No connection is not an answer to act on: the state a successful send
            // wrote before this is still better than dropping it for one bad check.
            VoiceLog.Write($"transcript notes not checked: {Describe(ex)}");
        }
    }

    private void ForgetNote(string id, long noteId)
    {
        TranscribeStore.Update(id, j =>
        {
            // Checked inside the update, so a row that got a new note between the check and this
            // update keeps that note.
            if (j.NoteId != noteId) return;

            j.NoteId = null;
            j.NoteState = NoteState.None;

            // A new key, so the next send makes a fresh note rather than being matched
            // to the deleted one. The date and title left for the old note go with it.
            j.NoteClientId = "voice_transcript_" + j.Id + "_" + noteId.ToString(CultureInfo.InvariantCulture);
            j.NoteRecordedLine = null;
            j.NoteDatePending = false;
            j.NoteTitlePending = false;
        });
        VoiceLog.Write("transcript note deleted in MelveLia, row is Not sent again");
        Raise();
    }

    /// <summary>Mark rows named after a day without a time as having no known time.</summary>
    private static void MarkUnknownTimes()
    {
        foreach (var job in TranscribeStore.Load()
            .Where(j => j.RecordedAtSource == RecordedAtSource.FileName && !j.TimeUnknown))
        {
            var from = RecordedAt.FromName(System.IO.Path.GetFileNameWithoutExtension(job.Name));
            if (from is { Time: false })
                TranscribeStore.Update(job.Id, j => j.TimeUnknown = true);
        }
    }

    /// <summary>Fill in the size of rows added before sizes were kept.</summary>
    private static void MarkSizes()
    {
        foreach (var job in TranscribeStore.Load().Where(j => j.SizeBytes is null))
        {
            if (SizeOf(job.Path) is { } size)
                TranscribeStore.Update(job.Id, j => j.SizeBytes = size);
        }
    }

    private static double NoteDuration(TranscribeJob job) =>
        TranscribeStore.Transcript(job.Id)?.DurationSeconds ?? job.DurationSeconds;

    /// <summary>
    /// Change what one line was heard as, keeping its speaker and its time.
    /// </summary>
    /// <remarks>
    /// Returns null when the text is empty or the transcript or the line cannot be found,
    /// and leaves a gap line alone.
    /// </remarks>
    public Transcript? EditLine(string id, int index, string? text)
    {
        var words = string.Join(' ',
            (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // Text that holds only whitespace counts as empty. Runs of whitespace become a single
        // space, so "a   b" is stored as "a b".
        if (words.Length == 0) return null;

        var t = TranscribeStore.Transcript(id);
        if (t is null || index < 0 || index >= t.Lines.Count || t.Lines[index].IsGap) return null;

        t.Lines[index] = t.Lines[index] with { Text = words };
        TranscribeStore.SaveTranscript(id, t);
        Raise();
        return t;
    }

    /// <summary>Take one line out; it is edits, never the recording, that are undone.</summary>
    public (TranscriptLine Line, int Index)? DeleteLine(string id, int index)
    {
        var t = TranscribeStore.Transcript(id);
        if (t is null || index < 0 || index >= t.Lines.Count || t.Lines[index].IsGap) return null;

        var line = t.Lines[index];
        t.Lines.RemoveAt(index);
        TranscribeStore.SaveTranscript(id, t);
        Raise();
        return (line, index);
    }

    /// <summary>Put a removed line back, where it was.</summary>
    public Transcript? RestoreLine(string id, TranscriptLine line, int index)
    {
        var t = TranscribeStore.Transcript(id);
        if (t is null) return null;

        // The index is clamped, so a line is still put back after lines before it were deleted.
        // For example, index 9 in a list of 4 lines goes at the end.
        t.Lines.Insert(Math.Clamp(index, 0, t.Lines.Count), line);
        TranscribeStore.SaveTranscript(id, t);
        Raise();
        return t;
    }

    /// <summary>Name a speaker, or pass no name to go back to the default.</summary>
    public Transcript? RenameSpeaker(string id, int speaker, string? name)
    {
        var t = TranscribeStore.Transcript(id);
        if (t is null) return null;

        var trimmed = string.Join(' ',
            (name ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // Cut to 40 characters, then any trailing space the cut left behind is trimmed.
        if (trimmed.Length > 40) trimmed = trimmed[..40].TrimEnd();

        // Typing the default name, which is the 0-based speaker plus one (speaker 0 is "Speaker
        // 1"), clears the custom name instead of storing it.
        if (trimmed.Length == 0 || trimmed == "Speaker " + (speaker + 1).ToString(CultureInfo.InvariantCulture))
            t.SpeakerNames.Remove(speaker);
        else
            t.SpeakerNames[speaker] = trimmed;

        TranscribeStore.SaveTranscript(id, t);
        Raise();
        return t;
    }

    private async Task LoopAsync(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            try { await _wake.WaitAsync(stop).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }

            while (!stop.IsCancellationRequested)
            {
                // The first Waiting row in store order is taken each time, so files run in the
                // order they were added, and a retried row runs when its place comes.
                var next = TranscribeStore.Load().FirstOrDefault(j => j.State == TranscribeState.Waiting);
                if (next is null) break;

                // Linked to the stop token, so both Dispose and a remove of this row cancel the
                // run.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(stop);
                lock (_gate) { _current = cts; _currentId = next.Id; }

                try
                {
                    await RunAsync(next, cts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (stop.IsCancellationRequested)
                {
                    return;
                }
                catch (OperationCanceledException)
                {
                    // Removed while it was being transcribed; the rest of the list
                    // carries on.
                    VoiceLog.Write("transcribe stopped, row removed");
                    continue;
                }
                catch (Exception ex)
                {
                    VoiceLog.Write("transcribe job", ex);
                    TranscribeStore.Update(next.Id, j =>
                    {
                        j.State = TranscribeState.Failed;
                        j.Failure = TranscribeFailure.Failed;
                    });
                }
                finally
                {
                    // The finally block runs after the continue as well, so the current row and
                    // its progress are always cleared.
                    lock (_gate) { _current = null; _currentId = null; _progress.Remove(next.Id); }
                    Raise();
                }
            }
        }
    }

    private async Task RunAsync(TranscribeJob job, CancellationToken ct)
    {
        // This runs before the row is marked Transcribing, so a wait for dictation shows the row
        // as still Waiting.
        await WhileDictatingAsync(job.Id, default, ct).ConfigureAwait(false);

        // A null result means the row was removed while it waited, and nothing is read for it.
        if (TranscribeStore.Update(job.Id, j => j.State = TranscribeState.Transcribing) is null)
            return; // removed while it waited

        Report(job.Id, default);

        var clock = Stopwatch.StartNew();
        float[] samples;
        try
        {
            samples = await Task.Run(() => AudioFile.Read16kMono(job.Path, ct), ct)
                .ConfigureAwait(false);
        }
        catch (TranscribeFileException ex)
        {
            // Only the extension rather than the name, which is enough to say what
            // kind of file it was.
            VoiceLog.Write($"transcribe file failed {ex.Failure} ext={System.IO.Path.GetExtension(job.Path).ToLowerInvariant()}", ex.InnerException ?? ex);
            Fail(job.Id, ex.Failure);
            return;
        }
        // The samples are read at 16 kHz, so for example 480,000 samples come to 30 seconds.
        var duration = samples.Length / 16000d;

        // Show the length as soon as the file has been read, so the row is useful
        // while the silence pass is still running on a long recording.
        TranscribeStore.Update(job.Id, j => j.DurationSeconds = duration);

        var readMs = clock.ElapsedMilliseconds;

        // Where the speech is; the speaker labels and the transcription both run over
        // these spans.
        var step = Stopwatch.StartNew();
        var spans = await Task.Run(() => SpeechFinder.Find(samples, ct), ct).ConfigureAwait(false);

        var estimate = new TranscribeEstimate(duration, true);
        // The duration of at least 4 s is passed along as a flag together with whether any speech
        // was found.
        estimate.Found(step.Elapsed.TotalSeconds, spans.Sum(s => s.End - s.Start), spans.Count > 0 && duration >= 4d);

        var findMs = step.ElapsedMilliseconds;

        // Working out who is talking runs before anything is heard, because each
        // piece handed to the model has to be one voice.
        step.Restart();
        // With no speech there are no turns to label, and the pieces are cut without speaker
        // turns.
        IReadOnlyList<SpeakerTurn>? turns = spans.Count == 0
            ? null
            : await LabelAsync(job.Id, samples, spans, estimate, ct).ConfigureAwait(false);
        estimate.SpeakersDone();
        var speakersMs = step.ElapsedMilliseconds;

        var pieces = SpeechPieces.Cut(spans, turns);
        estimate.Pieces(pieces.Sum(p => p.End - p.Start));
        Report(job.Id, Progress(estimate, TranscribeStep.Transcribing));

        var heard = new List<(SpeechPiece Piece, string Text)>(pieces.Count);

        // The time hearing the pieces takes and nothing else, so the estimate says what
        // the speech-to-text model costs.
        var speech = new Stopwatch();
        var audioDone = 0d;

        // Held for this file alone; the pass waits while someone is dictating.
        // See ITranscribeEngine.Hold.
        using (_engine.Hold())
        for (var i = 0; i < pieces.Count; i++)
        {
            // Checked again before each piece, so dictating that starts partway through a file
            // pauses it between pieces.
            await WhileDictatingAsync(job.Id, Progress(estimate, TranscribeStep.Transcribing), ct)
                .ConfigureAwait(false);
            var piece = pieces[i];
            speech.Start();
            string text;
            try
            {
                text = await _engine.TranscribeAsync(SpeechFinder.Slice(samples, piece.Start, piece.End), ct)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                VoiceLog.Write("transcribe speech model", ex);
                Fail(job.Id, TranscribeFailure.NoSpeechModel);
                return;
            }
            speech.Stop();

            audioDone += piece.End - piece.Start;
            estimate.Transcribed(speech.Elapsed.TotalSeconds, audioDone);
            heard.Add((piece, text));
            Report(job.Id, Progress(estimate, TranscribeStep.Transcribing));
        }

        var transcript = SpeechPieces.Assemble(heard, duration);

        // The title is worked out from the spoken text, falling back to its first words
        // when the model gives none or fails.
        string? title;
        var spoken = transcript.SpokenText;
        try
        {
            var suggested = spoken.Length == 0 ? null : await _engine.TitleAsync(spoken, ct).ConfigureAwait(false);
            title = TranscriptTitle.FromAi(suggested) ?? TranscriptTitle.FirstWords(spoken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            VoiceLog.Write("transcribe title", ex);
            title = TranscriptTitle.FirstWords(spoken);
        }

        // Checked before saving, so a job removed during title generation never writes a
        // transcript.
        ct.ThrowIfCancellationRequested();
        TranscribeStore.SaveTranscript(job.Id, transcript);

        var saved = TranscribeStore.Update(job.Id, j =>
        {
            j.State = TranscribeState.Done;
            j.Failure = TranscribeFailure.None;
            // An empty transcript is given no title.
            j.Title = transcript.IsEmpty ? null : title;
            j.IsNew = true;
        });

        VoiceLog.Write(
            $"transcribe done seconds={Math.Round(duration)}"
            + $" pieces={pieces.Count} speakers={transcript.SpeakerCount}"
            + $"{(turns is null ? " labels=none" : "")}"
            + $" ms={clock.ElapsedMilliseconds}");

        // How long each stage took: reading the file, finding the speech, the speaker
        // labels and the speech-to-text model.
        VoiceLog.Write(
            $"transcribe steps read_ms={readMs} find_ms={findMs} speakers_ms={speakersMs}"
            + $" speech_ms={speech.ElapsedMilliseconds}"
            + $" speech_seconds={Math.Round(audioDone)}");

        Raise();

        // Nothing is sent when the update found no row or the transcript is empty.
        if (saved is not null
            && !transcript.IsEmpty
            && MelveLia.Voice.Core.Config.VoiceConfig.Load().EffectiveTranscribeSave == "auto")
            await SaveNoteAsync(saved, transcript, ct).ConfigureAwait(false);
    }

    /// <summary>What the bar shows while one file is being worked through.</summary>
    private static TranscribeProgress Progress(TranscribeEstimate estimate, TranscribeStep step) =>
        new(estimate.Fraction, false, step, estimate.Left);

    /// <summary>
    /// Work out who is talking, reporting how far along it is once a tick.
    /// </summary>
    /// <remarks>
    /// Until the first clip is labelled the time spent so far counts as segmentation;
    /// after that the estimate follows the clips as they are worked over.
    /// </remarks>
    private async Task<IReadOnlyList<SpeakerTurn>?> LabelAsync(
        string id, float[] samples, IReadOnlyList<SpeechSpan> spans, TranscribeEstimate estimate, CancellationToken ct)
    {
        // Started before the work, so it measures it.
        var clock = Stopwatch.StartNew();
        double? segmented = null;
        // The progress callback and the loop below can run on different threads, so both take a
        // lock on the estimate.
        var labelling = _speakers.LabelAsync(samples, spans, (done, total) =>
        {
            lock (estimate)
            {
                var elapsed = clock.Elapsed.TotalSeconds;
                // The first callback fixes the time spent segmenting, and everything after it
                // counts as embedding. For example, a first callback at 5 s followed by one at 8 s
                // gives 5 s of segmenting and 3 s of embedding.
                var segment = (segmented ??= elapsed);
                estimate.Embedding(segment, elapsed - segment, done, total);
            }
        }, ct);

        while (!labelling.IsCompleted)
        {
            TranscribeProgress progress;
            lock (estimate)
            {
                if (segmented is null)
                    estimate.Segmenting(clock.Elapsed.TotalSeconds);

                progress = Progress(estimate, TranscribeStep.Speakers);
            }

            Report(id, progress);
            // Waits for the labelling to finish or for one tick, whichever is first, so the bar is
            // updated about once per SpeakerTick.
            await Task.WhenAny(labelling, Task.Delay(SpeakerTick, ct)).ConfigureAwait(false);
            // Task.WhenAny does not throw when the delay is cancelled, so the cancel is checked
            // here.
            ct.ThrowIfCancellationRequested();
        }

        return await labelling.ConfigureAwait(false);
    }

    /// <summary>
    /// Hold off while someone is dictating, leaving the bar where it was.
    /// </summary>
    private async Task WhileDictatingAsync(string id, TranscribeProgress progress, CancellationToken ct)
    {
        if (!_engine.IsDictating) return;

        // The progress is a copy, so setting Paused does not change the value restored at the end.
        var paused = progress with { Paused = true };
        Report(id, paused);

        while (_engine.IsDictating)
            await Task.Delay(PausePoll, ct).ConfigureAwait(false);

        Report(id, progress);
    }

    private void Fail(string id, TranscribeFailure failure)
    {
        TranscribeStore.Update(id, j =>
        {
            j.State = TranscribeState.Failed;
            j.Failure = failure;
        });
        Raise();
    }

    /// <summary>Create the journal note for one finished transcript and move on.</summary>
    internal async Task SaveNoteAsync(
        TranscribeJob job, Transcript transcript, CancellationToken ct)
    {
        // Already a note, or nobody is signed in: leave it for the next sign-in
        // rather than discarding it.
        if (job.NoteId is not null || !_notes.SignedIn) return;

        // Captured once, when the note is asked for, so the account stays the one
        // the send began under. See AccountStamp.
        var account = SignedInAccount();

        // A send that belongs to another account is left for that account.
        if (!OAuth.AccountStamp.Belongs(job.NoteAccount, account)) return;

        // The key is made from the job id, so a send repeated after a failure is matched to the
        // same note instead of creating a second one.
        var clientId = job.NoteClientId ?? "voice_transcript_" + job.Id;
        TranscribeStore.Update(job.Id, j =>
        {
            j.NoteClientId = clientId;

            // The person who asked for it, kept for a send that has to be repeated.
            j.NoteAccount ??= account;
        });

        var line = RecordedLine(job, transcript.DurationSeconds);

        long noteId;
        try
        {
            var markdown = TranscriptText.Markdown(transcript, line);
            noteId = await _notes.CreateAsync(job.DisplayTitle, markdown, clientId, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            var state = StateFor(ex);
            VoiceLog.Write($"transcript note not saved: {state} {Describe(ex)}");

            TranscribeStore.Update(job.Id, j => j.NoteState = state);
            Raise();

            // Only these two are announced, because a retry cannot fix them; Offline and Reconnect
            // are left for RetryNotesAsync.
            if (state is NoteState.NotesLimit or NoteState.Refused)
                NoteRefused?.Invoke(this, state);
            return;
        }

        NoteState noteState = NoteState.Saved;
        if (MelveLia.Voice.Core.Config.VoiceConfig.Load().TranscribeAttachRecording
            && File.Exists(job.Path))
        {
            try
            {
                // The attachment is added to the note after the note exists, then a link to the
                // returned name is appended to its text.
                var name = await _notes.AttachAsync(noteId, job.Path, ct).ConfigureAwait(false);
                await _notes.AppendAsync(noteId, $"\n![[{name}]]\n", ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // The note exists and holds the transcript, so the recording missing
                // is a partial result and named as one, rather than a failure of the
                // whole send.
                VoiceLog.Write($"transcript recording not attached {Describe(ex)}");
                noteState = NoteState.SavedWithoutRecording;
            }
        }

        // Written only after the create succeeded. A failure before this line leaves NoteId null,
        // so the row can be sent again.
        var finished = TranscribeStore.Update(job.Id, j =>
        {
            j.NoteId = noteId;
            j.NoteState = noteState;
            j.NoteRecordedLine = line;
            // The row is read again inside the update, so a date picked while the note was being
            // created shows up as a line different from the one just written, and the note date is
            // marked as pending.
            j.NoteDatePending = RecordedLine(j, transcript.DurationSeconds) != line;
        });
        VoiceLog.Write($"transcript note saved{(noteState == NoteState.SavedWithoutRecording ? " without its recording" : "")}");
        Raise();

        // A date that changed while the note was being made is sent now.
        if (finished is { NoteDatePending: true })
            await SyncNoteDateAsync(job.Id, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Send the transcripts that never reached the journal, and any date or
    /// title still waiting for one, when a connection comes back.
    /// </summary>
    public async Task RetryNotesAsync(CancellationToken ct = default)
    {
        // New notes go first, so a note created here that got a date while it was being made is
        // already in the pending lists built below.
        foreach (var job in Waiting(TranscribeStore.Load()))
        {
            var transcript = TranscribeStore.Transcript(job.Id);
            if (transcript is not null && !transcript.IsEmpty)
                await SaveNoteAsync(job, transcript, ct).ConfigureAwait(false);
        }

        // A date or a title left waiting because the note could not be reached is
        // asked again now that one is.
        foreach (var job in TranscribeStore.Load().Where(j => j is { NoteId: not null, NoteDatePending: true }))
            await SyncNoteDateAsync(job.Id, ct).ConfigureAwait(false);

        foreach (var job in TranscribeStore.Load().Where(j => j is { NoteId: not null, NoteTitlePending: true }))
            await SyncNoteTitleAsync(job.Id, ct).ConfigureAwait(false);
    }

    private static IEnumerable<TranscribeJob> Waiting(IEnumerable<TranscribeJob> jobs)
    {
        // Finished transcripts without a note whose last send failed for want of a
        // connection or a sign-in. When saving is not automatic, only the ones the
        // person sent by hand.
        var auto = MelveLia.Voice.Core.Config.VoiceConfig.Load().EffectiveTranscribeSave == "auto";
        // A job is picked only when it is Done, has no note yet, and its last send ended Offline
        // or Reconnect; among those, when saving is not automatic, only the ones sent by hand. A
        // row whose send ended NotesLimit, Refused or NoNotes is never picked here, so it waits
        // for a send by hand.
        return jobs.Where(j => j.State == TranscribeState.Done
            && j.NoteId is null
            && j.NoteState is NoteState.Offline or NoteState.Reconnect && (auto || j.NoteSentByHand));
    }

    /// <summary>
    /// Give the waiting transcripts that belong to nobody to the account signed in now.
    /// </summary>
    /// <remarks>Returns how many waiting transcripts are now that account's.</remarks>
    public static int ClaimWaiting(OAuth.AccountStamp account)
    {
        ArgumentNullException.ThrowIfNull(account);

        var claimed = 0;
        foreach (var job in Waiting(TranscribeStore.Load()).ToList())
        {
            // Reads the job as loaded, so a row given this account here counts as claimed below
            // because its loaded NoteAccount is still null.
            if (job.NoteAccount is null)
                TranscribeStore.Update(job.Id, j => j.NoteAccount ??= account);

            // A row stamped with a different account is neither changed nor counted.
            if (job.NoteAccount is null || job.NoteAccount.SameAccount(account))
                claimed++;
        }
        return claimed;
    }

    /// <summary>
    /// The saved send is dropped when its account signs out.
    /// </summary>
    /// <remarks>
    /// So old transcripts are not sent automatically under somebody else. Returns how
    /// many were dropped.
    /// </remarks>
    public static int DeleteWaiting(OAuth.AccountStamp account)
    {
        ArgumentNullException.ThrowIfNull(account);

        var deleted = 0;
        // Only waiting rows stamped with this account are dropped; rows with no stamp stay for
        // whoever signs in next.
        foreach (var job in Waiting(TranscribeStore.Load())
            .Where(j => j.NoteAccount is not null && j.NoteAccount.SameAccount(account))
            .ToList())
        {
            TranscribeStore.Update(job.Id, j =>
            {
                // NoteState None takes the row out of Waiting, so RetryNotesAsync no longer sends
                // it.
                j.NoteState = NoteState.None;
                j.NoteSentByHand = false;
                j.NoteAccount = null;
            });
            deleted++;
        }

        if (deleted > 0) VoiceLog.Write($"transcript sends deleted at sign-out jobs={deleted}");
        return deleted;
    }

    /// <summary>When it was recorded, and how long it is.</summary>
    internal static string RecordedLine(TranscribeJob job, double duration)
    {
        // Said in local time in words, so the day cannot be misread.
        var recorded = job.RecordedAt.ToLocalTime();
        var culture = CultureInfo.CurrentCulture;
        // The long date format "D" spells out the day in words. The time is left out when it is
        // unknown.
        return $"*Recorded {recorded.ToString("D", culture)}"
            + (job.TimeUnknown ? "" : $" at {recorded.ToString("t", culture)}")
            + $" · {TranscriptText.Span(duration)}*";
    }

    /// <summary>The same day as <see cref="RecordedLine"/>, compact enough for a result row.</summary>
    /// <remarks>
    /// Built from the stored row rather than the file, because the file may no longer be
    /// reachable.
    /// </remarks>
    public static string DateLine(TranscribeJob job)
    {
        var recorded = job.RecordedAt.ToLocalTime();
        var culture = CultureInfo.CurrentCulture;
        var line = $"Recorded {recorded.ToString("MMM d, yyyy", culture)}"
            + (job.TimeUnknown ? "" : $" at {recorded.ToString("t", culture)}");

        if (job.DurationSeconds > 0) line += $" · {TranscriptText.Span(job.DurationSeconds)}";
        // The size is added only when it is known.
        return job.SizeBytes is { } size ? $"{line} · {TranscriptText.Size(size)}" : line;
    }

    /// <summary>
    /// One result row's line: the date line, with the file name after it when the row
    /// has a title of its own.
    /// </summary>
    public static string RowLine(TranscribeJob job) =>
        !string.IsNullOrWhiteSpace(job.Title)
            ? DateLine(job) + " · " + job.Name
            : DateLine(job);

    /// <summary>The recorded line built from the job's date alone.</summary>
    private static string WrittenBefore(TranscribeJob job, double duration) =>
        RecordedLine(new TranscribeJob { RecordedAt = job.RecordedAt }, duration);

    /// <summary>
    /// Signing out and needing a reconnect both end up as Reconnect; anything JournalBook does not
    /// recognise is treated as Offline and retried later.
    /// </summary>
    internal static NoteState StateFor(Exception ex) =>
        MelveLia.Voice.Core.Journal.JournalBook.WaitFor(ex) switch
        {
            MelveLia.Voice.Core.Journal.JournalWait.NotesLimit => NoteState.NotesLimit,
            MelveLia.Voice.Core.Journal.JournalWait.NoNotes => NoteState.NoNotes,
            MelveLia.Voice.Core.Journal.JournalWait.SignedOut or MelveLia.Voice.Core.Journal.JournalWait.Reconnect
                => NoteState.Reconnect,
            MelveLia.Voice.Core.Journal.JournalWait.Refused => NoteState.Refused,
            _ => NoteState.Offline,
        };

    /// <summary>What MelveLia said, for the log, without the sentence attached.</summary>
    private static string Describe(Exception ex) => ex is MelveLia.Voice.Core.Capture.MelveLiaApiException api
        ? $"{api.Status} {api.Code}"
        : $"{ex.GetType().Name}: {ex.Message}";

    private void Report(string id, TranscribeProgress progress)
    {
        lock (_gate) _progress[id] = progress;
        Raise();
    }

    private void Raise()
    {
        // A throwing handler is only logged, so it cannot fail a job or stop the loop.
        try { Changed?.Invoke(this, EventArgs.Empty); }
        catch (Exception ex) { VoiceLog.Write("transcribe changed", ex); }
    }

    public void Dispose()
    {
        string[] left;
        // The ids are copied first, because Purge removes them from the dictionary while this loop
        // runs.
        lock (_gate) left = [.. _purges.Keys];

        // Rows still waiting for an undo are purged now, since their timers stop with the queue.
        foreach (var id in left)
            Purge(id);

        _stop.Cancel();
        // The loop gets at most three seconds to stop. Errors from the wait are swallowed so that
        // disposal finishes.
        try { _loop?.Wait(TimeSpan.FromSeconds(3)); } catch { }
        _stop.Dispose();
        _wake.Dispose();
    }
}
