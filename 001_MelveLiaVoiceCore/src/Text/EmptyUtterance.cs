using System.Text.RegularExpressions;
using MelveLia.Voice.Core.Audio;

namespace MelveLia.Voice.Core.Text;

/// <summary>
/// Decides whether a transcribed utterance is an empty result that Whisper produced over
/// silence, noise or a pause, rather than speech. Such a result is dropped rather than
/// polished and inserted.
/// </summary>
public static class EmptyUtterance
{
    public const float ClearSpeechRms = 0.02f;
    public const float ClearSpeechFloorRatio = 3f;
    public const int ClearSpeechFrames = 8;

    static readonly Regex NonWord = new("[^a-z0-9\\s]+", RegexOptions.Compiled);
    static readonly Regex Spaces = new("\\s+", RegexOptions.Compiled);

    /// <summary>
    /// Phrases Whisper emits for non-speech audio. They are matched against the WHOLE normalised
    /// transcript, so only an utterance made of these and nothing else is rejected. A sentence
    /// that merely ends in one survives.
    /// </summary>
    static readonly HashSet<string> Hallucinations = new(StringComparer.Ordinal)
    {
        "thanks for watching",
        "you", "the", "a", "i", "oh", "ah", "uh", "um", "hmm", "mm", "mm hmm", "so",
    };

    /// <summary>
    /// A bare, content-free reply such as "yeah" or "thank you". On a short take it is kept only
    /// when the audio carries clear speech.
    /// </summary>
    static readonly HashSet<string> Replies = new(StringComparer.Ordinal)
    {
        "yeah", "yes", "yep", "yup", "yea",
        "thank you", "thanks", "thank you very much",
        "okay", "ok", "bye", "you are welcome", "youre welcome",
    };

    public static bool ShouldSkip(string? text, float[]? samples, int sampleRate = Pcm.TargetRate)
    {
        // No audio is always skipped, whatever the text says.
        if (samples is null || samples.Length == 0)
        {
            return true;
        }

        // Too quiet to be a real take: reject regardless of what Whisper guessed.
        if (Pcm.IsNearSilence(samples, sampleRate))
        {
            return true;
        }

        // Lowercases and turns each run of non-alphanumerics into a space, so "Thanks for
        // watching!" becomes "thanks for watching".
        var normalized = Normalize(text);
        // This runs before the length check, so a long take transcribed as just "you" is still
        // dropped.
        if (Hallucinations.Contains(normalized))
        {
            return true;
        }

        // A take longer than 2.5 s is kept whatever its level.
        if ((double)samples.Length / sampleRate > 2.5)
        {
            return false;
        }

        // A bare reply on a short take is dropped unless the audio carries clear speech.
        return Replies.Contains(normalized) && !HasClearSpeech(samples, sampleRate);
    }

    /// <summary>
    /// Whether a transcript is one of the phrases above. This is the same check
    /// <see cref="ShouldSkip"/> makes, without its audio checks, for callers that have a
    /// transcript and no samples.
    /// </summary>
    public static bool IsHallucination(string? text)
    {
        var normalized = Normalize(text);
        // An empty transcript is never reported as a hallucination. Replies count here even though
        // ShouldSkip keeps them on long or clear takes.
        return normalized.Length > 0 && (Hallucinations.Contains(normalized) || Replies.Contains(normalized));
    }

    /// <summary>
    /// Whether the audio carries clear speech. A 20 ms window counts as clear when its level
    /// reaches <see cref="ClearSpeechRms"/>, or <see cref="ClearSpeechFloorRatio"/> times the
    /// room floor (the 10th-percentile window), whichever is higher. The audio counts as clear
    /// speech when at least <see cref="ClearSpeechFrames"/> such windows follow the first 0.45 s.
    /// </summary>
    internal static bool HasClearSpeech(float[] samples, int sampleRate = Pcm.TargetRate)
    {
        // 20 ms windows with no overlap, RMS each: window q spans [q * win, (q + 1) * win).
        var win = Math.Max(1, sampleRate / 50);
        // At 16 kHz a window is 320 samples. Leftover samples past the last full window are
        // ignored.
        var frames = samples.Length / win;
        if (frames == 0)
        {
            return false;
        }

        var rms = new float[frames];
        for (var i = 0; i < frames; i++)
        {
            double sum = 0;
            var start = i * win;
            for (var j = 0; j < win; j++)
            {
                var v = samples[start + j];
                sum += v * v;
            }

            rms[i] = (float)Math.Sqrt(sum / win);
        }

        // The room floor is the 10th-percentile window.
        var sorted = (float[])rms.Clone();
        Array.Sort(sorted);
        // The sorted index is frames / 10, so with 25 windows the floor is sorted[2].
        var floor = sorted[frames / 10];
        // For example, a floor of 0.01 gives a clearance of 0.03, and a floor of 0.005 gives 0.02.
        var clearance = Math.Max(ClearSpeechRms, floor * ClearSpeechFloorRatio);

        // Windows in the first 0.45 s are not counted.
        var skip = Math.Min(frames, (int)Math.Round(Pcm.SilenceSkipLeadingSeconds * sampleRate / win));
        // At 16 kHz, 0.45 × 16000 / 320 = 22.5, which Math.Round's default to-even rounding makes
        // 22 windows. Min keeps a short take from skipping past its end.
        var count = 0;
        for (var i = skip; i < frames; i++)
        {
            if (rms[i] >= clearance)
            {
                count++;
            }
        }

        // Eight 20 ms windows is 160 ms of clear audio.
        return count >= ClearSpeechFrames;
    }

    static string Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return "";
        }

        var s = text.Trim().ToLowerInvariant();
        s = NonWord.Replace(s, " ");
        s = Spaces.Replace(s, " ").Trim();
        return s;
    }
}
