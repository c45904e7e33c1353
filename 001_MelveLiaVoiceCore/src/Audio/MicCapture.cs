/*
 * Records microphone audio through WASAPI in shared mode and turns each buffer into 16 kHz mono
 * floats with the configured input gain. Start opens the preferred device, then the fallback, then
 * the Windows default, builds a resampler for that capture's rate and begins recording.
 * OnDataAvailable converts each buffer, raises ChunkAvailable and, when samples are kept, appends
 * to a buffer capped at 120 seconds. Stop waits a bounded time for the driver to stop, flushes the
 * resampler tail and returns the buffered samples. State is swapped under _gate, and the resampler
 * is locked separately so the capture thread and Stop's flush never run it at once.
 */
using System.Collections.Generic;
using System.Threading;
using MelveLia.Voice.Core.Config;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace MelveLia.Voice.Core.Audio;

/// <summary>
/// Microphone capture. The configured preferred input is tried first, then the
/// configured fallback, then the Windows default endpoint; output is 16 kHz
/// mono float. Channel collapse and resampling live in Pcm.To16kHzMono.
/// </summary>
public sealed class MicCapture : IMicCapture
{
    /// <summary>
    /// Sets _maxSamples to 16000 × 120 = 1,920,000 at each Start; audio past that is dropped, but
    /// recording is not stopped.
    /// </summary>
    const int MaxSeconds = 120;   // hard cap on one recording
    const int StopTimeoutMs = 500; // RecordingStopped after Stop(); free mic if lost

    /// <summary>
    /// When false, nothing is buffered, the resampler tail is discarded and Stop returns an empty
    /// array; only ChunkAvailable listeners get audio.
    /// </summary>
    readonly bool _keepSamples;
    readonly object _gate = new();
    readonly List<float> _samples = new();
    WasapiCapture? _capture;   // guarded by _gate with all non-view state below
    MMDevice? _device;
    WaveFormat? _format;
    int _maxSamples;
    bool _disposed;
    StreamResampler? _resampler;
    /// <summary>
    /// Set at each Start from InputGain clamped to 0.25..3.0, so a configured 5 becomes 3.
    /// </summary>
    float _gain = 1f;

    public MicCapture(bool keepSamples = true) => _keepSamples = keepSamples;

    public bool IsRecording { get; private set; }

    public event Action<float[]>? ChunkAvailable;

    /// <summary>True when Windows has a default capture endpoint right now.</summary>
    public static bool DefaultDevicePresent()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
            return device is not null;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static IReadOnlyList<MicDevice> ListDevices()
    {
        var list = new List<MicDevice>();
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            // Only active endpoints are listed; each is disposed after reading, and a missing name
            // falls back to the id. On enumeration failure the partial list is returned.
            foreach (var d in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            {
                try { list.Add(new MicDevice(d.ID, d.FriendlyName ?? d.ID)); }
                finally { d.Dispose(); }
            }
        }
        catch (Exception e) { VoiceLog.Write("mic list", e); }
        return list;
    }

    /// <summary>
    /// Any earlier capture is detached under the lock but disposed outside it, and buffered samples
    /// are discarded.
    /// </summary>
    public void Start()   // throws when the chosen mic cannot open; caller decides UX
    {
        WasapiCapture? stale;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            stale = DetachCaptureLocked();
            _resampler = null;
            _samples.Clear();
            IsRecording = false;
        }
        DisposeCapture(stale);

