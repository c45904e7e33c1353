// Stands in for Concentus.Oggfile's OpusOggReadStream, which Concentus 2.2.3 does not hold and
// no served package has: a small Ogg page reader with only the members AudioFile calls. The
// packets it hands out are decoded by the caller with Concentus' own decoder.
using System.Buffers.Binary;
using Concentus;

namespace Concentus.Oggfile;

/// <summary>
/// Reads the audio packets of the first Opus stream in an Ogg file, in order, forward only.
/// The two header packets (OpusHead, OpusTags) are read and not handed out; packets that run
/// across pages are joined. A malformed or cut page ends the stream with <see cref="LastError"/>.
/// </summary>
internal sealed class OpusOggReadStream
{
    private const int Rate = 48000;
    private readonly Stream _stream;
    private readonly Queue<byte[]> _ready = new();
    private readonly MemoryStream _partial = new();
    private int? _serial;
    private int _headers;
    private bool _ended;
    private TimeSpan? _total;

    /// <summary>The decoder is the caller's to use; packets come out raw.</summary>
    public OpusOggReadStream(IOpusDecoder decoder, Stream stream)
    {
        ArgumentNullException.ThrowIfNull(decoder);
        _stream = stream ?? throw new ArgumentNullException(nameof(stream));
    }

    /// <summary>Why the stream ended early, or null.</summary>
    public string? LastError { get; private set; }

    public bool CanSeek => _stream.CanSeek;

    /// <summary>From the last page's granule position, less the pre-skip; zero when unknown.</summary>
    public TimeSpan TotalTime => _total ??= ReadTotalTime();

    public bool HasNextPacket
    {
        get
        {
            while (_ready.Count == 0 && !_ended) ReadPage();
            return _ready.Count > 0;
        }
    }

    public byte[]? ReadNextRawPacket() => HasNextPacket ? _ready.Dequeue() : null;

    private void ReadPage()
    {
        var head = new byte[27];
        var got = _stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        if (got == 0) { _ended = true; return; }
        if (got < head.Length || !head.AsSpan(0, 4).SequenceEqual("OggS"u8)) { End("Not an Ogg page"); return; }
        var lacing = new byte[head[26]];
        if (_stream.ReadAtLeast(lacing, lacing.Length, throwOnEndOfStream: false) < lacing.Length) { End("Cut-off Ogg page"); return; }
        var body = new byte[lacing.Sum(l => (int)l)];
        if (_stream.ReadAtLeast(body, body.Length, throwOnEndOfStream: false) < body.Length) { End("Cut-off Ogg page"); return; }

        // Pages of any other logical stream in the file are passed over.
        var serial = BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(14));
        _serial ??= serial;
        if (serial != _serial) return;
        // A page that does not continue a packet drops whatever was left open before it.
        if ((head[5] & 1) == 0) _partial.SetLength(0);
        var at = 0;
        foreach (var length in lacing)
        {
            _partial.Write(body, at, length);
            at += length;
            // A lacing value under 255 closes the packet; 255 carries it on.
            if (length < 255)
            {
                Packet(_partial.ToArray());
                _partial.SetLength(0);
            }
        }
        if ((head[5] & 4) != 0) _ended = true;
    }

    private void Packet(byte[] packet)
    {
        if (_headers == 0)
        {
            if (!packet.AsSpan().StartsWith("OpusHead"u8)) { End("Not an Opus stream"); return; }
            _headers++;
            return;
        }
        if (_headers == 1)
        {
            _headers++;
            return;
        }
        if (packet.Length > 0) _ready.Enqueue(packet);
    }

    private void End(string error)
    {
        LastError = error;
        _ended = true;
    }

    private TimeSpan ReadTotalTime()
    {
        if (!_stream.CanSeek) return TimeSpan.Zero;
        var was = _stream.Position;
        try
        {
            // The pre-skip sits in OpusHead on the first page: 27 header bytes, the lacing
            // table, then 10 bytes into the packet.
            var first = new byte[27 + 255 + 19];
            _stream.Position = 0;
            var n = _stream.ReadAtLeast(first, first.Length, throwOnEndOfStream: false);
            var headAt = n >= 27 ? 27 + first[26] : n;
            var preSkip = headAt + 12 <= n && first.AsSpan(headAt).StartsWith("OpusHead"u8)
                ? BinaryPrimitives.ReadUInt16LittleEndian(first.AsSpan(headAt + 10)) : 0;

            // The last page starts within the last 64 KiB, the largest a page can be.
            var tail = new byte[(int)Math.Min(_stream.Length, 65536 + 27)];
            _stream.Position = _stream.Length - tail.Length;
            n = _stream.ReadAtLeast(tail, tail.Length, throwOnEndOfStream: false);
            for (var i = n - 27; i >= 0; i--)
            {
                if (!tail.AsSpan(i).StartsWith("OggS"u8)) continue;
                var granule = BinaryPrimitives.ReadInt64LittleEndian(tail.AsSpan(i + 6));
                // -1 marks a page on which no packet ends.
                if (granule < 0) continue;
                return TimeSpan.FromSeconds(Math.Max(0, granule - preSkip) / (double)Rate);
            }
            return TimeSpan.Zero;
        }
        finally
        {
            _stream.Position = was;
        }
    }
}
