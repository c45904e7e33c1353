using System;

namespace MelveLia.Voice.Core.Session;

/// <summary>
/// Per-pixel art for the take-indicator badge. Painting lives here so it is
/// unit-testable without a window. Colours are fixed constants since this
/// level draws into a raster, not a theme tree.
/// </summary>
public static class CursorBadgeArt
{
    /// <summary>Alpha of the backing disc.</summary>
    public const double BackingAlpha = 0.82;

    /// <summary>Dark-theme colours on a near-black backing disc (0x15201B).</summary>
    public static readonly CursorBadgePalette Dark = new(
        Red: 0xF28B82, Pine: 0x52B78A, Backing: 0x15201B);

    /// <summary>Light-theme colours on an off-white backing disc (0xFBFCFB).</summary>
    public static readonly CursorBadgePalette Light = new(
        Red: 0xC4201E, Pine: 0x1F6B4A, Backing: 0xFBFCFB);

    /// <summary>
    /// Clear the canvas and paint <paramref name="look"/> into it.
    /// <paramref name="pixels"/> is <paramref name="size"/>² ARGB-packed uint32.
    /// </summary>
    public static void Render(
        Span<uint> pixels,
        int size,
        CursorBadgeLook look,
        double level,
        long ms,
        bool light = false)
    {
        // light picks the palette only; the layout and sizes are the same for both themes.
        var palette = light ? Light : Dark;
        var (red, pine, backing) = palette;

        // The check runs before the size guard, so a zero or negative size with any buffer passes
        // and clears nothing.
        if (pixels.Length < size * size)
        {
            throw new ArgumentException("Buffer smaller than size*size.", nameof(pixels));
        }

        // Only the first size² pixels are cleared and painted; anything past them in a larger
        // buffer is left as it was.
        pixels[..(size * size)].Clear();

        // Indicator off paints nothing beyond the cleared canvas.
        if (look == CursorBadgeLook.Hidden || size <= 0)
        {
            return;
        }

        // Pixel centres sit at x + 0.5, so a centre of size/2 is the true middle for odd and even
        // sizes alike.
        var half = size / 2.0;
        var cx = half;
        var cy = half;
        // Half a pixel in from the edge leaves room for the 1px antialiased rim inside the canvas;
        // at size 32 the radius is 15.5.
        var discRadius = half - 0.5;
        Disc(pixels, size, cx, cy, discRadius, backing, BackingAlpha);

        switch (look)
        {
            case CursorBadgeLook.Recording:
            {
                // Red dot breathing with the mic level: r = R * (0.42 + 0.36*level).
                var lv = Math.Clamp(level, 0.0, 1.0);
                // At level 0 the dot is 0.42 of the disc and at level 1 it is 0.78; with R = 15.5
                // that is about 6.5 to 12.1 px.
                Disc(pixels, size, cx, cy, discRadius * (0.42 + 0.36 * lv), red, 1.0);
                break;
            }
            case CursorBadgeLook.Transcribing:
            {
                // Pine ring sweeping, a three-quarter arc with a turning head.
                var head = (ms % 900) / 900.0 * 2.0 * Math.PI;
                // The head angle goes round once every 900 ms; at ms = 225 it sits a quarter turn
                // on, at π/2.
                Arc(
                    pixels, size, cx, cy, discRadius * 0.6,
                    width: Math.Max(1.2, discRadius * 0.26),
                    start: head,
                    sweep: Math.PI * 1.5,
                    pine);
                break;
            }
            case CursorBadgeLook.Rewriting:
            {
                // Pine dot throb r(ms) = 0.38*R + 0.16*R*t, t following a 1400 ms sine.
                var t = 0.5 + 0.5 * Math.Sin(ms / 1400.0 * 2.0 * Math.PI);
                // Alpha follows the same t, so the dot is faintest (0.55) when smallest and opaque
                // when largest.
                Disc(pixels, size, cx, cy, discRadius * (0.38 + 0.16 * t), pine,
                    alpha: 0.55 + 0.45 * t);
                break;
            }
            case CursorBadgeLook.Done:
            {
                // Pine check.
                var w = Math.Max(1.2, discRadius * 0.24);
                // The check is two strokes sharing the corner at (cx - 0.10R, cy + 0.36R); y grows
                // downward, so that corner is the low point.
                Segment(pixels, size, cx - discRadius * 0.45, cy + discRadius * 0.02,
                    cx - discRadius * 0.10, cy + discRadius * 0.36, w, pine);
                Segment(pixels, size, cx - discRadius * 0.10, cy + discRadius * 0.36,
                    cx + discRadius * 0.48, cy - discRadius * 0.32, w, pine);
                break;
            }
        }
    }

