/*
 * Checks the microphone path and the level meter. Stereo 48 kHz 16-bit buffers become floats, then
 * are mixed to mono and resampled to 16 kHz. Uneven blocks fed through one StreamResampler into a
 * PcmChunks take, then flushed, must match a one-shot conversion of the whole buffer.
 * MicLevelMeter is driven by a relay capture or a throwing factory to check its levels, decay, mic
 * release and open errors.
 */
using MelveLia.Voice.Core.Audio;
using MelveLia.Voice.Core.Config;

namespace MelveLia.Voice.Tests;

[Collection("VoicePaths")]
public sealed class MicAudioTests : IDisposable
{
    public MicAudioTests() => VoicePaths.SetRootForTests(Directory.CreateTempSubdirectory("voice-mic").FullName);

    public void Dispose() => VoicePaths.SetRootForTests(null);

    /// <summary>48 kHz stereo 16-bit, as a capture endpoint hands it over: a tone on the left, silence on the right.</summary>
    private static byte[] Stereo48k(double hz, int frames)
    {
        // Four bytes per frame; only the left sample at i*4 is written, so the right channel stays
        // zero, and 16000 of 32768 puts the tone near half scale.
        var bytes = new byte[frames * 4];
        for (var i = 0; i < frames; i++)
            BitConverter.TryWriteBytes(bytes.AsSpan(i * 4), (short)(16000 * Math.Sin(2 * Math.PI * hz * i / 48000)));
        return bytes;
    }

    private static double Rms(ReadOnlySpan<float> s)
    {
        double sum = 0;
        foreach (var v in s) sum += v * v;
        // An empty span divides zero by zero and yields NaN.
        return Math.Sqrt(sum / s.Length);
    }

    [Fact]
    public void CaptureBuffersBecomeOneTakeAt16kHzMono()
    {
        var raw = Stereo48k(440, 48000);
        // One resampler carries its state across blocks, which keeps the chunked output equal to
        // the one-shot conversion.
        var resampler = new StreamResampler(48000, Pcm.TargetRate);
        var take = new PcmChunks();
        // Uneven blocks, as the endpoint's callbacks deliver them.
        for (var at = 0; at < raw.Length;)
        {
            // Blocks of 1,764 frames: 192,000 bytes make 27 full blocks and a last one of 372
            // frames.
            var block = raw.AsSpan(at, Math.Min(1764 * 4, raw.Length - at)).ToArray();
            take.Add(Pcm.To16kHzMono(Pcm.Int16BytesToFloat(block, block.Length), 2, resampler));
            at += block.Length;
        }
        // Flush adds what the resampler still holds, so the take covers the whole second.
        take.Add(resampler.Flush());

        var samples = take.ToArray();
        var whole = Pcm.To16kHzMono(Pcm.Int16BytesToFloat(raw, raw.Length), 48000, 2);
        Assert.Equal(16000, samples.Length);
        Assert.Equal(whole, samples, (a, b) => Math.Abs(a - b) < 1e-5f);
        // Left at about half scale, right silent: the mono mix is a quarter scale.
        Assert.InRange(Rms(samples.AsSpan(1000, 14000)), 0.24 / Math.Sqrt(2), 0.26 / Math.Sqrt(2));
        // ToArray hands over the take and empties it, so a second call returns nothing.
        Assert.Empty(take.ToArray());
    }

    [Fact]
    public void ToneAboveTheNewNyquistIsFilteredOut()
    {
        // 10 kHz is above the 8 kHz Nyquist limit of 16 kHz output, so it must be removed, not
        // folded down; the window skips 1,000 samples at each end.
        var floats = Pcm.Int16BytesToFloat(Stereo48k(10_000, 48000), 48000 * 4);
        Assert.True(Rms(Pcm.To16kHzMono(floats, 48000, 2).AsSpan(1000, 14000)) < 0.001);
    }

    /// <summary>
    /// Over 320 samples, silence gives 0, 0.01 (−40 dBFS) lands at 15/45, and 0.9 reaches the top
    /// of the scale.
    /// </summary>
    [Theory]
    [InlineData(0f, 0f)]
    [InlineData(0.01f, 15f / 45)]
    [InlineData(0.9f, 1f)]
    public void LevelMapsDecibelsBetweenFloorAndCeiling(float amplitude, float level)
        => Assert.Equal(level, MicLevelMeter.LevelOf(Enumerable.Repeat(amplitude, 320).ToArray()), 3);

    [Fact]
    public async Task MeterShowsTheMicLevelAndReleasesTheMicOnStop()
    {
        var mic = new RelayCapture();
        using var meter = new MicLevelMeter(() => mic);
        await meter.StartAsync();
        Assert.True(meter.IsOpen);

        // After one push, the first poll reports its level and a poll with nothing new falls to
        // 0.8 of it.
        mic.Push(Enumerable.Repeat(0.1f, 320).ToArray());
        var loud = meter.Poll();
        Assert.Equal(MicLevelMeter.LevelOf(Enumerable.Repeat(0.1f, 320).ToArray()), loud);
        Assert.Equal(loud * 0.8f, meter.Poll(), 4);

        await meter.StopAsync();
        Assert.False(meter.IsOpen);
        Assert.True(mic.Released);
        // Samples pushed after StopAsync aren't metered: the level keeps decaying instead of
        // rising to the louder push.
        mic.Push(Enumerable.Repeat(0.5f, 320).ToArray());
        Assert.True(meter.Poll() < loud * 0.8f);
    }

    [Fact]
    public async Task MicThatWillNotOpenLeavesAnErrorToRetry()
    {
        // A throwing factory still lets StartAsync complete, leaving IsOpen false and Error set.
        using var meter = new MicLevelMeter(() => throw new InvalidOperationException("no device"));
        await meter.StartAsync();
        Assert.False(meter.IsOpen);
        Assert.NotNull(meter.Error);
    }
}
