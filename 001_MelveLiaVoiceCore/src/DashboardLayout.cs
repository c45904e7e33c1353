namespace MelveLia.Voice.Core;

/// <summary>
/// The dashboard's breakpoints, all in DIPs and all scaled by the reader's text size, so a larger
/// Text size folds the layout sooner instead of clipping it: the nav rail, the Home stat grid,
/// Settings' section list, and the window's smallest size.
/// </summary>
public static class DashboardLayout
{
    /// <summary>Windows' text scale range; a reading outside it is taken as its nearest end.</summary>
    public const double MinTextScale = 1, MaxTextScale = 2.25;
    /// <summary>Below this width the nav folds to a rail of icons.</summary>
    public const double RailBelow = 760;
    public const double NavFull = 220, NavRail = 64;
    /// <summary>Narrowest a Home stat card may be.</summary>
    public const double StatCard = 160;
    /// <summary>Below this width a Settings section opens as a page of its own.</summary>
    public const double SectionPageBelow = 680;
    public const double Section = 220;
    /// <summary>The window's smallest size at a text scale of 1.</summary>
    public const double FloorWidth = 520, FloorHeight = 480;

    public static double Clamp(double textScale)
        => double.IsFinite(textScale) ? Math.Clamp(textScale, MinTextScale, MaxTextScale) : MinTextScale;

    public static bool IsRail(double width, double textScale) => width < RailBelow * Clamp(textScale);

    /// <summary>The rail's icons keep their size; the full nav's labels grow with the text.</summary>
    public static double NavWidth(bool rail, double textScale) => rail ? NavRail : NavFull * Clamp(textScale);

    /// <summary>4, 2 or 1 columns, so the four cards always fill whole rows.</summary>
    public static int StatColumns(double width, double textScale)
    {
        var card = StatCard * Clamp(textScale);
        return width >= 4 * card ? 4 : width >= 2 * card ? 2 : 1;
    }

    public static bool SectionAsPage(double width, double textScale) => width < SectionPageBelow * Clamp(textScale);

    public static double SectionWidth(double textScale) => Section * Clamp(textScale);

    /// <summary>The smallest window in physical pixels at this text scale and DPI scale, never
    /// more than the work area.</summary>
    public static (int Width, int Height) WindowFloor(double textScale, double dpiScale, int areaWidth, int areaHeight)
    {
        var scale = Clamp(textScale) * (dpiScale > 0 ? dpiScale : 1);
        return ((int)Math.Min(Math.Ceiling(FloorWidth * scale), areaWidth),
            (int)Math.Min(Math.Ceiling(FloorHeight * scale), areaHeight));
    }
}
