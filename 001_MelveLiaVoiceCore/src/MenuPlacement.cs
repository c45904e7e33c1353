namespace MelveLia.Voice.Core;

/// <summary>
/// Where a chooser's card opens within its window: below the row when it fits there, else above
/// it, else on the roomier side with its list capped to the room there.
/// </summary>
public static class MenuPlacement
{
    /// <summary>The card's top, and the height it is capped to when it does not fit.</summary>
    public readonly record struct Placed(double Top, double? Cap);

    public static Placed Place(double rowTop, double rowBottom, double windowTop, double windowBottom, double card)
    {
        if (rowBottom + card <= windowBottom) return new Placed(rowBottom, null);
        if (rowTop - card >= windowTop) return new Placed(rowTop - card, null);
        var below = Math.Max(0, windowBottom - rowBottom);
        var above = Math.Max(0, rowTop - windowTop);
        return below >= above ? new Placed(rowBottom, below) : new Placed(windowTop, above);
    }
}
