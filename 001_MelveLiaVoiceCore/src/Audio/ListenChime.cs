/*
 * Plays short recording cues from WAV files embedded in the assembly. Each kind's bytes are read
 * once into a concurrent cache. Before playback they are written to a file under VoicePaths.Root
 * if that file is missing or different, and the file is then played on a thread-pool worker.
 * Start, stop and busy cues are skipped when the RecordingSounds setting is off; the confirm cue
 * has no such check. Playback shares one WaveOutEvent and reader guarded by PlayGate, so starting
 * a cue stops and disposes whatever was playing.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using MelveLia.Voice.Core.Config;
using NAudio.Wave;

namespace MelveLia.Voice.Core.Audio;

/// <summary>
/// Voice-owned recording cues backed by one embedded WAV per kind. The app
/// settings toggle gates the start, stop and busy cues.
/// </summary>
public static class ListenChime
{
    /// <summary>
    /// Filled lazily by GetWav; entries are not removed here, so each resource is read from the
    /// assembly at most once per stored entry.
    /// </summary>
    static readonly ConcurrentDictionary<ListenChimeKind, byte[]> WavCache = new();

    /// <summary>
    /// Any kind other than Stop, Confirm and Busy, including Start, maps to the start file name on
    /// disk, which differs from the embedded resource name.
    /// </summary>
    public static string FileName(ListenChimeKind kind) => kind switch
    {
        ListenChimeKind.Stop => "listen-stop.wav",
        ListenChimeKind.Confirm => "listen-confirm.wav",
        ListenChimeKind.Busy => "listen-busy.wav",
        _ => "listen-start.wav"
    };

    public static ReadOnlyMemory<byte> WavBytesFor(ListenChimeKind kind) => GetWav(kind);

    /// <summary>Materializes the WAV under VoicePaths.Root.</summary>
    public static string EnsureWav(ListenChimeKind kind)
    {
        var wav = GetWav(kind);
        VoicePaths.EnsureRoot();
        var path = Path.Combine(VoicePaths.Root, FileName(kind));
        // A stale or edited file on disk is replaced with the embedded bytes before it is played.
        if (!File.Exists(path) || !File.ReadAllBytes(path).AsSpan().SequenceEqual(wav))
            File.WriteAllBytes(path, wav);
        return path;
    }

    public static void PlayStart(int afterMs = 0)
    {
        if (!VoiceConfig.Load().RecordingSounds) return;          // Settings -> Sounds toggle
        PlayAsync(ListenChimeKind.Start, afterMs);
    }

    public static void PlayStop()
    {
        if (!VoiceConfig.Load().RecordingSounds) return;
        PlayAsync(ListenChimeKind.Stop);
    }

    /// <summary>
    /// Unlike the other cues, this one does not check RecordingSounds.
    /// </summary>
    public static void PlayConfirm() => PlayAsync(ListenChimeKind.Confirm);

    public static void PlayBusy()
    {
        if (!VoiceConfig.Load().RecordingSounds) return;
        PlayAsync(ListenChimeKind.Busy);
    }

    /// <summary>
    /// Callers never block: the delay and playback run on a pool thread, and failures, including a
    /// missing resource, are logged rather than thrown. The 60 ms silence prefix is added only to a
    /// delayed Start cue, e.g. PlayStart(200) sleeps 200 ms then plays with leading silence, while
    /// PlayStart() plays with none.
    /// </summary>
    static void PlayAsync(ListenChimeKind kind, int afterMs = 0) => ThreadPool.QueueUserWorkItem(_ =>
    {
        try
        {
            if (afterMs > 0) Thread.Sleep(afterMs);
            PlayFile(EnsureWav(kind), afterMs > 0 && kind == ListenChimeKind.Start ? StartChimeSilencePrefixMs : 0);
        }
        catch (Exception e) { VoiceLog.Write("chime failed " + FileName(kind), e); }
    });

    static readonly object PlayGate = new();
    static WaveOutEvent? Player;
    static WaveStream? Reader;

    static void PlayFile(string path, int prefixMs = 0)
    {
        PlaybackMuter.EnsureOursAudible();
        lock (PlayGate)
        {
            // A new cue replaces the previous one immediately.
            StopLocked();
            var reader = new WaveFileReader(path);
            IWaveProvider source = reader;
            if (prefixMs > 0) source = new PrefixedSilence(reader, prefixMs);
            // DeviceNumber -1 selects the default wave output device.
            var output = new WaveOutEvent { DesiredLatency = 100, NumberOfBuffers = 3, DeviceNumber = -1 };
            output.Init(source);
            Reader = reader;
            Player = output;
            output.PlaybackStopped += (_, e) =>
            {
                if (e.Exception is { } fault) VoiceLog.Write("chime waveout", fault);
                // Dispose on a worker, never on the driver thread playback died
                // on; re-check identity so a newer chime is not stopped.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    lock (PlayGate) { if (Player == output) StopLocked(); }
                });
            };
            output.Play();
        }
    }
    /// <summary>
    /// Caller must hold PlayGate. Fields are cleared first, and each call has its own try, so a
    /// failed Stop or Dispose never skips the remaining cleanup.
    /// </summary>
    static void StopLocked()
    {
        var output = Player; var reader = Reader;
        Player = null; Reader = null;
        if (output is not null)
        {
            try { output.Stop(); } catch (Exception) { }
            try { output.Dispose(); } catch (Exception) { }
        }
        try { reader?.Dispose(); } catch (Exception) { }
    }

    internal const int StartChimeSilencePrefixMs = 60;

    // Leading silence, rounded down to whole blocks, before the source's samples.
    sealed class PrefixedSilence(IWaveProvider source, int prefixMs) : IWaveProvider
    {
        public WaveFormat WaveFormat { get; } = source.WaveFormat;
        /// <summary>
        /// Example: a 16 kHz mono 16-bit source has 32000 bytes per second, so 60 ms is 1920 bytes,
        /// a whole number of 2-byte blocks. Math.Max guards against a BlockAlign of zero.
        /// </summary>
        int _remain = (int)(source.WaveFormat.AverageBytesPerSecond * (prefixMs / 1000.0))
            is var prefix
            ? prefix - prefix % Math.Max(1, source.WaveFormat.BlockAlign)
            : 0;

        /// <summary>
        /// Silence and source data can share one call. With count 4096 and 1920 bytes left, 1920
        /// zero bytes are written, then the source fills the remaining 2176 from the moved offset,
        /// and the return is 1920 plus what the source read.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            var silence = 0;
            if (_remain > 0 && count > 0)
            {
                var n = Math.Min(count, _remain);
                Array.Clear(buffer, offset, n);
                _remain -= n;
                offset += n;
                count -= n;
                silence += n;
            }
            return count > 0 ? silence + source.Read(buffer, offset, count) : silence;
        }
    }

    static byte[] GetWav(ListenChimeKind kind) => WavCache.GetOrAdd(kind, BrandWav);

    /// <summary>
    /// The resource name uses the lowercased enum name, e.g. Stop gives a name ending in
    /// voice-chime-stop.wav; a missing resource throws.
    /// </summary>
    static byte[] BrandWav(ListenChimeKind kind)
    {
        var name = "MelveLia.Voice.Core.Audio.Brand.voice-chime-" + kind.ToString().ToLowerInvariant() + ".wav";
        using var stream = typeof(ListenChime).Assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException("missing chime resource " + name);
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

}
