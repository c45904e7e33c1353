namespace MelveLia.Voice.Core.Session;

/// <summary>
/// What the badge beside the cursor shows.
/// </summary>
public enum CursorBadgeLook
{
    /// <summary>
    /// Hidden is first, so a default badge is not shown.
    /// </summary>
    Hidden,
    Recording,
    Transcribing,
    Rewriting,
    Done
}

/// <summary>
/// Which side of the cursor the badge sits on.
/// </summary>
public enum CursorBadgeSpot
{
    /// <summary>
    /// The spots run clockwise from North in 45-degree steps.
    /// </summary>
    North,
    NorthEast,
    East,
    SouthEast,
    South,
    SouthWest,
    West,
    NorthWest
}
