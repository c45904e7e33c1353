/*
 * Checks that AudioFile.Read16kMono decodes Ogg Opus and Ogg Vorbis speech to 16 kHz mono samples
 * of the expected length and level. It also checks that files it cannot read raise
 * TranscribeFileException with a Failure that says why, and that a truncated Opus file still
 * yields the audio before the cut. Fixtures come from the Data folder beside this source file, and
 * files made during a test go into a temp directory.
 */
using System.Runtime.CompilerServices;
using MelveLia.Voice.Core.Transcribe;

namespace MelveLia.Voice.Tests;

public class AudioFileTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test writes into its own fresh temp
    /// directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("voice-audio").FullName;

    /// <summary>espeak-ng saying "Hello from the test." (1.31 s), through opusenc and oggenc.</summary>
    internal static string Data(string name, [CallerFilePath] string here = "") =>
        Path.Combine(Path.GetDirectoryName(here)!, "Data", name);

    [Theory]
    [InlineData("speech.opus")]
    [InlineData("speech.ogg")]
    public void OggSpeechIsReadTo16kMono(string name)
    {
        var samples = AudioFile.Read16kMono(Data(name), CancellationToken.None);
        // Dividing by 16000 turns the sample count into seconds. The 1.31 s clip gives about 20960
        // samples, and this range would reject a result left at another rate or with interleaved
        // stereo (48 kHz gives about 3.93 s).
        Assert.InRange(samples.Length / 16000.0, 1.2, 1.45);
        var rms = Math.Sqrt(samples.Average(s => (double)s * s));
        // An RMS above 0.01 rules out silence, and the upper bound rejects samples left on an
        // integer scale instead of floats near ±1.
        Assert.InRange(rms, 0.01, 1);
    }

    [Theory]
    [InlineData("gone.opus", null, TranscribeFailure.Missing)]
    [InlineData("renamed.ogg", "ID3 not an ogg at all", TranscribeFailure.Unreadable)]
    [InlineData("speex.ogg", "speex", TranscribeFailure.Unsupported)]
    [InlineData("voice.awb", "#!AMR-WB\n", TranscribeFailure.Unsupported)]
    public void WhatCannotBeReadSaysWhy(string name, string? content, TranscribeFailure failure)
    {
        var path = Path.Combine(_dir, name);
        // The first 28 bytes are the Ogg page header with a one-entry segment table, and the next
        // 19 are the OpusHead ID header. Overwriting its 8-byte magic leaves a first page whose
        // codec is neither Opus nor Vorbis.
        if (content == "speex")
        {
            // The first page of an Ogg stream whose ID header is Speex, not Opus or Vorbis.
            var page = File.ReadAllBytes(Data("speech.opus"))[..(28 + 19)];
            "Speex   "u8.CopyTo(page.AsSpan(28));
            File.WriteAllBytes(path, page);
        }
        else if (content is not null) File.WriteAllText(path, content);
        var ex = Assert.Throws<TranscribeFileException>(() => AudioFile.Read16kMono(path, CancellationToken.None));
        Assert.Equal(failure, ex.Failure);
    }

    [Fact]
    public void ACutOpusFileGivesWhatItHolds()
    {
        var whole = File.ReadAllBytes(Data("speech.opus"));
        var path = Path.Combine(_dir, "cut.opus");
        // The last page, after the first second, loses its end.
        File.WriteAllBytes(path, whole[..^100]);
        var samples = AudioFile.Read16kMono(path, CancellationToken.None);
        // The cut removes only the tail of the last page, so about one second of complete pages
        // survives and reading returns it instead of throwing.
        Assert.InRange(samples.Length / 16000.0, 0.95, 1.05);
    }
}
