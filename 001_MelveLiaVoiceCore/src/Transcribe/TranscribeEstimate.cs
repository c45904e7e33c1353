namespace MelveLia.Voice.Core.Transcribe;

/// <summary>
/// How long the first pass of a transcription will take: the work of its parts
/// measured from the machine and the clip underneath, the seconds it has been
/// spending, and the seconds each part spent. A part begins at a guess from the
/// parts already timed and settles at its own rate once it has been watched for
/// a few seconds, and the whole of it is the parts' costs as fractions of that
/// part gone, so the bar only ever stands where the work actually stands.
/// </summary>
internal sealed class TranscribeEstimate
{
    /// <summary>How long finding and cutting speech takes, in seconds per audio second.</summary>
    internal const double FindRate = 0.0055;

    /// <summary>Speaker segmentation over the whole recording, in seconds per audio second.</summary>
    internal const double SegmentRate = 0.00046;

    /// <summary>Matching speaker turns to voices, in seconds per second of speech.</summary>
    internal const double EmbedRate = 0.0166;

    /// <summary>Recognition, in seconds per second of speech.</summary>
    internal const double TranscribeRate = 0.1;

    /// <summary>
    /// Segmentation reports no progress of its own, so the seconds it has run
    /// stand in for it, and it never reads as more than this much done until
    /// it has finished.
    /// </summary>
    internal const double SegmentCap = 0.9;

    /// <summary>Before speech is found, a recording is guessed to be mostly talk.</summary>
    internal const double SpeechGuess = 0.65;

    /// <summary>A part timed for less than this many seconds says little about its pace,
    /// and until the parts together have run this long no time left is shown.</summary>
    internal const double LeastTimed = 2.0;

    // The parts, in the order they are worked.
    private const int Find = 0, Segment = 1, Embed = 2, Speech = 3;

    // The length of the recording, in seconds.
    private readonly double _audio;
    // The length of speech found, guessed until it is.
    private double _speech;

    // The length of the speech pieces to recognize.
    private double _pieces;
    /// <summary>
    /// Whether segmentation and embedding count at all; with false they cost 0 and drop out of the
    /// fraction and the time left.
    /// </summary>
    private bool _labels;
    // How far each part has got, as a fraction of its cost.
    private readonly double[] _done = new double[4];
    // The seconds each part has spent, and the cost of the work those seconds did.
    private readonly double[] _timedSeconds = new double[4];
    private readonly double[] _timedCost = new double[4];

    /// <param name="audioSeconds">The length of the recording in seconds.</param>
    /// <param name="labels">Whether speakers will be told apart.</param>
    public TranscribeEstimate(double audioSeconds, bool labels)
    {
        _audio = Math.Max(0, audioSeconds);
        _speech = _audio * SpeechGuess;
        _pieces = _speech;
        _labels = labels;
    }

    /// <summary>
    /// How much work a part is: from the recording's length, or from the
    /// length of speech once it has been found.
    /// </summary>
    private double Cost(int part) => part switch
    {
        Find => FindRate * _audio,
        Segment => _labels ? SegmentRate * _audio : 0,
        Embed => _labels ? EmbedRate * _speech : 0,
        _ => TranscribeRate * _pieces,
    };

    /// <summary>Speech has been found: the part's cost and the next part's are known.</summary>
    public void Found(double seconds, double speechSeconds, bool labels)
    {
        _speech = Math.Max(0, speechSeconds);
        _pieces = _speech;
        _labels = labels;
        // Finding speech is finished at this point, so it counts as wholly done, and its cost now
        // uses the lengths just set.
        Timed(Find, seconds, 1);
    }

    /// <summary>Speaker segmentation has been running this many seconds.</summary>
    public void Segmenting(double seconds)
    {
        double cost = Cost(Segment);
        if (cost > 0 && _done[Segment] < 1)
        {
            // Elapsed seconds over expected seconds: cost 0.46 at pace 2 expects 0.92 s, so 0.5 s
            // reads about 0.54, held at 0.9 until the finishing call.
            _done[Segment] = Math.Min(SegmentCap, seconds / (cost * Speed()));
        }
    }

    /// <summary>
    /// Speaker turns are being matched to voices: segmentation is done, and
    /// this many of the pieces to match are.
    /// </summary>
    public void Embedding(double segmentSeconds, double embedSeconds, int done, int total)
    {
        // With nothing to match there is no fraction to give, and segmentation is left where it
        // stood too.
        if (total <= 0) return;
        Timed(Segment, segmentSeconds, 1);
        Timed(Embed, embedSeconds, Math.Clamp((double)done / total, 0, 1));
    }

    /// <summary>The speaker turns are settled.</summary>
    public void SpeakersDone()
    {
        _done[Segment] = 1;
        _done[Embed] = 1;
    }

    /// <summary>What the speech is cut down to.</summary>
    public void Pieces(double seconds) => _pieces = Math.Max(0, seconds);

    /// <summary>
    /// Recognition has spent this many seconds and got through this much of
    /// the speech.
    /// </summary>
    public void Transcribed(double seconds, double audioDone)
    {
        // With no pieces to recognize, recognition counts as done.
        Timed(Speech, seconds, _pieces <= 0 ? 1 : Math.Clamp(audioDone / _pieces, 0, 1));
    }

    /// <summary>The whole of the work done, from 0 to 1.</summary>
    public double Fraction
    {
        get
        {
            double cost = 0, done = 0;
            for (int part = 0; part < 4; part++)
            {
                cost += Cost(part);
                done += Cost(part) * _done[part];
            }
            // No cost at all, as for a zero-length recording, reads as finished rather than
            // dividing by zero.
            return cost <= 0 ? 1 : Math.Clamp(done / cost, 0, 1);
        }
    }

    /// <summary>The time left at the paces the parts have been moving at so far.</summary>
    public TimeSpan? Left
    {
        get
        {
            if (_timedSeconds.Sum() < LeastTimed) return null;
            double pace = Speed();
            double left = 0;
            for (int part = 0; part < 4; part++)
            {
                // A part watched for under two seconds takes the overall pace instead of its own;
                // a part timed at 4 s for cost 2 runs at 2 s per unit.
                double paces = _timedSeconds[part] >= LeastTimed && _timedCost[part] > 0
                    ? _timedSeconds[part] / _timedCost[part] : pace;
                left += Cost(part) * (1 - _done[part]) * paces;
            }
            return TimeSpan.FromSeconds(left);
        }
    }

    /// <summary>
    /// The seconds spent over the work done, across the parts timed so far:
    /// the machine's pace, or 1 until anything has been timed.
    /// </summary>
    private double Speed()
    {
        double seconds = 0, cost = 0;
        for (int part = 0; part < 4; part++)
        {
            seconds += _timedSeconds[part];
            cost += _timedCost[part];
        }
        // The pace is held between 0.1 and 50 seconds per unit of cost, so one odd early timing
        // cannot throw the time left far off.
        return cost <= 0 || seconds <= 0 ? 1 : Math.Clamp(seconds / cost, TranscribeRate, 50);
    }

    private void Timed(int part, double seconds, double done)
    {
        _done[part] = done;
        _timedSeconds[part] = Math.Max(0, seconds);
        // The cost is taken at the time of the call, so a later Pieces change leaves the recorded
        // timed cost as it was.
        _timedCost[part] = Cost(part) * done;
    }
}
