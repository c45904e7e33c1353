using System.Globalization;
using System.Text.RegularExpressions;

namespace MelveLia.Voice.Core.Brand;

/// <summary>
/// Brand-art contracts: asset file names, size ladders and lockup layout.
/// </summary>
public static class BrandArt
{
    public const string MarkStem = "voice-mark";
    public const string RecordingMarkStem = "voice-recording-mark";
    public const string IconStem = "voice";
    public const string LockupFile = "melvelia-dark.svg";
    public const string LockupLightFile = "melvelia-light.svg";

    public const double UnitsPerEm = 2000d;
    public const double CapHeight = 1400d;
    public static readonly IReadOnlyList<int> MarkLadder = [16, 20, 24, 32, 40, 48, 64, 96];
    public static readonly IReadOnlyList<int> IconLadder = [16, 20, 24, 32, 40, 48, 64, 128, 256];
    public static readonly (double X, double Width) FallbackInkBox = (-1487, 1962);

    public static IReadOnlyList<int> LadderFor(string stem) =>
        stem == IconStem ? IconLadder : MarkLadder;

    public static string LockupFileFor(bool light) => light ? LockupLightFile : LockupFile;

    public static string MarkFileFor(
        double logicalSize,
        double rasterizationScale,
        string stem = MarkStem)
    {
        var ladder = LadderFor(stem);
        var scale = rasterizationScale > 0 ? rasterizationScale : 1;
        // A non-positive size falls back to the smallest rung, so the result is never below
        // ladder[0]; e.g. 24 logical at scale 1.5 is 36 physical pixels.
        var physical = Math.Ceiling((logicalSize > 0 ? logicalSize : ladder[0]) * scale);
        // If no rung is large enough, the largest rung is used; e.g. 200 physical pixels picks 96
        // for a mark and 256 for the icon.
        var pixels = ladder[^1];
        foreach (var rung in ladder)
        {
            // The ladder must stay sorted ascending, because the first rung at or above the
            // physical size is taken.
            if (rung >= physical)
            {
                pixels = rung;
                break;
            }
        }

        return $"{stem}-{pixels}.png";
    }

    /// <summary>Reads the ink box from the SVG viewBox; falls back to FallbackInkBox.</summary>
    public static (double X, double Width) ReadInkBox(string? svg)
    {
        if (svg is not null)
        {
            var match = Regex.Match(
                svg,
                @"viewBox=""([-\d.]+) ([-\d.]+) ([-\d.]+) ([-\d.]+)""");
            // Group 1 is the viewBox min-x and group 3 its width; a zero or negative width is
            // treated as unusable.
            if (match.Success &&
                double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var x) &&
                double.TryParse(match.Groups[3].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var width) &&
                width > 0)
                return (x, width);
        }

        return FallbackInkBox;
    }

    /// <summary>
    /// Pixel drawing frame for the lockup: width, font size and translateX for the given em.
    /// </summary>
    public static (double Width, double Font, double TranslateX) LockupLayout(
        double em,
        (double X, double Width) inkBox)
    {
        var unit = em / UnitsPerEm;
        // With em 20 the unit is 0.01, so the fallback box gives width 19.62, font 20
        // and translateX 1487 * 0.01 = 14.87.
        return (inkBox.Width * unit, em, -inkBox.X * unit);
    }
}
