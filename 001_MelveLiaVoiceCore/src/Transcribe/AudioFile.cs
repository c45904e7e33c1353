using Concentus;
using Concentus.Oggfile;
using MelveLia.Voice.Core.Audio;
using NAudio.Wave;

namespace MelveLia.Voice.Core.Transcribe;

/// <summary>
/// How much audio a recording may decode to, whatever its container claims:
/// twice the stated duration plus a minute, and never more than
/// <see cref="AbsoluteMax"/>. Decoding also stops when memory runs low.
/// </summary>
internal sealed class DecodeBudget
{
    public static readonly TimeSpan AbsoluteMax = TimeSpan.FromHours(12);
    private static readonly TimeSpan Slack = TimeSpan.FromMinutes(1);
    private readonly long _max;
    private long _have;
    private int _chunks;

    /// <summary>Asked every 32 chunks.</summary>
    internal static Func<bool> MemoryLow { get; set; } = MemoryPressure.IsLow;

    public DecodeBudget(TimeSpan? stated)
    {
        var max = AbsoluteMax;
        // A zero, negative or missing duration leaves the 12-hour ceiling; a 10-minute claim
        // allows 21 minutes, i.e. 20,160,000 samples at 16 kHz.
        if (stated is { } d && d > TimeSpan.Zero && d * 2 + Slack < max) max = d * 2 + Slack;
        _max = (long)(max.TotalSeconds * Pcm.TargetRate);
    }

    /// <summary>Whole-audio ceiling at this rate, for decoders that take a
    /// budget directly rather than frames they count themselves.</summary>
    public long MaxSamples => _max;

    public void Add(long frames, int rate)
    {
        // Frames are counted in 16 kHz terms so the ceiling holds whatever the source rate; 48,000
        // frames at 48 kHz add 16,000.
        _have += frames * Pcm.TargetRate / Math.Max(1, rate);
        if (_have > _max)
        {
            VoiceLog.Write("transcribe decode stopped: past " + TimeSpan.FromSeconds(_max / 16000.0) + " of audio");
            throw new TranscribeFileException(TranscribeFailure.Unreadable,
                "Too long: it decodes to more audio than the file says it holds");
        }
        // Checking memory only every 32 chunks keeps the cost of the check off each read.
        if (++_chunks % 32 == 0 && MemoryLow())
        {
            VoiceLog.Write("transcribe decode stopped: memory low");
            throw new TranscribeFileException(TranscribeFailure.Failed, "Memory is low");
        }
    }

    /// <summary>Nothing downstream does anything with a rate this far out of band.</summary>
    public static void CheckFormat(int rate, int channels)
    {
        // Out-of-range values are refused here before any buffer is sized from them, since buffers
        // are one second long at this rate.
        if (rate is < 1000 or > 384000 || channels is < 1 or > 32)
            throw new TranscribeFileException(TranscribeFailure.Unreadable,
                "Unlikely format " + rate + " Hz x" + channels);
    }
}

public sealed class TranscribeFileException : Exception
{
    public TranscribeFileException(TranscribeFailure failure, string message, Exception? inner = null)
        : base(message, inner) => Failure = failure;
    public TranscribeFailure Failure { get; }
}

/// <summary>
/// Turns a recording on disk into the mono 16 kHz floats everything downstream
/// takes. Ogg Opus and Vorbis are decoded here; anything else goes through
/// Windows Media Foundation.
/// </summary>
public static class AudioFile
{
    /// <summary>What a file must end in to be worth handing the decoders.</summary>
    public static readonly IReadOnlyList<string> Extensions =
        [".m4a", ".mp3", ".wav", ".aac", ".wma", ".mp4", ".3gp", ".flac", ".mov", ".opus", ".ogg", ".oga", ".amr", ".webm"];
    /// <summary>Accepted as audio too, so the handler can say what it is
    /// rather than that it could not be decoded.</summary>
    public static readonly IReadOnlyList<string> KnownUnsupported = [".awb"];

    /// <summary>Opus is decoded by the managed decoder, never a native library.</summary>
    static AudioFile() => OpusCodecFactory.AttemptToUseNativeLibrary = false;

