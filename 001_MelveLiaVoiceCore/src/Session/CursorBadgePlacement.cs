namespace MelveLia.Voice.Core.Session;

/// <summary>
/// Picks WHERE the badge sits: one of eight compass spots around the pointer. On an axis
/// where the badge would leave the monitor it flips to the opposite side if that fits,
/// and is then clamped into the monitor. Pure, so the geometry is pinned without a display.
/// </summary>
public static class CursorBadgePlacement
{
    /// <summary>Badge edge length in dips — the caret badge stays tiny.</summary>
    public const int SizeDips = 18;

    /// <summary>Side offset of an east spot and downward offset of a diagonal south spot.</summary>
    public const int OffsetXDips = 14;
    public const int OffsetYDips = 16;

    public const int ArrowHeightDips = 18;

    public const int GapDips = 4;

    /// <summary>Spot used when the setting is missing or unknown.</summary>
    public const CursorBadgeSpot DefaultSpot = CursorBadgeSpot.SouthEast;

    /// <summary>Dot size in device pixels at this monitor's DPI scale.</summary>
    public static int SizePx(double scale) => Math.Max(8, (int)Math.Round(SizeDips * scale));

    /// <summary>
    /// Caret indicator spot:
    /// n=↑, ne=↗, e=→, se=↘, s=↓, sw=↙, w=←, nw=↖. Unknown keys fall back to the default.
    /// </summary>
    public static CursorBadgeSpot ParseSpot(string? key)
    {
        // Keys are matched trimmed and lower-cased, and the index is cast to the enum, so SpotKeys
        // must stay in the enum's declaration order.
        var index = Array.IndexOf(SpotKeys, key?.Trim().ToLowerInvariant());
        return index >= 0 ? (CursorBadgeSpot)index : DefaultSpot;
    }

    /// <summary>Canonical key for the 8-direction setting.</summary>
    public static string SpotKey(CursorBadgeSpot spot) => SpotKeys[(int)spot];

    /// <summary>
    /// Badge position in screen pixels for the compass-selected spot. An axis that leaves
    /// the monitor flips to the opposite side when that fits; the result is then clamped
    /// into the monitor.
    /// </summary>
    public static (int Left, int Top) Place(int pointerX, int pointerY, Area monitor, double scale,
        double pointerScale = 1.0, CursorBadgeSpot spot = CursorBadgeSpot.SouthEast)
    {
        var size = SizePx(scale);
        // Pointer growth is limited to 1x to 8x; values below 1 never pull the badge closer than
        // the normal offsets.
        var grow = Math.Clamp(pointerScale, 1.0, 8.0);
        // Offsets scale with the monitor's DPI and, below or beside a grown pointer, with its size.
        int Along(double dips, double by = 1) => (int)Math.Round(dips * scale * by);

        var (sx, sy) = Compass(spot);
        const int InsetX = 4, InsetY = 4; // gap from the tip on the sides the pointer doesn't cover

        // Spots on the west side and the north-east spot use a small fixed inset, because the
        // pointer only extends down and to the right from its tip.
        int LeftFor(int x, int y) => x < 0 ? pointerX - size - Along(InsetX)
            : x == 0 ? pointerX - size / 2
            : y < 0 ? pointerX + Along(InsetX)
            : pointerX + Along(OffsetXDips, grow);
        // Straight below clears the whole pointer; diagonally below only its side.
        int TopFor(int y, int x) => y < 0 ? pointerY - size - Along(InsetY)
            : y == 0 ? pointerY + Along(9, grow) - size / 2
            : x == 0 ? pointerY + Along(22, grow)
            : pointerY + Along(OffsetYDips, grow);

        var left = LeftFor(sx, sy);
        var top = TopFor(sy, sx);

        // A flip is kept only if the other side fits fully; otherwise the original side is clamped
        // in place.
        if (sx != 0)
        {
            if (left < monitor.Left || left + size > monitor.Right)
            {
                var flipped = LeftFor(-sx, sy);
                if (flipped >= monitor.Left && flipped + size <= monitor.Right)
                {
                    left = flipped;
                }
            }
        }

        if (sy != 0)
        {
            if (top < monitor.Top || top + size > monitor.Bottom)
            {
                var flipped = TopFor(-sy, sx);
                if (flipped >= monitor.Top && flipped + size <= monitor.Bottom)
                {
                    top = flipped;
                }
            }
        }

        // Math.Max keeps the clamp bounds ordered when the monitor is narrower than the badge,
        // which would otherwise throw; the badge then sits at the left or top edge.
        left = Math.Clamp(left, monitor.Left, Math.Max(monitor.Left, monitor.Right - size));
        top = Math.Clamp(top, monitor.Top, Math.Max(monitor.Top, monitor.Bottom - size));
        return (left, top);
    }

    /// <summary>
    /// Moves the spot one step by (dx, dy) on the compass — diagonals fall out of pressing
    /// two axes. A step through the centre lands on the opposite spot; a step off the ring
    /// keeps the current spot.
    /// </summary>
    public static CursorBadgeSpot Step(CursorBadgeSpot spot, int dx, int dy)
    {
        var (x, y) = Compass(spot);
        x += dx;
        y += dy;
        // Example: from West (-1,0) a step of +1 on x reaches (0,0) and continues to East (1,0).
        if (x == 0 && y == 0) // the centre is no spot: step on through it
        {
            x += dx;
            y += dy;
        }

        // A step past an edge, such as East plus +1, leaves the spot unchanged.
        if (x < -1 || x > 1 || y < -1 || y > 1)
        {
            return spot;
        }

        foreach (var s in Enum.GetValues<CursorBadgeSpot>())
        {
            var c = Compass(s);
            if (c.X == x && c.Y == y)
            {
                return s;
            }
        }

        return spot;
    }

    public static (int X, int Y) Compass(CursorBadgeSpot spot) => spot switch
    {
        CursorBadgeSpot.North => (0, -1),
        CursorBadgeSpot.NorthEast => (1, -1),
        CursorBadgeSpot.East => (1, 0),
        CursorBadgeSpot.South => (0, 1),
        CursorBadgeSpot.SouthWest => (-1, 1),
        CursorBadgeSpot.West => (-1, 0),
        CursorBadgeSpot.NorthWest => (-1, -1),
        _ => (1, 1)
    };

    private static readonly string[] SpotKeys = "n ne e se s sw w nw".Split(' ');

    public readonly record struct Area(int Left, int Top, int Right, int Bottom);
}
