using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using MelveLia.Voice.Core;
using MelveLia.Voice.Core.Session;
using MelveLia.Voice.Core.Transcribe;

namespace MelveLia.Voice.App;

/// <summary>
/// Owns the Transcribe queue and retries its transcript notes: on a timer, when the network
/// comes back, and when the account's features change.
/// </summary>
internal sealed class TranscribeController : IDisposable
{
    private readonly DispatcherQueue _ui;
    private readonly Timer _notesTimer;
    private NoteState? _pendingNotice;
    private NoteState? _lastNotice;
    private DateTime _lastNoticeAt;

    public TranscribeController(DispatcherQueue ui, VoiceSession session)
    {
        _ui = ui;
        Queue = new TranscribeQueue(
            new SessionTranscribeEngine(session),
            null,
            null);
        // Refusals arrive off the UI thread; posting keeps the notice state and NoticeReady on the
        // UI thread.
        Queue.NoteRefused += (_, state) => UiQueue.Post(_ui, () => OnNoteRefused(state));
        Queue.Start();
        // Retry the notes that could not be sent: a minute after start, then every ten minutes.
        _notesTimer = new Timer(
            _ => _ = RetryNotesAsync(),
            null,
            TimeSpan.FromMinutes(1),
            TimeSpan.FromMinutes(10));
        // Subscribing to network changes can fail; the timer still retries.
        try
        {
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged +=
                (_, _) => _ = RetryNotesAsync();
        }
        catch (Exception)
        {
            // The periodic scan remains.
        }
        // A change to the account's features may let held notes through.
        Core.OAuth.MelveLiaAccount.Default.FeaturesChanged += (_, _) => _ = RetryNotesAsync();
    }

    public TranscribeQueue Queue { get; }

    /// <summary>A note was refused: raised once per state, with repeats of the same state kept quiet
    /// for ten minutes.</summary>
    public event EventHandler<NoteState>? NoticeReady;

    /// <summary>The notice that came while no one was listening, if it has not been shown yet, taken
    /// here so it is shown exactly once.</summary>
    public NoteState? TakePendingNotice()
    {
        var pending = _pendingNotice;
        _pendingNotice = null;
        return pending;
    }

    private void OnNoteRefused(NoteState state)
    {
        // The same state within ten minutes of the last one is dropped; a different state always
        // goes through.
        if (_lastNotice == state && DateTime.UtcNow - _lastNoticeAt < TimeSpan.FromMinutes(10))
        {
            return;
        }
        // The state and time are recorded even when no one listens, so a pending notice also
        // starts the quiet period.
        _lastNotice = state;
        _lastNoticeAt = DateTime.UtcNow;
        if (NoticeReady is null)
        {
            // Only the latest unheard notice is kept; an earlier pending one is overwritten.
            _pendingNotice = state;
            return;
        }
        NoticeReady(this, state);
    }

    /// <summary>Queue these paths (already filtered as wanted) on a background thread and surface the
    /// Transcribe queue so there is something on screen while they work.</summary>
    public void AddAndShow(IReadOnlyList<string> paths)
    {
        if (paths.Count == 0)
        {
            return;
        }
        // Adding runs off the UI thread so the dashboard can show at once; failures are only
        // logged.
        _ = Task.Run(() =>
        {
            try
            {
                Queue.Add(paths);
            }
            catch (Exception e)
            {
                VoiceLog.Write("transcribe add", e);
            }
        });
        App.Current.ShowDashboard("transcribe");
    }

    public void TakeInbox()
    {
        AddAndShow(TranscribeInbox.Take());
    }

    private async Task RetryNotesAsync()
    {
        try
        {
            // Every retry trigger runs this without awaiting, so errors are caught here rather
            // than lost in an unobserved task.
            await Queue.RetryNotesAsync().ConfigureAwait(false);
        }
        catch (Exception e)
        {
            VoiceLog.Write("transcript notes retry", e);
        }
    }

    public void Dispose()
    {
        _notesTimer.Dispose();
        Queue.Dispose();
    }
}
