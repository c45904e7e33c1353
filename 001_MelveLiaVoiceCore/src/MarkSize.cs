namespace MelveLia.Voice.Core;

/// <summary>
/// A brand mark set beside text in ems: as big as the type renders at the reader's text scale, and
/// a gap after it that grows with it, so the mark and its words scale together.
/// </summary>
public static class MarkSize
{
    /// <summary>The gap after a mark, as a share of its size.</summary>
    public const double GapShare = 0.5;

    /// <summary>The mark's size for <paramref name="em"/>, scaled as the text is: the line height
    /// at the reader's text scale over the same line measured unscaled.</summary>
    public static double Of(double em, double scaledLine, double unscaledLine)
        => unscaledLine > 0 && scaledLine > 0 ? em * scaledLine / unscaledLine : em;

    public static double Gap(double size) => Math.Round(size * GapShare);
}