    public static bool IsAudio(string path)
    {
        var ext = Path.GetExtension(path);
        return Extensions.Contains(ext, StringComparer.OrdinalIgnoreCase)
            || KnownUnsupported.Contains(ext, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The whole recording as mono 16 kHz floats, with the decoder picked by the file's first
    /// bytes. Every failure comes out as a <see cref="TranscribeFileException"/> naming why.
    /// </summary>
    public static float[] Read16kMono(string path, CancellationToken ct)
    {
        if (!File.Exists(path))
            throw new TranscribeFileException(TranscribeFailure.Missing, "The file is not there");
        var kind = Sniff(path);
        try
        {
            switch (kind)
            {
                case Kind.Opus: return ReadOpus(path, ct);
                case Kind.Vorbis: return ReadVorbis(path, ct);
                case Kind.AmrWideband:
                case Kind.OtherOgg:
                    throw new TranscribeFileException(TranscribeFailure.Unsupported, "Not a kind of audio this reads");
                // Media Foundation reads no Ogg, so a file named as one that is not is past help.
                case Kind.NotOgg when IsOggName(path):
                    throw new TranscribeFileException(TranscribeFailure.Unreadable, "Named as Ogg but is not");
                default:
                    using (var reader = new MediaFoundationReader(path)) return Decode(reader, ct);
            }
        }
        catch (Exception ex) when (ex is not (TranscribeFileException or OperationCanceledException))
        {
            throw ex is IOException or UnauthorizedAccessException
                ? new TranscribeFileException(TranscribeFailure.Failed, "Reading failed", ex)
                : new TranscribeFileException(TranscribeFailure.Unreadable, "Could not be decoded", ex);
        }
    }

    private static float[] Decode(WaveStream reader, CancellationToken ct)
    {
        ISampleProvider src = reader.ToSampleProvider();
        // Mono comes first, so the rate read next is per channel and the resampler sees one
        // channel.
        if (src.WaveFormat.Channels > 1) src = new StereoToMono(src);
        var rate = src.WaveFormat.SampleRate;

        // The channel count is taken from the reader, since src may already be mono.
        DecodeBudget.CheckFormat(rate, reader.WaveFormat.Channels);
        var budget = new DecodeBudget(reader.TotalTime);
        var resampler = rate == Pcm.TargetRate ? null : new StreamResampler(rate, Pcm.TargetRate);
        var chunks = new PcmChunks();
        // One second of mono per read, so the budget check runs about once per second of audio.
        var buf = new float[rate];

        int n;
        while ((n = src.Read(buf, 0, buf.Length)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            budget.Add(n, rate);
            // The chunk is copied out because buf is reused on the next read.
            chunks.Add(resampler is null ? buf.AsSpan(0, n).ToArray() : resampler.Process(buf.AsSpan(0, n)));
        }
        // The resampler holds back samples at the end; without Flush the tail is lost.
        if (resampler is not null) chunks.Add(resampler.Flush());
        return chunks.ToArray();
    }

    /// <summary>
    /// Opens the file as a PCM stream to play, with the reader picked by
    /// what its first bytes are.
    /// </summary>
    public static WaveStream OpenForPlayback(string path)
    {
        switch (Sniff(path))
        {
            case Kind.Opus: return new OpusWaveStream(path);
            case Kind.Vorbis: return new VorbisWaveStream(path);
            case Kind.Matroska: return new ReadToSeekWaveStream(path);
            default: return new MediaFoundationReader(path);
        }
    }

    private static bool IsOggName(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".opus" or ".ogg" or ".oga";
    }

    private static Kind Sniff(string path)
    {
        var head = new byte[290];
        int n;
        try
        {
            using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // A file shorter than 290 bytes is not an error; only the bytes read are sniffed.
            n = f.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new TranscribeFileException(TranscribeFailure.Failed, "Opening failed", ex);
        }
        return Sniff(head.AsSpan(0, n));
    }

    internal static Kind Sniff(ReadOnlySpan<byte> head)
    {
        // AMR-WB and Matroska are recognised by their leading bytes before the Ogg test.
        if (head.StartsWith("#!AMR-WB\n"u8))
            return Kind.AmrWideband;
        if (head.StartsWith((ReadOnlySpan<byte>)[0x1A, 0x45, 0xDF, 0xA3]))
            return Kind.Matroska;
        if (!head.StartsWith("OggS"u8))
            return Kind.NotOgg;
        // The first packet is the ID header, at byte 27 plus the segment
        // count at 26: "OpusHead" leads one stream, "\x01vorbis" the other.
        if (head.Length < 27)
            return Kind.OtherOgg;
        // A segment count running past what was read gives an empty span, which falls through to
        // OtherOgg.
        var first = head[Math.Min(head.Length, 27 + head[26])..];
        if (first.StartsWith("OpusHead"u8))
            return Kind.Opus;
        return first.StartsWith("\u0001vorbis"u8) ? Kind.Vorbis : Kind.OtherOgg;
    }

    /// <summary>
    /// Decodes Ogg Opus packet by packet at 48 kHz mono. Packets the codec
    /// rejects are dropped rather than ending the decode.
    /// </summary>
    private static float[] ReadOpus(string path, CancellationToken ct)
    {
        using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var dec = OpusCodecFactory.CreateDecoder(48000, 1);
        var ogg = new OpusOggReadStream(dec, f);
        var resampler = new StreamResampler(48000, Pcm.TargetRate);
        // 120 ms at 48 kHz, 5,760 samples, the longest one packet decodes to.
        var frame = new float[48000 / 1000 * 120];
        var budget = new DecodeBudget(StatedOpus(ogg));
        var chunks = new PcmChunks();
        bool any = false;
        while (ogg.HasNextPacket)
        {
            var packet = ogg.ReadNextRawPacket();
            // A null packet is taken as the end of the stream even while HasNextPacket says
            // otherwise.
            if (packet is null) break;
            ct.ThrowIfCancellationRequested();
            int n;
            try { n = dec.Decode(packet, frame, frame.Length); }
            catch (OpusException) { continue; }
            budget.Add(n, 48000);
            any = true;
            chunks.Add(resampler.Process(frame.AsSpan(0, n)));
        }
        // Only a stream in which no packet decoded fails; LastError, if any, gives the reason.
        if (!any) throw new TranscribeFileException(TranscribeFailure.Unreadable, ogg.LastError ?? "No Opus audio");
        chunks.Add(resampler.Flush());
        return chunks.ToArray();
    }

    /// <summary>
    /// Decodes a Vorbis .ogg through NVorbis. Channels are averaged here since
    /// the resampler behind it is mono-only.
    /// </summary>
    private static float[] ReadVorbis(string path, CancellationToken ct)
    {
        using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var vorbis = new NVorbis.VorbisReader(f, true);
        var channels = vorbis.Channels;

        DecodeBudget.CheckFormat(vorbis.SampleRate, channels);
        var budget = new DecodeBudget(StatedVorbis(vorbis));
        var resampler = new StreamResampler(vorbis.SampleRate, Pcm.TargetRate);
        var interleaved = new float[vorbis.SampleRate * channels];
        var mono = new float[vorbis.SampleRate];
        var chunks = new PcmChunks();

        int n;
        while ((n = vorbis.ReadSamples(interleaved, 0, interleaved.Length)) > 0)
        {
            ct.ThrowIfCancellationRequested();

            // Frames, not samples, go to the budget, and the average below takes one value per
            // frame.
            var frames = n / channels;
            budget.Add(frames, vorbis.SampleRate);
            for (var i = 0; i < frames; i++)
            {
                float sum = 0;
                for (var c = 0; c < channels; c++) sum += interleaved[i * channels + c];
                mono[i] = sum / channels;
            }

            chunks.Add(resampler.Process(mono.AsSpan(0, frames)));
        }
        chunks.Add(resampler.Flush());
        return chunks.ToArray();
    }

    private static TimeSpan? StatedOpus(OpusOggReadStream ogg)
    {
        // Without seeking the length is not known, so no stated duration is claimed; any failure
        // counts as none.
        try { return ogg.CanSeek && ogg.TotalTime > TimeSpan.Zero ? ogg.TotalTime : null; }
        catch (Exception) { return null; }
    }

    private static TimeSpan? StatedVorbis(NVorbis.VorbisReader vorbis)
    {
        try { return vorbis.TotalTime > TimeSpan.Zero ? vorbis.TotalTime : null; }
        catch (Exception) { return null; }
    }

    private sealed class StereoToMono : ISampleProvider
    {
        private ISampleProvider src;
        private readonly int _channels;
        private float[] _buffer;

        public StereoToMono(ISampleProvider source)
        {
            src = source;
            _channels = src.WaveFormat.Channels;
            _buffer = [];
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(src.WaveFormat.SampleRate, 1);
        }

        public WaveFormat WaveFormat { get; }

        public int Read(float[] buffer, int offset, int count)
        {
            // count is in output frames, so the source is asked for that many frames times the
            // channels.
            var need = count * _channels;
            if (_buffer.Length < need) _buffer = new float[need];
            // A partial last frame from the source is dropped by the integer divide.
            var got = src.Read(_buffer, 0, need) / _channels;
            for (var i = 0; i < got; i++)
            {
                float sum = 0;
                for (var c = 0; c < _channels; c++) sum += _buffer[i * _channels + c];
                buffer[offset + i] = sum / _channels;
            }
            return got;
        }
    }

    /// <summary>What a file starts as, since the bytes count where names cannot.</summary>
    internal enum Kind
    {
        NotOgg,
        Opus,
        Vorbis,
        OtherOgg,
        AmrWideband, // the #!AMR-WB\n container
        Matroska,
    }
}

/// <summary>
/// Plays Ogg Opus as 48 kHz mono float PCM. Position and length are in
/// bytes, four to a sample; packets the codec rejects are skipped.
/// </summary>
internal sealed class OpusWaveStream : WaveStream
{
    private readonly string _path;
    private FileStream? _file;
    private IOpusDecoder? _decoder;
    private OpusOggReadStream? _ogg;
    private byte[]? _held;
    private readonly float[] _frame = new float[Rate / 1000 * 120];
    private int _have, _used;
    private long _drop;
    private long _position;

    public OpusWaveStream(string path)
    {
        _path = path;
        Open();
        // Length is in bytes, four per float sample, e.g. 2 s gives 96,000 samples and 384,000
        // bytes.
        Length = (long)(_ogg!.TotalTime.TotalSeconds * Rate) * 4;
    }

    private const int Rate = 48000;
    private const int PreRoll = 80 * 48; // 80 ms, in front of a mid-file seek

    public override WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(Rate, 1);
    public override long Length { get; }

    public override long Position
    {
        get => _position;
        set
        {
            var want = Math.Clamp(value, 0, Length) / 4;
            // Reopening starts a new decoder too, so decoder state carries nothing from before the
            // seek.
            Open(); // the reader only goes forward
            // Packets are counted from the front up to the pre-roll before
            // the wanted sample; the rest is decoded and dropped on read.
            var catchup = Math.Max(0, want - PreRoll);
            var at = 0L;
            while (_ogg!.HasNextPacket)
            {
                var packet = _ogg.ReadNextRawPacket();
                if (packet is null) break;
                var s = Samples(packet);
                // The packet that crosses the catch-up point is held, so Next decodes it first
                // instead of reading past it.
                if (at + s > catchup) { _held = packet; break; }
                at += s;
            }
            // What is left past the packet start is decoded and discarded, giving the decoder up
            // to 80 ms to settle before audio is heard.
            _drop = want - at;
            // Position is set to the wanted sample even if the file ended before it.
            _position = want * 4;
        }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        int done = 0;
        // Reads stop short of a partial sample so the output stays on four-byte boundaries.
        while (done + 4 <= count)
        {
            if (_used == _have && !Next()) break;
            if (_drop > 0)
            {
                var skip = (int)Math.Min(_drop, _have - _used);
                _used += skip;
                _drop -= skip;
                continue;
            }
            var n = Math.Min(_have - _used, (count - done) / 4);
            Buffer.BlockCopy(_frame, _used * 4, buffer, offset + done, n * 4);
            _used += n;
            done += n * 4;
        }
        // _position moves only by bytes handed out; dropped pre-roll samples do not count.
        _position += done;
        return done;
    }

    private void Open()
    {
        _file?.Dispose();
        _file = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        _decoder = OpusCodecFactory.CreateDecoder(Rate, 1);
        _ogg = new OpusOggReadStream(_decoder, _file);
        _held = null;
        _have = _used = 0;
        _drop = 0;
    }

    private bool Next()
    {
        while (true)
        {
            // A held packet from a seek goes before anything new from the reader.
            var packet = _held ?? (_ogg!.HasNextPacket ? _ogg.ReadNextRawPacket() : null);
            if (packet is null) return false;
            _held = null;
            try
            {
                _have = _decoder!.Decode(packet, _frame, _frame.Length);
                _used = 0;
                return true;
            }
            catch (OpusException) { continue; }
        }
    }

    private static int Samples(byte[] packet)
    {
        // A packet that cannot be measured counts as no samples, so seek counting goes on.
        try { return Concentus.Structs.OpusPacketInfo.GetNumSamples(packet, Rate); }
        catch (OpusException) { return 0; }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _file?.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>
/// Plays a Matroska/WebM file through Media Foundation. A seek reopens the
/// file and reads through to the wanted, block-aligned position.
/// </summary>
internal sealed class ReadToSeekWaveStream : WaveStream
{
    private readonly string _path;
    private MediaFoundationReader _reader;

    public ReadToSeekWaveStream(string path)
    {
        _path = path;
        _reader = new MediaFoundationReader(_path);
    }

    public override WaveFormat WaveFormat => _reader.WaveFormat;
    public override long Length => _reader.Length;
    public override long Position
    {
        get => _reader.Position;
        set
        {
            _reader.Dispose();
            _reader = new MediaFoundationReader(_path); // read through from the start
            // Rounded down to a whole block so playback resumes on a sample frame boundary.
            var skip = Math.Clamp(value, 0, Length) / WaveFormat.BlockAlign * WaveFormat.BlockAlign;
            var buf = new byte[WaveFormat.AverageBytesPerSecond];
            while (skip > 0)
            {
                var got = _reader.Read(buf, 0, (int)Math.Min(buf.Length, skip));
                // A file shorter than the wanted position ends the skip at its end.
                if (got == 0) break;
                skip -= got;
            }
        }
    }

    public override int Read(byte[] buffer, int offset, int count) => _reader.Read(buffer, offset, count);

    protected override void Dispose(bool disposing)
    {
        if (disposing) _reader.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>
/// Plays a Vorbis .ogg as interleaved float PCM through NVorbis. Position is
/// in bytes, worked out from NVorbis's sample position and the block size.
/// </summary>
internal sealed class VorbisWaveStream : WaveStream
{
    private readonly NVorbis.VorbisReader _vorbis;
    private float[] _samples = [];

    public VorbisWaveStream(string path)
    {
        _vorbis = new NVorbis.VorbisReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), true);
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(_vorbis.SampleRate, _vorbis.Channels);
    }

    public override WaveFormat WaveFormat { get; }
    public override long Length => _vorbis.TotalSamples * WaveFormat.BlockAlign;
    public override long Position
    {
        get => _vorbis.SamplePosition * WaveFormat.BlockAlign;
        // Bytes become a sample position per channel by dividing by the block size.
        set => _vorbis.SeekTo(Math.Clamp(value, 0, Length) / WaveFormat.BlockAlign);
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        // Asking for whole blocks keeps the read on a full sample.
        var needed = count / WaveFormat.BlockAlign * WaveFormat.Channels;
        if (_samples.Length < needed) _samples = new float[needed];
        var got = _vorbis.ReadSamples(_samples, 0, needed);
        Buffer.BlockCopy(_samples, 0, buffer, offset, got * 4);
        return got * 4;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _vorbis.Dispose();
        base.Dispose(disposing);
    }
}
