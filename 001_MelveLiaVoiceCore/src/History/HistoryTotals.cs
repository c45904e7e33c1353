namespace MelveLia.Voice.Core.History;

/// <summary>Lifetime totals across the record — the History Dashboard's hero numbers
/// (lifetime words, lifetime dictation time, speaking pace).</summary>
public readonly record struct HistoryTotals(int Words, double SpeakingSeconds, int Recordings, double AverageWpm);
