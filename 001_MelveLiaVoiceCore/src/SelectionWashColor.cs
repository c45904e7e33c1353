using System;

namespace MelveLia.Voice.Core;

/// <summary>
/// How a selected row's wash is drawn.
///
/// <see cref="Strength"/> is the fraction of accent colour that goes into the wash.
/// <see cref="Look"/> says how that fraction reaches the screen, and <see cref="Over"/> is the
/// colour that <see cref="Look.Mixed"/> actually paints.
/// </summary>
public static class SelectionWashColor
{
    /// <summary>How much <c>AccentColor</c> goes into the wash. 0.6 ground, 0.4 this.</summary>
    public const double Strength = 0.4;

    /// <summary>
    /// The alpha the wash fill is given, <see cref="Strength"/> of a full 255.
    /// </summary>
    public const byte Alpha = (byte)(255 * Strength);

    /// <summary>
    /// The values count down from Solid = 2 to Mixed = 0, in the reverse of the order they are
    /// declared in.
    /// </summary>
    public enum Look
    {
        /// <summary>Opaque behind it, so <c>AccentColor</c> lands exactly as set.</summary>
        Solid = 2,

        /// <summary>Transparent behind it, so the fill's own alpha has to carry the fraction.</summary>
        Alpha = 1,

        /// <summary>
        /// Neither. The wash is painted as the opaque colour
        /// <see cref="Over(ValueTuple{byte,byte,byte},ValueTuple{byte,byte,byte})"/> works out at the
        /// same strength.
        /// </summary>
        Mixed = 0,
    }

    /// <summary>
    /// Light mode is always Solid. In dark mode, selectable text gets Alpha, and everything else
    /// gets Mixed.
    /// </summary>
    public static Look For(bool light, bool selectableText) => light
        ? Look.Solid
        : selectableText ? Look.Alpha : Look.Mixed;

    /// <summary>
    /// <paramref name="pine"/> laid over <paramref name="ground"/> at <see cref="Strength"/>,
    /// which is what <see cref="Look.Mixed"/> paints.
    /// </summary>
    public static (byte R, byte G, byte B) Over((byte R, byte G, byte B) ground, (byte R, byte G, byte B) pine) =>
        ((byte)Mix(ground.R, pine.R), (byte)Mix(ground.G, pine.G), (byte)Mix(ground.B, pine.B));

    /// <summary>
    /// The 0.6 is 1 - Strength and has to be changed along with it. Ground 0 and pine 255 give 102.
    /// </summary>
    private static int Mix(int ground, int pine) => (int)Math.Round((ground * 0.6) + (pine * Strength), MidpointRounding.AwayFromZero);
}
