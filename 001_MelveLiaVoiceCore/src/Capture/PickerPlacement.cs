namespace MelveLia.Voice.Core.Capture;

/// <summary>
/// Where a slid-out overlay tier may open, around the capture pill that sits
/// in the middle of the work area. Platform-free arithmetic: the tray gets the
/// screen's work area and the pill's rectangle, the rest is geometry.
/// </summary>
public static class PickerPlacement
{
    /// <summary>
    /// Space kept between the pill and any band computed around it, so an overlay edge never
    /// touches the pill.
    /// </summary>
    public const double OverlayGap = 8;

    /// <summary>The vertical band a tall overlay fits into when the pill stands
    /// in the middle of the work area: the bigger of the stretches above and
    /// below, never overlapping the pill. A side-parked pill costs nothing.</summary>
    public static (double Top, double Bottom) AroundOverlay(
        double workTop, double workBottom,
        double left, double right,
        double pillLeft, double pillTop, double pillRight, double pillBottom)
    {
        // The pill lies wholly outside the work area's horizontal span or its vertical band, so it
        // takes no room from the overlay.
        if (pillRight <= left || pillLeft >= right ||
            pillBottom <= workTop || pillTop >= workBottom)
        {
            return (workTop, workBottom);
        }

        // The free stretches on each side of the pill, each already reduced by the gap. A tie goes
        // to the stretch above.
        var above = pillTop - OverlayGap - workTop;
        var below = workBottom - (pillBottom + OverlayGap);
        return above >= below
            ? (workTop, Math.Min(workBottom, pillTop - OverlayGap))
            : (Math.Max(workTop, pillBottom + OverlayGap), workBottom);
    }

    /// <summary>
    /// Where an open tier lands. <paramref name="opening"/> is the slice that
    /// actually grows out of the anchor; <paramref name="full"/> is how tall
    /// the content wants to be. A body taller than the work area (or
    /// <paramref name="maxHeight"/>) is placed at that height and
    /// <see cref="Placed.BodyCut"/> holds the remainder that scrolls in place.
    /// Otherwise the tier opens below the anchor when it fits, else above it,
    /// else against the bottom of the work area.
    /// </summary>
    public static Placed Place(
        double anchorTop, double anchorBottom,
        double workTop, double workBottom,
        double opening, double full,
        double maxHeight = double.PositiveInfinity)
    {
        // The open tier is never shorter than the slice that grows out of the anchor.
        full = Math.Max(full, opening);
        // The usable height is the work area, capped by maxHeight. With the default infinite cap,
        // only the work area limits it.
        var height = Math.Min(workBottom - workTop, maxHeight);

        // Oversized body: place it as if it were exactly the usable height, then report the
        // excess. For example, a work area of 0..1000 and a full height of 1300 give BodyCut 300.
        // The recursive call passes full equal to that height, so it never takes this branch
        // again.
        if (full > height)
        {
            var cut = full - height;
            // The opening is clamped too, so it cannot exceed the height it is placed at.
            return Place(anchorTop, anchorBottom, workTop, workBottom,
                Math.Min(opening, height), height) with { BodyCut = cut };
        }

        // First choice: directly below the anchor, when the whole body ends inside the work area.
        if (anchorBottom + full <= workBottom) return new Placed(anchorBottom, 0);
        // Second choice: above the anchor, with the opening slice ending at the anchor's top. The
        // Min keeps the body's bottom inside the work area.
        if (anchorTop - full >= workTop)
            return new Placed(Math.Min(anchorTop - opening, workBottom - full), 0);
        // Fits neither side: pin the body to the bottom of the work area. It may then cover the
        // anchor.
        return new Placed(workBottom - full, 0);
    }

    public readonly record struct Placed(double Top, double BodyCut);
}
