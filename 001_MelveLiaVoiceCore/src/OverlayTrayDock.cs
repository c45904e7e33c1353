namespace MelveLia.Voice.Core;

public static class OverlayTrayDock
{
    /// <summary>6 px of air between the two buttons, not flush, not floating off into nothing.</summary>
    public const int GapPx = 6;

    /// <summary>
    /// Whether the tray runs along the bottom and top of its monitor or along the left and
    /// right. This drives which way the mic slides and which point of it holds still.
    ///
    /// A tray at least as wide as it is tall lies along the top or the bottom, and it is taken to be
    /// at the bottom when its top is more than 64px down. A taller one is on the left or the right,
    /// judged the same way by its left edge.
    /// </summary>
    public static TaskbarEdge InferEdge(int trayLeft, int trayTop, int trayRight, int trayBottom)
    {
        int width = trayRight - trayLeft;
        int height = trayBottom - trayTop;

        // A square tray counts as horizontal, because the comparison is >=.
        if (width >= height)
        {
            return trayTop > 64 ? TaskbarEdge.Bottom : TaskbarEdge.Top;
        }

        return trayLeft > 64 ? TaskbarEdge.Right : TaskbarEdge.Left;
    }

    /// <summary>
    /// Picks the child the mic docks against, or nothing when there is no notification area to
    /// dock against at all.
    ///
    /// An overflow button always wins over an icon pager. The pager is used only when the tray
    /// has no overflow button. Children with no area are skipped.
    /// </summary>
    /// <param name="children">
    /// Already in the order the tray reports them. The first match wins on a tie.
    /// </param>
    public static OverlayTrayChild? PickOverflow(TaskbarEdge edge, IReadOnlyList<OverlayTrayChild> children)
    {
        OverlayTrayChild? firstButton = null;
        OverlayTrayChild? firstPager = null;

        foreach (var child in children)
        {
            // A zero or negative width or height means the child has no area, so it can never be
            // docked against.
            if (child.Width <= 0 || child.Height <= 0)
            {
                continue;
            }

            if (IsOverflowButton(child))
            {
                if (firstButton is null || ComesFirst(child, firstButton.Value, edge))
                {
                    firstButton = child;
                }
            }
            else if (IsIconPager(child))
            {
                if (firstPager is null || ComesFirst(child, firstPager.Value, edge))
                {
                    firstPager = child;
                }
            }
        }

        // The overflow button is preferred even when a pager sits further along the tray.
        return firstButton ?? firstPager;
    }

    private static bool IsOverflowButton(OverlayTrayChild c)
    {
        // Anything larger than 72px in either direction is too big to be the overflow button,
        // whatever its class name is.
        if (c.Width > 72 || c.Height > 72)
        {
            return false;
        }

        string className = c.ClassName;
        return className.Equals("Button", StringComparison.OrdinalIgnoreCase)
            || className.Equals("TrayButton", StringComparison.OrdinalIgnoreCase)
            || className.Contains("Overflow", StringComparison.OrdinalIgnoreCase)
            || className.Contains("Chevron", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsIconPager(OverlayTrayChild c) =>
        c.ClassName.Equals("SysPager", StringComparison.OrdinalIgnoreCase)
        || c.ClassName.Equals("ToolbarWindow32", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A strict &lt; keeps the earlier child when positions are equal. Along a horizontal tray the
    /// leftmost child wins, and along a vertical tray the topmost one does.
    /// </summary>
    private static bool ComesFirst(OverlayTrayChild a, OverlayTrayChild b, TaskbarEdge edge) =>
        // Earlier in the child order wins a tie.
        edge is TaskbarEdge.Top or TaskbarEdge.Bottom ? a.Left < b.Left : a.Top < b.Top;

    /// <summary>
    /// Puts the mic just before the anchor with a gap of GapPx, centred across the tray's
    /// thickness. For a bottom tray 0..1920 by 1040..1080 with the anchor at left 1700, a 32x32
    /// overlay lands at (1700 - 6 - 32, 1040 + (40 - 32) / 2) = (1662, 1044).
    /// </summary>
    public static (int X, int Y) Place(
        int overlayWidth,
        int overlayHeight,
        int trayLeft,
        int trayTop,
        int trayRight,
        int trayBottom,
        int anchorLeft,
        int anchorTop,
        int anchorRight,
        int anchorBottom,
        TaskbarEdge edge)
    {
        if (edge is TaskbarEdge.Top or TaskbarEdge.Bottom)
        {
            return (anchorLeft - GapPx - overlayWidth, trayTop + ((trayBottom - trayTop) - overlayHeight) / 2);
        }

        // On a left or right tray the overlay is centred across the tray's width and sits above
        // the anchor.
        return (trayLeft + ((trayRight - trayLeft) - overlayWidth) / 2, anchorTop - GapPx - overlayHeight);
    }
}
