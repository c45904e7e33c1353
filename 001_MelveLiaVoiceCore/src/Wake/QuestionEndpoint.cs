namespace MelveLia.Voice.Core.Wake;

/// <summary>
/// Decides when an opened question is over. Pure and clockless: the caller
/// feeds it PCM, so it is testable without a mic.
///
/// Time is counted in samples, at 16kHz mono, rather than read off a clock.
/// </summary>
public sealed class QuestionEndpoint
{
    /// <summary>
    /// Speech in the first this-many milliseconds is not counted, so the tail of what came before
    /// the opener is not taken for the start of the answer.
    /// </summary>
    public const int LeadMs = 450;

    /// <summary>
    /// How long to wait for the first speech after the prompt before deciding no question came.
    /// </summary>
    public const int NoSpeechMs = 4000;

    /// <summary>Speech done, this much silence ends it.</summary>
    public const int TrailingSilenceMs = 1200;

    /// <summary>The longest a question may run. Dictation and journal entries have no cap.</summary>
    public const int MaxMs = 30000;

    /// <summary>Trailing silence for dictation, long enough to outlast a thinking pause.</summary>
    public const int DictationTrailingSilenceMs = 1500;

    /// <summary>Journal entries are long and include pauses between sentences.</summary>
    public const int JournalTrailingSilenceMs = 3000;

    private long _samples;
    private long _lastSpeechAt = -1;
    private readonly int _trailingSilenceMs;
    private readonly int _maxMs;

    /// <param name="prerollMs">
    /// How much audio from before the opener is fed in first. The count starts that far below
    /// zero.
    /// </param>
    public QuestionEndpoint(int prerollMs = 0, bool dictation = false, bool journal = false)
    {
        // At 16 samples per millisecond, 300 ms of preroll starts the count at -4800.
        _samples = -(long)prerollMs * 16000 / 1000;
        _trailingSilenceMs = journal ? JournalTrailingSilenceMs
            : dictation ? DictationTrailingSilenceMs
                : TrailingSilenceMs;
        // int.MaxValue means that dictation and journal entries end only on silence.
        _maxMs = dictation || journal ? int.MaxValue : MaxMs;
    }

    public bool HeardSpeech => _lastSpeechAt >= 0;

    public QuestionVerdict Feed(int samples, bool speech)
    {
        _samples += samples;
        // At 16 kHz, 16000 samples make 1000 ms. Integer division rounds down to whole
        // milliseconds.
        var sinceMs = _samples * 1000 / 16000;

        // Speech during preroll or in the first 450 ms does not count.
        if (speech && sinceMs > LeadMs)
        {
            _lastSpeechAt = sinceMs;
        }

        if (!HeardSpeech)
        {
            // The 4000 ms is counted from the opener, not from the start of the preroll.
            return sinceMs >= NoSpeechMs ? QuestionVerdict.NoQuestion : QuestionVerdict.Listening;
        }

        // With the default of 1200 ms, speech last heard at 2000 ms ends the question at 3200 ms.
        return sinceMs >= _maxMs || sinceMs - _lastSpeechAt >= _trailingSilenceMs
            ? QuestionVerdict.Done
            : QuestionVerdict.Listening;
    }
}
