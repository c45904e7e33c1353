/*
 * Checks how RecordedAt dates a recording. A creation time in an MP4 movie header, in either the
 * 32-bit or 64-bit layout, wins over a date in the file name, and a header dated 1990 is passed
 * over in favour of the name. Mp4 builds a minimal box tree so no fixture file is needed. FromName
 * is also shown returning null for names without a real past date.
 */
using System.Buffers.Binary;
using System.Text;
using MelveLia.Voice.Core.Transcribe;

namespace MelveLia.Voice.Tests;

public class RecordedAtTests
{
    private readonly string _dir = Directory.CreateTempSubdirectory("voice-recorded").FullName;

    /// <summary>An ftyp box, then moov holding a version-0 or version-1 mvhd.</summary>
    private static byte[] Mp4(DateTime createdUtc, bool wide)
    {
        // Each box is a 4-byte big-endian size that counts its own 8-byte header, then a
        // 4-character type, then the payload.
        static byte[] Box(string type, byte[] payload)
        {
            var box = new byte[8 + payload.Length];
            BinaryPrimitives.WriteUInt32BigEndian(box, (uint)box.Length);
            Encoding.ASCII.GetBytes(type).CopyTo(box, 4);
            payload.CopyTo(box, 8);
            return box;
        }
        // MP4 times count seconds from 1904-01-01 UTC. A 2023 date is about 3.76 billion seconds,
        // which still fits the 32-bit version-0 field.
        var seconds = (ulong)(createdUtc - new DateTime(1904, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        // The mvhd payload is 100 bytes for version 0 (32-bit times) or 112 bytes for version 1
        // (64-bit times). Byte 0 is the version and the creation time starts at offset 4, after
        // three flag bytes.
        var mvhd = new byte[wide ? 112 : 100];
        mvhd[0] = (byte)(wide ? 1 : 0);
        if (wide) BinaryPrimitives.WriteUInt64BigEndian(mvhd.AsSpan(4), seconds);
        else BinaryPrimitives.WriteUInt32BigEndian(mvhd.AsSpan(4), (uint)seconds);
        // A free box sits between ftyp and moov, so the reader has to step over unrelated boxes by
        // their sizes to reach the header.
        return [.. Box("ftyp", Encoding.ASCII.GetBytes("M4A \0\0\0\0")), .. Box("free", new byte[16]), .. Box("moov", Box("mvhd", mvhd))];
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TheMovieHeaderDatesTheRecordingBeforeItsName(bool wide)
    {
        var made = new DateTime(2023, 6, 1, 8, 15, 0, DateTimeKind.Utc);
        // The name carries a different date, so a Metadata source shows that the header beat the
        // name.
        var path = Path.Combine(_dir, "2020-01-01 10-00.m4a");
        File.WriteAllBytes(path, Mp4(made, wide));
        var (when, source, precise) = RecordedAt.Of(path);
        // Both sides are compared in UTC, so the machine's time zone does not affect the result.
        Assert.Equal((new DateTimeOffset(made), RecordedAtSource.Metadata, true), (when.ToUniversalTime(), source, precise));
    }

    [Theory]
    [InlineData("Recording 2024-03-05 at 14.30.m4a", 2024, 3, 5, 14, 30, true)]
    [InlineData("VID_20240305_143012.mp4", 2024, 3, 5, 14, 30, true)]
    [InlineData("meeting 20240305.ogg", 2024, 3, 5, 0, 0, false)]
    public void ANameWithADateDatesAFileWithoutOne(string name, int y, int mo, int d, int h, int mi, bool precise)
    {
        var path = Path.Combine(_dir, name);
        // A 1990 header date is present, yet the expected source is FileName, so that header time
        // is not used.
        File.WriteAllBytes(path, Mp4(new DateTime(1990, 1, 1, 0, 0, 0, DateTimeKind.Utc), false));
        var at = RecordedAt.Of(path);
        Assert.Equal(RecordedAtSource.FileName, at.Source);
        // Subtracting the seconds lets "143012" compare as 14:30. When.DateTime is the clock time
        // of the offset, matching the unspecified-kind expected value.
        Assert.Equal(new DateTime(y, mo, d, h, mi, 0), at.When.DateTime.AddSeconds(-at.When.Second));
        Assert.Equal(precise, at.Precise);
    }

    /// <summary>
    /// FromName returns null for each of these names.
    /// </summary>
    [Theory]
    [InlineData("2024-02-30 10-00")] // no such day
    [InlineData("2024-03-05 25-00")] // no such hour -> the date alone is not taken either
    [InlineData("120240305")] // the year inside a longer number
    [InlineData("2099-01-01")] // in the future
    public void NamesThatDoNotHoldARealPastDateGiveNone(string name) => Assert.Null(RecordedAt.FromName(name));
}
