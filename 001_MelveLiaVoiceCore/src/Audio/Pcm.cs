namespace MelveLia.Voice.Core.Audio;

/// Mixes the capture device stream into mono 16kHz float32 PCM and
/// writes 16-bit WAV files (kept alongside each transcript for later re-processing).
/// Linear interpolation resampling is plenty for speech.
public static class Pcm
{
    public const int TargetRate = 16000;

    /// Leading window length (seconds) to skip when measuring voice RMS.
    public const double SilenceSkipLeadingSeconds = 0.45;

    /// RMS threshold for speech versus sheer silence.
    public const float SpeechRms = 0.008f;

    /// Minimum speech frames after the lead skip for real dialog.
    public const int MinSpeechFrames = 10;

    /// <summary>Where interleaved multi-channel audio is folded down to one mono
    /// stream, so the devices can be mixed frame-for-frame before resampling.</summary>
    public static float[] ToMonoFloat(float[] interleaved, int channels)
    {
        // Mono input comes back as the same array with no copy; any trailing partial frame is
        // dropped on the multi-channel path.
        if (channels <= 1) return interleaved;
        int frames = interleaved.Length / channels;
        float[] mono = new float[frames];
        for (int f = 0; f < frames; f++)
        {
            float sum = 0;
            int idx = f * channels;
            for (int c = 0; c < channels; c++) sum += interleaved[idx + c];
            mono[f] = sum / channels;
        }
        return mono;
    }

    public static float[] Resample(float[] mono, int sourceRate, int targetRate = TargetRate)
    {
        ArgumentNullException.ThrowIfNull(mono);
        // Returning the input array itself means callers get the same buffer back when no
        // resampling is needed, so an in-place edit of the result also changes the source.
        if (sourceRate == targetRate || mono.Length == 0) return mono;
        // Checked after the early return, so a zero or negative source rate goes through without
        // an error when the input is empty or the rates match.
        if (sourceRate <= 0) throw new ArgumentOutOfRangeException(nameof(sourceRate));

        // Same linear-interpolation resampler the streaming path uses, fed everything
        // once and flushed — one implementation, so the live and batch paths cannot
        // drift apart on edge handling.
        StreamResampler resampler = new(sourceRate, targetRate);
        float[] body = resampler.Process(mono);
        float[] tail = resampler.Flush();
        // Skips the concatenation copy when the flush produced nothing.
        if (tail.Length == 0) return body;
        float[] outArr = new float[body.Length + tail.Length];
        body.CopyTo(outArr, 0);
        tail.CopyTo(outArr, body.Length);
        return outArr;
    }

    public static float[] To16kHzMono(float[] interleaved, int sourceRate, int channels)
    {
        ArgumentNullException.ThrowIfNull(interleaved);
        // A channel count of zero or less is treated as mono.
        return Resample(ToMonoFloat(interleaved, Math.Max(1, channels)), sourceRate);
    }

    /// <summary>Streaming variant — fold to mono, then resample through the caller's
    /// StreamResampler, which carries phase across windows.</summary>
    public static float[] To16kHzMono(float[] interleaved, int channels, StreamResampler resampler)
    {
        ArgumentNullException.ThrowIfNull(interleaved);
        ArgumentNullException.ThrowIfNull(resampler);
        float[] mono = ToMonoFloat(interleaved, Math.Max(1, channels));
        // A passthrough resampler returns the folded mono buffer unchanged, which is the caller's
        // own array when channels is 1.
        return resampler.IsPassthrough ? mono : resampler.Process(mono);
    }

    /// <summary>Uniform linear gain in place — the shared mixdown's per-source knob.
    /// Clamps into [-1,1] after the scale, so a boost can't push the mix past full
    /// scale and hard-clip the ASR input.</summary>
    public static void ApplyGain(float[] samples, float gain)
    {
        if (samples == null || samples.Length == 0) return;
        // Gains within 1% of unity are a no-op, which leaves samples unclamped as well.
        if (gain >= 0.99f && gain <= 1.01f) return;
        // The gain is bounded to 0.25..3.0, so a gain of 10 scales by 3 and a gain of 0 scales by
        // 0.25 instead of silencing.
        float g = (float)Math.Clamp(gain, 0.25, 3.0);
        for (int i = 0; i < samples.Length; i++)
            samples[i] = Math.Clamp(samples[i] * g, -1f, 1f);
    }

    public static float[] Int16BytesToFloat(byte[] buffer, int bytes)
    {
        // An odd byte count drops the last byte; the samples are read as little-endian on the
        // usual platforms, and -32768 maps to exactly -1.0.
        int count = bytes / 2;
        float[] outArr = new float[count];
        for (int i = 0; i < count; i++)
            outArr[i] = BitConverter.ToInt16(buffer, i * 2) / 32768f;
        return outArr;
    }

