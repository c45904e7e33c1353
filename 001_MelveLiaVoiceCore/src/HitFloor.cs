namespace MelveLia.Voice.Core;

/// <summary>
/// The smallest target a pointer may be asked to hit. A control drawn smaller (a 24 DIP clear
/// button) keeps its look and gets an invisible halo that takes clicks out to the floor.
/// </summary>
public static class HitFloor
{
    /// <summary>Smallest hit target, in DIPs, on each axis that grows.</summary>
    public const double Floor = 40;

    /// <summary>Which axes grow to the floor.</summary>
    [Flags]
    public enum Axes
    {
        Width = 1,
        Height = 2,
    }

    /// <summary>How far the halo reaches past each side of a box of this size: half the shortfall
    /// on each axis that grows, nothing on one already at the floor.</summary>
    public static (double X, double Y) Halo(double width, double height, Axes axes)
    {
        static double Reach(double size) => Math.Max(0, (Floor - size) / 2);
        return (axes.HasFlag(Axes.Width) ? Reach(width) : 0, axes.HasFlag(Axes.Height) ? Reach(height) : 0);
    }
}