    // ---- raster primitives (1px antialiased edges) ---------------------

    private static void Disc(
        Span<uint> px, int size, double cx, double cy,
        double radius, uint rgb, double alpha)
    {
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                // Distance is taken from the pixel centre, so Cover gives a one-pixel-wide soft
                // edge around the radius.
                var d = Math.Sqrt(Sq(x + 0.5 - cx) + Sq(y + 0.5 - cy));
                Over(px, y * size + x, rgb, alpha * Cover(radius - d));
            }
        }
    }

    private static void Arc(
        Span<uint> px, int size, double cx, double cy,
        double radius, double width, double start, double sweep, uint rgb)
    {
        var halfWidth = width / 2.0;
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                var dx = x + 0.5 - cx;
                var dy = y + 0.5 - cy;
                // The angle is measured from the head, then wrapped into [0, 2π) so only pixels
                // inside the sweep behind it are kept.
                var angle = Math.Atan2(dy, dx) - start;
                // C# % keeps the sign of the dividend, hence the correction below for negative
                // results.
                angle %= 2.0 * Math.PI;
                if (angle < 0)
                {
                    angle += 2.0 * Math.PI;
                }

                if (angle > sweep)
                {
                    continue;
                }

                // Trailing arc fades in toward the head.
                var trail = 0.35 + 0.65 * (angle / sweep);
                var resid = Math.Abs(Math.Sqrt(dx * dx + dy * dy) - radius);
                Over(px, y * size + x, rgb, trail * Cover(halfWidth - resid));
            }
        }
    }

    private static void Segment(
        Span<uint> px, int size,
        double x0, double y0, double x1, double y1, double width, uint rgb)
    {
        var halfWidth = width / 2.0;
        var dx = x1 - x0;
        var dy = y1 - y0;
        var lenSq = dx * dx + dy * dy;
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                var px2 = x + 0.5 - x0;
                var py = y + 0.5 - y0;
                // t is the projection onto the segment clamped to its ends, which gives round
                // caps; a zero-length segment falls back to its start point.
                var t = lenSq <= 0 ? 0.0 : Math.Clamp((px2 * dx + py * dy) / lenSq, 0.0, 1.0);
                var ox = px2 - t * dx;
                var oy = py - t * dy;
                var resid = Math.Sqrt(Sq(ox) + Sq(oy));
                Over(px, y * size + x, rgb, Cover(halfWidth - resid));
            }
        }
    }

    /// <summary>
    /// Signed distance inside the edge maps to coverage: 0.5 px inside is full, 0.5 px outside is
    /// none, on the edge is half.
    /// </summary>
    private static double Cover(double inside) => Math.Clamp(inside + 0.5, 0.0, 1.0);

    private static double Sq(double v) => v * v;

    private static void Over(Span<uint> px, int i, uint rgb, double alpha)
    {
        // Zero coverage leaves the pixel untouched, which keeps transparent pixels exactly 0
        // outside every shape.
        if (alpha <= 0)
        {
            return;
        }

        alpha = Math.Min(alpha, 1.0);
        var dst = px[i];
        var da = (dst >> 24) & 0xFF;
        var dr = (dst >> 16) & 0xFF;
        var dg = (dst >> 8) & 0xFF;
        var db = dst & 0xFF;
        var blend = 1.0 - alpha;
        // Source-over blending on non-premultiplied channels; e.g. alpha 0.82 over a cleared pixel
        // gives alpha 209 with colour scaled by 0.82.
        var outA = (uint)Math.Round(alpha * 255.0 + da * blend);
        var outR = (uint)Math.Round(((rgb >> 16) & 0xFF) * alpha + dr * blend);
        var outG = (uint)Math.Round(((rgb >> 8) & 0xFF) * alpha + dg * blend);
        var outB = (uint)Math.Round((rgb & 0xFF) * alpha + db * blend);
        px[i] =
            (Math.Min(outA, 255u) << 24) |
            (Math.Min(outR, 255u) << 16) |
            (Math.Min(outG, 255u) << 8) |
            Math.Min(outB, 255u);
    }
}

/// <param name="Red">Red accent, 0xRRGGBB.</param>
/// <param name="Pine">Pine accent, 0xRRGGBB.</param>
/// <param name="Backing">Backing disc fill, 0xRRGGBB.</param>
public readonly record struct CursorBadgePalette(uint Red, uint Pine, uint Backing);
