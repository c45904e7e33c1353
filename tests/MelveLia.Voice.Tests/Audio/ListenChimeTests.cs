/*
 * For every cue kind, EnsureWav returns a path named by FileName that opens as a WAV between 50 ms
 * and 1 s long. After the file is overwritten, a second EnsureWav call leaves exactly
 * WavBytesFor's bytes on disk.
 */
using MelveLia.Voice.Core.Audio;
using MelveLia.Voice.Core.Config;
using NAudio.Wave;

namespace MelveLia.Voice.Tests;

[Collection("VoicePaths")]
public sealed class ListenChimeTests : IDisposable
{
    public ListenChimeTests() => VoicePaths.SetRootForTests(Directory.CreateTempSubdirectory("voice-chime").FullName);

    public void Dispose() => VoicePaths.SetRootForTests(null);

    [Fact]
    public void EachCueIsAPlayableWavWrittenOnceUnderItsName()
    {
        foreach (var kind in Enum.GetValues<ListenChimeKind>())
        {
            var path = ListenChime.EnsureWav(kind);
            Assert.Equal(ListenChime.FileName(kind), Path.GetFileName(path));
            using (var wav = new WaveFileReader(path))
                Assert.InRange(wav.TotalTime.TotalMilliseconds, 50, 1000);
            // Overwriting with text shows the second call rewrites a changed file rather than
            // trusting that one exists.
            File.WriteAllText(path, "edited");
            Assert.Equal(ListenChime.WavBytesFor(kind).ToArray(), File.ReadAllBytes(ListenChime.EnsureWav(kind)));
        }
    }
}