        // Device opening runs outside _gate, and failure to open the Windows default propagates to
        // the caller.
        var capture = CreateCapture();
        capture.ShareMode = AudioClientShareMode.Shared;
        var format = capture.WaveFormat;
        // Wire data up before recording starts.
        capture.DataAvailable += OnDataAvailable;
        lock (_gate)
        {
            // Dispose may have run while the device was opening; the new capture is then discarded
            // instead of stored.
            if (_disposed)
            {
                capture.DataAvailable -= OnDataAvailable;
                capture.Dispose();
                throw new ObjectDisposedException(nameof(MicCapture));
            }
            _format = format;            // format of THIS capture, never mixed with another
            // A fresh resampler per capture, from the device rate, e.g. 48000 Hz, down to
            // Pcm.TargetRate.
            _resampler = new StreamResampler(format.SampleRate, Pcm.TargetRate);
            _gain = (float)Math.Clamp(VoiceConfig.Load().InputGain, 0.25, 3.0);
            _maxSamples = Pcm.TargetRate * MaxSeconds;
            _capture = capture;
            VoiceLog.Write($"mic {format.SampleRate}Hz {format.Channels}ch {format.BitsPerSample}bit {format.Encoding}");
            // On failure the handler and field are rolled back so no dead capture is left, and
            // IsRecording stays false.
            try { capture.StartRecording(); }
            catch
            {
                _capture = null;
                capture.DataAvailable -= OnDataAvailable;
                capture.Dispose();
                throw;
            }
            IsRecording = true;
        }
    }

    public float[] Stop()
    {
        WasapiCapture capture;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            capture = _capture!;
            IsRecording = false;
            // With no active capture (never started or already stopped) this just returns whatever
            // is buffered.
            if (capture is null) return DrainLocked();
        }
        // WASAPI delivers its final packets and stops before RecordingStopped:
        // wait for that event (bounded), then ONE last read of the clear samples.
        using var stopped = new ManualResetEventSlim(false);
        void onStopped(object? s, StoppedEventArgs a) => stopped.Set();
        capture.RecordingStopped += onStopped;
        try
        {
            capture.StopRecording();
            stopped.Wait(StopTimeoutMs);  // lost/unplugged mic: move on after 500 ms
        }
        finally { capture.RecordingStopped -= onStopped; }
        // Runs only after the driver has stopped or the wait timed out; taking the resampler also
        // makes any later DataAvailable drop its packet.
        FlushResamplerTail();
        lock (_gate) return DrainLocked();
    }

    /// <summary>
    /// The tail is trimmed to the remaining room, e.g. room 100 with a 160-sample tail keeps 100.
    /// </summary>
    void FlushResamplerTail()
    {
        StreamResampler? resampler;
        float gain;
        lock (_gate) { resampler = _resampler; _resampler = null; gain = _gain; }
        if (resampler is null || !_keepSamples) return;
        float[] tail;
        try
        {
            lock (resampler) tail = resampler.Flush();
            Pcm.ApplyGain(tail, gain);
        }
        catch (Exception e) { VoiceLog.Write("mic flush", e); return; }
        if (tail.Length == 0) return;
        lock (_gate)
        {
            var room = _maxSamples - _samples.Count;
            if (room > 0)
                _samples.AddRange(tail.Length <= room ? tail : tail.AsSpan(0, room).ToArray());
        }
    }

    /// <summary>
    /// Repeated calls return early; buffered samples are dropped, not returned.
    /// </summary>
    public void Dispose()
    {
        WasapiCapture? capture;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            IsRecording = false;
            capture = DetachCaptureLocked();
            _samples.Clear();
        }
        DisposeCapture(capture);
    }

    void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        if (e.BytesRecorded <= 0) return;
        WaveFormat? format;
        StreamResampler? resampler;
        float gain;
        lock (_gate) { format = _format; resampler = _resampler; gain = _gain; }
        // Null here means no capture is running or Stop has already taken the resampler, so the
        // packet is dropped.
        if (format is null || resampler is null) return;
        float[] floats;
        try
        {
            floats = BufferToFloat(e.Buffer, e.BytesRecorded, format);
            // Exclusive hold: the resampler is shared with
            // Stop()’s tail Flush on another thread.
            lock (resampler) floats = Pcm.To16kHzMono(floats, format.Channels, resampler);
            Pcm.ApplyGain(floats, gain);
        }
        catch (Exception ex)
        {
            VoiceLog.Write("mic buffer", ex);
            return;
        }
        if (floats.Length == 0) return;   // resampler still priming; emit nothing
        var frame = floats;
        if (_keepSamples)
        {
            lock (_gate)
            {
                var room = _maxSamples - _samples.Count;
                // Once the cap is reached the method returns before ChunkAvailable, so listeners
                // also stop receiving chunks.
                if (room <= 0) return;
                if (floats.Length > room) frame = floats.AsSpan(0, room).ToArray();
                _samples.AddRange(frame);
            }
        }
        // Listener exceptions are logged so they do not escape into the capture thread.
        try { ChunkAvailable?.Invoke(frame); }
        catch (Exception ex) { VoiceLog.Write("mic chunk", ex); }
    }

    /// <summary>
    /// Caller must hold _gate; returns a copy and empties the buffer, so a second call returns an
    /// empty array.
    /// </summary>
    float[] DrainLocked()
    {
        if (_samples.Count == 0) return Array.Empty<float>();
        var all = _samples.ToArray();
        _samples.Clear();
        return all;
    }

    /// <summary>
    /// Example: preferred " A " and fallback "a" give ["A"]; a blank preferred with fallback "B"
    /// gives ["B"].
    /// </summary>
    public static IReadOnlyList<string> CaptureDeviceIds(string preferred, string fallback)
    {
        var ids = new List<string>(2);
        if (!string.IsNullOrWhiteSpace(preferred)) ids.Add(preferred.Trim());
        if (!string.IsNullOrWhiteSpace(fallback) && !SameDeviceId(preferred, fallback))
            ids.Add(fallback.Trim());
        return ids;
    }

    /// <summary>
    /// Comparison trims and ignores case; a blank id on either side never matches.
    /// </summary>
    public static bool SameDeviceId(string? a, string? b) =>
        !string.IsNullOrWhiteSpace(a) &&
        !string.IsNullOrWhiteSpace(b) &&
        a.Trim().Equals(b.Trim(), StringComparison.OrdinalIgnoreCase);

    WasapiCapture CreateCapture()
    {
        var cfg = VoiceConfig.Load();
        foreach (var id in CaptureDeviceIds(cfg.PreferredInputDevice, cfg.FallbackInputDevice))
        {
            var role = SameDeviceId(id, cfg.PreferredInputDevice) ? "preferred" : "fallback";
            if (TryOpen(id, role, out var capture) && capture is not null)
                return capture;
        }
        // No configured mic opened: Windows default endpoint.
        VoiceLog.Write("mic device=windows-default");
        return new WasapiCapture();
    }

    /// <summary>
    /// The device is kept in _device only on success, so DisposeCapture can release it along with
    /// the capture.
    /// </summary>
    bool TryOpen(string id, string role, out WasapiCapture? capture)
    {
        capture = null;
        MMDevice? candidate = null;
        try
        {
            candidate = new MMDeviceEnumerator().GetDevice(id);
            capture = new WasapiCapture(candidate);
            _device = candidate;
            VoiceLog.Write($"mic device={candidate.FriendlyName ?? id} via={role}");
            return true;
        }
        catch (Exception e)
        {
            VoiceLog.Write($"mic {role} failed id={id}", e);
            try { capture?.Dispose(); } catch (Exception) { }
            capture = null;
            try { candidate?.Dispose(); } catch (Exception) { }
            return false;
        }
    }

    /// <summary>
    /// Caller must hold _gate; unhooking the handler stops the old capture from adding samples, and
    /// the capture is returned for disposal outside the lock.
    /// </summary>
    WasapiCapture? DetachCaptureLocked()
    {
        var capture = _capture;
        _capture = null;
        if (capture is null) return null;
        capture.DataAvailable -= OnDataAvailable;
        try { capture.StopRecording(); } catch (Exception) { }
        return capture;
    }

    void DisposeCapture(WasapiCapture? capture)
    {
        if (capture is null) return;
        try { capture.StopRecording(); } catch (Exception) { }
        capture.Dispose();
        // Exceptions from capture.Dispose propagate, and the device is then not released.
        try { _device?.Dispose(); } catch (Exception) { }
        _device = null;
    }

    /// <summary>
    /// 16-bit data is converted by Pcm; 32-bit bytes are copied as-is into floats, e.g. 3840 bytes
    /// give 960 samples. Other depths throw, which OnDataAvailable logs before dropping the packet.
    /// </summary>
    static float[] BufferToFloat(byte[] buffer, int bytes, WaveFormat format)
    {
        if (format.BitsPerSample == 16) return Pcm.Int16BytesToFloat(buffer, bytes);
        if (format.BitsPerSample == 32)
        {
            var n = bytes / 4;
            var output = new float[n];
            Buffer.BlockCopy(buffer, 0, output, 0, n * 4);
            return output;
        }
        throw new NotSupportedException($"Unsupported capture format: {format.Encoding} {format.BitsPerSample}-bit");
    }
}
