namespace MelveLia.Voice.Core.Transcribe;

/// <summary>
/// The transcript's shape, in one place. Detected speech and speaker turns
/// become the pieces that are transcribed, and the pieces heard become the
/// transcript's lines.
/// </summary>
public static class SpeechPieces
{
    /// <summary>
    /// A piece shorter than this is taken up into a neighbor: a breath between
    /// words that a turn boundary landed on would otherwise stand as a little
    /// word of its own.
    /// </summary>
    internal const double ShortestPiece = 0.4;

    /// <summary>A pause this long starts a new line.</summary>
    public const double LineBreakPause = 2.0;

    /// <summary>
    /// A line that has run this many seconds ends, and the next piece starts a
    /// new one.
    /// </summary>
    public const double LongestLine = 30.0;

    /// <summary>A silence long enough that the transcript shows it as time passing.</summary>
    public const double GapAfter = 10.0;

    /// <summary>
    /// Joins the detected speech spans with the speaker turns into pieces of
    /// speech, each with one speaker, in time order: inside a span, a run no
    /// turn covers takes the speaker of the pieces beside it. Without at least
    /// two speakers among the turns each span stands as one piece and no
    /// speaker at all.
    /// </summary>
    public static List<SpeechPiece> Cut(
        IReadOnlyList<SpeechSpan> speech,
        IReadOnlyList<SpeakerTurn>? turns)
    {
        ArgumentNullException.ThrowIfNull(speech);
        // Spans of zero or negative length are dropped before anything else, so every piece that
        // comes out has some length.
        var spans = speech.Where(s => s.End > s.Start).OrderBy(s => s.Start).ToList();
        var numbered = (turns ?? []).Where(t => t.End > t.Start).OrderBy(t => t.Start).ToList();
        // One speaker among the turns tells nothing apart, so labelling would only add a name to
        // every line; speakerless spans are returned as they came.
        if (numbered.Select(t => t.Speaker).Distinct().Count() < 2)
        {
            return spans.Select(s => new SpeechPiece(s.Start, s.End, null)).ToList();
        }

        var pieces = new List<SpeechPiece>();
        foreach (var span in spans)
        {
            pieces.AddRange(CutSpan(span, numbered));
        }
        return pieces;
    }

    private static List<SpeechPiece> CutSpan(SpeechSpan span, List<SpeakerTurn> turns)
    {
        // Every turn boundary that cuts this span, in time order, with the
        // span's own ends. Each run between two positions goes to the turn that
        // covers most of it.
        var positions = new SortedSet<double> { span.Start, span.End };
        foreach (var turn in turns)
        {
            // Only boundaries strictly inside the span are added; a turn edge on the span's own
            // end would make a zero-length run.
            if (turn.Start > span.Start && turn.Start < span.End) positions.Add(turn.Start);
            if (turn.End > span.Start && turn.End < span.End) positions.Add(turn.End);
        }
        var cuts = positions.ToList();

        var pieces = new List<SpeechPiece>();
        for (int i = 0; i + 1 < cuts.Count; i++)
        {
            var from = cuts[i];
            var to = cuts[i + 1];
            int? speaker = null;
            double overlap = 0;
            foreach (var turn in turns)
            {
                // Negative where the turn does not reach the run, so it never beats the starting
                // overlap of 0 and such a run keeps a null speaker.
                double length = Math.Min(to, turn.End) - Math.Max(from, turn.Start);
                if (length > overlap)
                {
                    overlap = length;
                    speaker = turn.Speaker;
                }
            }

            pieces.Add(new SpeechPiece(from, to, speaker));
        }

        // A run with no turn over it belongs to the speaker beside it, or else
        // to the nearest turn, so a piece never goes out with no speaker.
        for (int i = 0; i < pieces.Count; i++)
        {
            var piece = pieces[i];
            if (piece.Speaker is not null) continue;
            // A speaker is taken from the run just before first, then the run just after, and only
            // then from the turns by distance. SpeechPiece is compared through .Speaker on a
            // default value when nothing matches, which reads as null.
            int? nearest = pieces.Take(i).LastOrDefault(p => p.Speaker is not null).Speaker
                        ?? pieces.Skip(i + 1).FirstOrDefault(p => p.Speaker is not null).Speaker
                        ?? Nearest(turns, (piece.Start + piece.End) / 2.0);
            pieces[i] = piece with { Speaker = nearest };
        }

        var glued = MergeSame(pieces);
        // A seam that landed on a breath or hesitation leaves a sliver too short
        // to hold a word on its own, and it is folded into a neighbor: it is the
        // same sentence through, not a voice of its own.
        bool mended = true;
        // Each fold can make two same-speaker neighbours meet, so the list is merged again and the
        // scan restarts from the front until a pass folds nothing.
        while (mended && glued.Count > 1)
        {
            mended = false;
            for (int i = 0; i < glued.Count; i++)
            {
                if (glued[i].End - glued[i].Start >= ShortestPiece) continue;
                // Take over the piece whose speaker owns most of it: a sliver
                // alone between two names goes to the longer one, whichever side
                // it opens.
                int beside = i == 0 ? 1 : i == glued.Count - 1 ? i - 1
                    : Len(glued[i - 1]) >= Len(glued[i + 1]) ? i - 1 : i + 1;
                var kept = glued[beside];
                glued[beside] = kept with
                {
                    Start = Math.Min(glued[i].Start, kept.Start),
                    End = Math.Max(glued[i].End, kept.End),
                };
                glued.RemoveAt(i);
                // After a fold the sliver's speaker is gone and the pieces on either side may now
                // share a speaker, so they are joined again.
                glued = MergeSame(glued);
                mended = true;
                break;
            }
        }
        return glued;
    }

