using System.Globalization;

namespace MelveLia.Voice.Core.TryIt;

/// <summary>
/// How close the wording was, kept as counted facts rather than a pre-written
/// sentence, so both the score mark and the text fallback say the same thing.
/// </summary>
public readonly record struct TryItScore(int Wrong, int Total)
{
    /// <summary>How much of the sentence came through right, 0 to 100.</summary>
    public int PercentRight =>
        Total == 0 ? 0 : (int)Math.Round(100.0 * (Total - Wrong) / Total, MidpointRounding.AwayFromZero);

    /// <summary>The reply as the person's own words: how many wrong, how many
    /// there were, and the same <see cref="PercentRight"/> as a number.</summary>
    public string Label =>
        Wrong.ToString(CultureInfo.InvariantCulture) + (Wrong == 1 ? " word" : " words") +
        " wrong out of " + Total.ToString(CultureInfo.InvariantCulture) +
        " (" + PercentRight.ToString(CultureInfo.InvariantCulture) + "\u00A0% right)";
}
