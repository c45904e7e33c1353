using MelveLia.Voice.Core;

namespace MelveLia.Voice.Core.Audio;

/// <summary>
/// Receives 16kHz mono chunks forwarded over a pipe and
/// accumulates them as `IMicCapture`. Capped at 2 minutes by default.
/// </summary>
public sealed class RelayCapture : IMicCapture, IDisposable
{
    public event Action<float[]>? ChunkAvailable;

    private readonly object _gate = new();
    private readonly List<float> _samples = new();
    private readonly int _maxSamples;
    private bool _started;
    private bool _disposed;

    public RelayCapture(int maxSeconds = 120)
    {
        // Example: the default 120 seconds cap the take at 1,920,000 samples.
        _maxSamples = maxSeconds * Pcm.TargetRate;
    }

    public bool IsRecording { get; private set; }

    /// <summary>
    /// Parity with `MicCapture.Released`: true once disposed, or once a started
    /// recording has been stopped.
    /// </summary>
    public bool Released
    {
        get
        {
            lock (_gate)
            {
                return _disposed || (!IsRecording && _started);
            }
        }
    }

    public void Start()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // A new take discards any samples a previous take left unstopped.
            _samples.Clear();
            _started = true;
            IsRecording = true;
        }
    }

    public void Push(float[] chunk)
    {
        float[] taken;
        lock (_gate)
        {
            // Chunks that arrive before Start or after Stop are dropped.
            if (!IsRecording || chunk.Length == 0) return;
            var remaining = _maxSamples - _samples.Count;
            if (remaining <= 0) return;
            // Only a chunk that crosses the cap is copied; otherwise the caller's array is passed
            // through as is.
            taken = chunk.Length <= remaining ? chunk : chunk.AsSpan(0, remaining).ToArray();
            _samples.AddRange(taken);
        }
        // Raised outside the gate, mirroring MicCapture.ChunkAvailable. The chunk
        // may be the caller's own array, so handlers must not stash it.
        try
        {
            ChunkAvailable?.Invoke(taken);
        }
        catch (Exception ex)
        {
            VoiceLog.Write("relay chunk", ex);
        }
    }

    public float[] Stop()
    {
        lock (_gate)
        {
            IsRecording = false;
            // The buffer is cleared after copying, so a second Stop returns an empty array.
            var snapshot = _samples.ToArray();
            _samples.Clear();
            return snapshot;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            IsRecording = false;
            _samples.Clear();
        }
    }
}
