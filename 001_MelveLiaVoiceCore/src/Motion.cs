namespace MelveLia.Voice.Core;

/// <summary>
/// The app's one motion for notices that arrive and leave: how long it takes, how far it travels
/// and its easing curve, in one place so every animated surface moves alike. With animations off
/// (Windows' reduced motion) it takes no time and travels nowhere.
/// </summary>
public static class Motion
{
    /// <summary>The cubic-bezier control points (x1, y1, x2, y2): a quick start that settles
    /// gently, as things arriving on screen should.</summary>
    public static readonly (double X1, double Y1, double X2, double Y2) Curve = (0.1, 0.9, 0.2, 1.0);

    /// <summary>Duration, and the distance in DIPs a notice rises as it arrives.</summary>
    public static (TimeSpan Duration, double Lift) Notice(bool animationsEnabled)
        => animationsEnabled ? (TimeSpan.FromMilliseconds(250), 16) : (TimeSpan.Zero, 0);
}
