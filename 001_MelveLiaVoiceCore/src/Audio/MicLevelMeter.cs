using System.Threading;
using System.Threading.Tasks;

namespace MelveLia.Voice.Core.Audio;

public readonly record struct MicDevice(string Id, string Name);

/// <summary>
/// Live microphone level for the settings screen's "say something" check.
/// A meter needs the real mic while Settings is open and the real mic
/// off once it closes; this only reads levels (it discards the audio, never
/// saves it), and it always releases the mic on Dispose, even if the screen is
/// torn down mid-read, so the mic cannot be left open.
/// </summary>
public sealed class MicLevelMeter : IDisposable
{
    /// <summary>
    /// Re-open the capture after about 90 seconds of audio rather than holding
    /// one capture open forever.
    /// </summary>
    public const int RestartAfterSamples = Pcm.TargetRate * 90; // 90 s at 16 kHz

    public const double FloorDb = -55;   // anything quieter reads as silence
    public const double CeilingDb = -10;  // anything at or above this reads as full scale
    const float Decay = 0.8f;         // held level releases gradually, never jumps to 0

    readonly Func<IMicCapture> _factory;
    readonly object _gate = new();
    IMicCapture? _mic;
    float _latest;
    float _shown;
    long _samples;
    bool _restartQueued;
    bool _wanted;   // set by StartAsync, cleared by StopAsync/Dispose
    bool _disposed;
    /// <summary>
    /// Every open and close is chained on this task, so they never overlap and run in call order.
    /// </summary>
    Task _work = Task.CompletedTask;   // one serialized chain: open/close IMicCapture off the UI thread

    public MicLevelMeter(Func<IMicCapture> factory) => _factory = factory ?? throw new ArgumentNullException(nameof(factory));

    public bool IsOpen { get { lock (_gate) return _mic is not null; } }

    /// <summary>Set when an open attempt fails; cleared on a successful open.</summary>
    public string? Error { get; private set; }

    /// <summary>Open the mic for the meter. Safe to call again after a success.</summary>
    public Task StartAsync()
    {
        lock (_gate) { if (_disposed) return Task.CompletedTask; _wanted = true; }
        // Closing first makes a repeated call a reopen rather than a no-op.
        return Enqueue(() => { CloseCore(); OpenCore(); });
    }

    /// <summary>Re-open the capture. Also clears a prior <see cref="Error"/>, so the screen
    /// can surface a retry control that truthfully describes this action.</summary>
    public Task RestartAsync() => StartAsync();

    /// <summary>Release the mic and reset the meter. Safe to call again.</summary>
    public Task StopAsync()
    {
        lock (_gate) _wanted = false;
        return Enqueue(CloseCore);
    }

    /// <summary>0..1 current level, for the UI timer to poll and animate.</summary>
    public float Poll()
    {
        lock (_gate)
        {
            // A new peak shows at once, otherwise the level falls by 20% per poll; e.g. 0.5
            // becomes 0.4, then 0.32.
            _shown = Math.Max(_latest, _shown * Decay);
            // Below 0.01 the level snaps to zero so the meter actually reaches empty.
            if (_shown < 0.01f) _shown = 0;
            // Each poll consumes the peak gathered since the previous poll.
            _latest = 0;
            return _shown;
        }
    }

    public static float LevelOf(ReadOnlySpan<float> chunk)
    {
        if (chunk.IsEmpty) return 0;
        double sum = 0;
        foreach (var s in chunk) sum += (double)s * s;
        var rms = Math.Sqrt(sum / chunk.Length);
        if (rms <= 0 || double.IsNaN(rms)) return 0;
        var db = 20 * Math.Log10(rms);
        // -55 dB maps to 0 and -10 dB to 1; e.g. an RMS of 0.01 is -40 dB, which is 15/45 ≈ 0.33.
        return (float)Math.Clamp((db - FloorDb) / (CeilingDb - FloorDb), 0, 1);
    }

    public void Dispose()
    {
        lock (_gate) { if (_disposed) return; _disposed = true; _wanted = false; }
        // Same release path the settings screen uses, serialized after any open in flight.
        Enqueue(CloseCore);
    }

    Task Enqueue(Action action)
    {
        lock (_gate)
        {
            // Continuation runs the mic hardware work on the thread pool, never the UI thread.
            _work = _work.ContinueWith(
                _ => { try { action(); } catch (Exception e) { VoiceLog.Write("mic meter", e); } },
                CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
            return _work;
        }
    }

    void OpenCore()
    {
        lock (_gate) { if (!_wanted || _disposed || _mic is not null) return; }
        IMicCapture? mic = null;
        try
        {
            mic = _factory();
            mic.ChunkAvailable += OnChunk;
            mic.Start();
        }
        catch (Exception e)
        {
            VoiceLog.Write("mic meter open", e);
            if (mic is not null) Release(mic);
            Error = "Could not open the microphone. Check that it is plugged in and allowed in Windows privacy settings.";
            return;
        }
        var opened = false;
        // A stop or dispose that arrived while the mic was opening wins; the new mic is then
        // released instead of kept.
        lock (_gate) { if (_wanted && !_disposed) { _mic = mic; _samples = 0; _restartQueued = false; opened = true; } }
        if (opened) { Error = null; VoiceLog.Write("mic meter open"); } else Release(mic);
    }

    void CloseCore()
    {
        IMicCapture? mic;
        lock (_gate) { mic = _mic; _mic = null; _latest = 0; }
        if (mic is null) return;
        Release(mic);
        VoiceLog.Write("mic meter closed");
    }

    void Release(IMicCapture mic)
    {
        mic.ChunkAvailable -= OnChunk;
        try { if (mic.IsRecording) mic.Stop(); } catch (Exception e) { VoiceLog.Write("mic meter stop", e); }
        try { mic.Dispose(); } catch (Exception) { }
    }

    void OnChunk(float[] chunk)
    {
        var level = LevelOf(chunk);
        var reopen = false;
        lock (_gate)
        {
            // Chunks that arrive after close are ignored, so they cannot revive the level or queue
            // a restart.
            if (_mic is null) return;   // stopped already; ignore the stray chunk
            if (level > _latest) _latest = level;
            _samples += chunk.Length;
            // The restart is queued once per open; OpenCore clears the flag and the count.
            if (_samples >= RestartAfterSamples && !_restartQueued && _wanted)
            {
                _restartQueued = true;   // guard re-entrancy: queue the reopen once
                reopen = true;
            }
        }
        if (reopen) _ = StartAsync();   // serialized behind Enqueue; StartAsync closes the old one first
    }
}
