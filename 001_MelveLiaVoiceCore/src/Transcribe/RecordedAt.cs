using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace MelveLia.Voice.Core.Transcribe;

/// <summary>
/// When a recording says it was made. It tries what the asset says of itself,
/// then its name, then the file's own date, in that order. Metadata reading
/// is a small ISO base media file format walker.
/// </summary>
public static partial class RecordedAt
{
    // QuickTime "mac" timestamps count from midnight 1 January 1904, UTC.
    private static readonly DateTime QuickTimeEpoch = new(1904, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Embedded dates before this are treated as unset rather than as a real recording time.
    /// </summary>
    private static readonly DateTime Earliest = new(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// <c>Precise</c> is off only when a name gave a date without a time of
    /// day. Then a note shows the date alone.
    /// </summary>
    public static (DateTimeOffset When, RecordedAtSource Source, bool Precise) Of(string path)
    {
        try
        {
            // A running recorder may hold the file exclusively until it is
            // finalised and released.
            if (FromMp4(path) is { } written)
                return (written.ToLocalTime(), RecordedAtSource.Metadata, true);
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            // Not readable right now — the name still speaks for it.
        }
        if (FromName(Path.GetFileNameWithoutExtension(path)) is { } named)
            return (named.When, RecordedAtSource.FileName, named.Time);
        // The earlier of created and modified.
        var info = new FileInfo(path);
        // A missing file falls back to now, so the note is dated when it is made.
        var created = info.Exists ? info.CreationTime : DateTime.Now;
        var modified = info.Exists ? info.LastWriteTime : DateTime.Now;
        // Copying a file can set its creation time later than its last write, so the smaller of
        // the two is the closer guess.
        return (new DateTimeOffset(created < modified ? created : modified),
            RecordedAtSource.FileDate, true);
    }

    /// <summary>
    /// The asset's own account, read from its container.
    /// </summary>
    internal static DateTimeOffset? FromMp4(string path)
    {
        // ReadWrite sharing lets this open a file that another process still has open for writing.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return FromMp4(stream);
    }

    /// <summary>
    /// The creation time in the movie header (<c>moov/mvhd</c>) of an MP4, M4A or MOV, or null
    /// when there is none, it is unset, or the stream is not that container.
    /// </summary>
    internal static DateTimeOffset? FromMp4(Stream stream)
    {
        if (FindBox(stream, stream.Length, "moov") is not { } moov
            || FindBox(stream, moov.End, "mvhd") is not { } mvhd)
            return null;
        // Version 1 holds 64-bit times, version 0 32-bit ones, after the version and flags.
        var head = new byte[12];
        var wide = stream.ReadByte() == 1;
        var need = wide ? 11 : 7;
        if (mvhd.Start + 1 + need > mvhd.End || stream.ReadAtLeast(head, need, throwOnEndOfStream: false) < need)
            return null;
        var seconds = wide
            ? BinaryPrimitives.ReadUInt64BigEndian(head.AsSpan(3, 8))
            : BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(3, 4));
        // Past year 9999 is no date; before Earliest is a recorder that never set its clock.
        if (seconds > (ulong)(DateTime.MaxValue - QuickTimeEpoch).TotalSeconds) return null;
        var created = QuickTimeEpoch.AddSeconds(seconds);
        return created < Earliest ? null : new DateTimeOffset(created);
    }

    /// <summary>
    /// Finds the first box of a given type among the boxes up to
    /// <paramref name="end"/>. It returns the payload's (offset, end) and leaves
    /// the stream at the payload. Only headers are read; payloads are
    /// skipped. A malformed box ends the walk.
    /// </summary>
    private static (long Start, long End)? FindBox(Stream stream, long end, string type)
    {
        var header = new byte[16];
        // The 4096 cap bounds the walk over a file that repeats tiny boxes.
        for (var i = 0; i < 4096 && stream.Position + 8 <= end; i++)
        {
            var start = stream.Position;
            if (stream.Read(header.AsSpan(0, 8)) < 8) return null;
            long size = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(0, 4));
            var name = Encoding.ASCII.GetString(header, 4, 4);
            var payload = start + 8;
            // A size of 1 means a 64-bit size follows the type, making the header 16 bytes instead
            // of 8.
            if (size == 1)
            {
                if (stream.Read(header.AsSpan(8, 8)) < 8) return null;
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(header.AsSpan(8, 8));
                payload = start + 16;
            }
            else if (size == 0) size = end - start;
            // A size smaller than its own header, or one reaching past the parent, stops the walk
            // rather than seeking backwards or out of range.
            if (size < payload - start || start + size > end) return null;
            if (name == type)
            {
                stream.Position = payload;
                return (payload, start + size);
            }
            stream.Position = start + size;
        }
        return null;
    }

    /// <summary>
    /// A date, and maybe a clock time, written into the name by a recorder or
    /// a phone. Out-of-range fields fail the match rather than wrapping.
    /// </summary>
    /// <remarks>
    /// Date and time may have separators between their parts. Date and time
    /// are joined by <c>T</c>, a space, <c>_</c>, <c>-</c> or <c>at</c>. The
    /// time of day is optional.
    /// </remarks>
    internal static (DateTimeOffset When, bool Time)? FromName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var m = NameDate().Match(name);
        // An empty or unmatched group reads as zero, so a missing hour, minute or second becomes
        // midnight or the start of the minute.
        int Part(string i) => m.Groups[i].Success && m.Groups[i].Value.Length > 0
            ? int.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture) : 0;
        if (!m.Success) return null;
        var y = Part("y"); var mo = Part("mo"); var d = Part("d");
        var h = Part("h"); var mi = Part("mi"); var s = Part("s");
        // DaysInMonth rejects days such as 31 April or 29 February outside a leap year, so no date
        // rolls into the next month.
        if (y < 2000 || mo is < 1 or > 12 || d < 1 || d > DateTime.DaysInMonth(y, mo)
            || h > 23 || mi > 59 || s > 59) return null;
        var when = new DateTime(y, mo, d, h, mi, s, DateTimeKind.Local);
        // A name dated in the future is not trusted.
        if (when > DateTime.Now.AddDays(2)) return null;
        // Precise follows whether the hour group matched; a name with an hour but no seconds still
        // counts as timed, with seconds taken as zero.
        return (new DateTimeOffset(when), m.Groups["h"].Success);
    }

    /// <summary>
    /// The lookarounds keep the year from matching inside a longer run of digits, so "120240101"
    /// gives no date.
    /// </summary>
    [GeneratedRegex(
        @"(?<!\d)(?<y>20\d\d)[-_. ]?(?<mo>[01]\d)[-_. ]?(?<d>[0-3]\d)" +
        @"(?:(?:[ _T-]|\s*at\s*)(?<h>[0-2]\d)[-_.:h ]?(?<mi>[0-5]\d)" +
        @"(?:[-_.:m ]?(?<s>[0-5]\d))?)?(?!\d)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex NameDate();
}