    private static double Len(SpeechPiece p) => p.End - p.Start;

    private static int? Nearest(List<SpeakerTurn> turns, double at)
    {
        if (turns.Count == 0) return null;
        // Distance to a turn is to its nearer edge: a midpoint of 5.0 is 1.0 from a turn running
        // 6.0 to 9.0.
        return turns.MinBy(t => Math.Min(Math.Abs(t.Start - at), Math.Abs(t.End - at)))!.Speaker;
    }

    private static List<SpeechPiece> MergeSame(List<SpeechPiece> parts)
    {
        var glued = new List<SpeechPiece>();
        foreach (var part in parts)
        {
            if (glued.Count > 0 && glued[^1].Speaker == part.Speaker)
            {
                // Only the end moves on: parts arrive in time order, so the first part's start is
                // the merged start.
                glued[^1] = glued[^1] with { End = part.End };
                continue;
            }
            glued.Add(part);
        }
        return glued;
    }

    /// <summary>
    /// The transcript from what was heard. A line runs while one speaker talks;
    /// a new one starts when the speaker changes, after a pause, or once the
    /// line has run long. Speakers are numbered in the order they first speak,
    /// and only where there are at least two. A long silence becomes a gap line
    /// of its own.
    /// </summary>
    public static Transcript Assemble(IReadOnlyList<(SpeechPiece, string)> heard, double durationSeconds)
    {
        ArgumentNullException.ThrowIfNull(heard);
        // Empty or blank text is dropped here, so a piece heard as nothing never opens a line,
        // breaks one, or counts a speaker.
        var pieces = heard.Select(h => (h.Item1, Text: (h.Item2 ?? "").Trim()))
            .Where(h => h.Text.Length > 0).OrderBy(h => h.Item1.Start).ToList();

        var voiceOf = new Dictionary<int, int>();
        foreach (var (piece, _) in pieces)
        {
            // Speakers become 0, 1, 2 by first appearance: ids 7, 3, 7 map to 0, 1, 0.
            if (piece.Speaker is int id && !voiceOf.ContainsKey(id)) voiceOf[id] = voiceOf.Count;
        }
        bool differ = voiceOf.Count >= 2;

        var transcript = new Transcript { DurationSeconds = Math.Max(0, durationSeconds) };
        var lines = transcript.Lines;

        double? lineStart = null;
        int? lineSpeaker = null;
        List<string> words = [];
        void Flush()
        {
            if (lineStart is double at && words.Count > 0)
            {
                lines.Add(new TranscriptLine { At = at, Speaker = lineSpeaker, Text = string.Join(' ', words) });
            }
            lineStart = null;
            words.Clear();
        }

        double sounded = 0;
        foreach (var (piece, text) in pieces)
        {
            // Measured from the furthest end heard so far, so an overlapping piece gives a
            // negative gap and breaks nothing.
            double gap = piece.Start - sounded;
            int? speaker = differ && piece.Speaker is int id ? voiceOf[id] : null;
            if (gap >= GapAfter)
            {
                Flush();
                // The gap line sits where sound last ended; a first piece at 12.0 gives a gap line
                // at 0 of 12 seconds.
                lines.Add(new TranscriptLine { At = sounded, GapSeconds = gap });
            }

            if (lineStart is null
                || speaker != lineSpeaker
                || gap >= LineBreakPause
                || piece.Start - lineStart.Value >= LongestLine)
            {
                Flush();
                lineStart = piece.Start;
                lineSpeaker = speaker;
            }

            words.Add(text);
            sounded = Math.Max(sounded, piece.End);
        }
        Flush();
        return transcript;
    }
}