    /// <summary>True when the capture is effectively all zeros or sheer silence.
    /// Real dialog clears enough speech frames after the lead skip.</summary>
    public static bool IsNearSilence(float[]? samples, int sampleRate = TargetRate)
    {
        if (samples == null || samples.Length == 0) return true;
        // Each frame is 20 ms, for example 320 samples at 16 kHz; any partial last frame is
        // ignored.
        int frameSize = Math.Max(1, sampleRate / 50);
        int frames = samples.Length / frameSize;
        // With fewer than three frames, one RMS over the whole buffer decides instead of frame
        // counting.
        if (frames < 3)
        {
            double all = 0;
            for (int i = 0; i < samples.Length; i++)
            {
                float v = samples[i];
                all += v * v;
            }
            return Math.Sqrt(all / samples.Length) < SpeechRms;
        }

        // At 16 kHz the lead skip is round(0.45*16000/320) = round(22.5) = 22 frames, because
        // Math.Round rounds to even; it is capped so short clips skip everything.
        int lead = Math.Min(frames, (int)Math.Round(SilenceSkipLeadingSeconds * sampleRate / frameSize));
        int voiceFrames = 0;
        for (int fr = lead; fr < frames; fr++)
        {
            double sum = 0;
            int start = fr * frameSize;
            for (int i = 0; i < frameSize; i++)
            {
                float v = samples[start + i];
                sum += v * v;
            }
            float rms = (float)Math.Sqrt(sum / frameSize);
            if (rms >= SpeechRms) voiceFrames++;
        }
        // At 20 ms per frame, ten speech frames is 200 ms of audio at or above the threshold.
        return voiceFrames < MinSpeechFrames;
    }

    /// <summary>Trims leading/trailing silence (RMS per 20 ms frame). Returns the original
    /// buffer when it is already short enough or the trim would remove dialog.</summary>
    public static float[] TrimSilence(float[]? samples, int sampleRate = TargetRate, double padSeconds = 0.25)
    {
        if (samples == null || samples.Length == 0) return samples ?? Array.Empty<float>();
        int frameSize = Math.Max(1, sampleRate / 50);
        int frames = samples.Length / frameSize;
        if (frames < 3) return samples;

        float[] rms = new float[frames];
        float peak = 0f;
        for (int fr = 0; fr < frames; fr++)
        {
            double sum = 0;
            int start = fr * frameSize;
            for (int i = 0; i < frameSize; i++)
            {
                float v = samples[start + i];
                sum += v * v;
            }
            float r = (float)Math.Sqrt(sum / frameSize);
            rms[fr] = r;
            if (r > peak) peak = r;
        }

        // Runs after the RMS pass, so near-silent input comes back untouched rather than being
        // trimmed to nothing.
        if (IsNearSilence(samples, sampleRate)) return samples;

        // The threshold is relative to the loudest frame (8%), with a 0.006 floor: a 0.5 peak
        // gives 0.04.
        float thresh = Math.Max(0.006f, peak * 0.08f);
        int lo = 0;
        while (lo < frames && rms[lo] < thresh) lo++;
        int hi = frames - 1;
        while (hi > lo && rms[hi] < thresh) hi--;
        // This is reached only when no frame clears the threshold.
        if (lo >= frames) return samples;

        // The default 0.25 s of padding is round(12.5) = 12 frames at 16 kHz (rounded to even),
        // kept on each side of the speech span.
        int padFrames = Math.Max(0, (int)Math.Round(padSeconds * sampleRate / frameSize));
        int loTrim = Math.Max(0, lo - padFrames);
        int hiTrim = Math.Min(frames - 1, hi + padFrames);

        int srcFrom = loTrim * frameSize;
        int srcLen = Math.Min(samples.Length, (hiTrim + 1) * frameSize) - srcFrom;
        // When the padded span already covers the whole buffer, the original is returned with no
        // copy.
        if (srcLen <= 0 || srcLen >= samples.Length) return samples;
        float[] trimmed = new float[srcLen];
        Array.Copy(samples, srcFrom, trimmed, 0, srcLen);
        return trimmed;
    }

    /// <summary>Writes 16-bit PCM WAV at the given rate — kept next to each transcript.</summary>
    public static void WriteWavPcm16Mono(string path, float[] samples, int sampleRate = TargetRate)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        samples ??= Array.Empty<float>();
        // The RIFF size fields are 32-bit, so sample counts past about 1.07 billion overflow this
        // int.
        int dataBytes = samples.Length * 2;
        using FileStream fs = File.Create(path);
        using BinaryWriter w = new(fs);
        w.Write("RIFF"u8);
        // RIFF size = 4 ("WAVE") + 24 (fmt chunk) + 8 (data header) + data, which is 36 +
        // dataBytes.
        w.Write(36 + dataBytes);
        w.Write("WAVE"u8);
        w.Write("fmt "u8);
        w.Write(16);
        w.Write((short)1); // PCM
        w.Write((short)1); // mono
        w.Write(sampleRate);
        // Byte rate = rate * 2 bytes per mono 16-bit frame, which is 32000 at 16 kHz; the block
        // align below is 2.
        w.Write(sampleRate * 2);
        w.Write((short)2);
        w.Write((short)16);
        w.Write("data"u8);
        w.Write(dataBytes);
        for (int i = 0; i < samples.Length; i++)
        {
            float v = Math.Clamp(samples[i], -1f, 1f);
            // Scaling by 32767 keeps -1.0 at -32767, so the short cast cannot overflow.
            w.Write((short)Math.Round(v * 32767f));
        }
    }
}
