namespace MelveLia.Voice.Core.OAuth;

/// <summary>
/// Which browser the MelveLia site is opened in.
/// </summary>
public enum MelveLiaSiteBrowser
{
    /// <summary>
    /// Whichever browser this Windows would have opened the address in anyway.
    /// </summary>
    Auto,
    /// <summary>
    /// Auto comes first, so it is the default choice.
    /// </summary>
    Edge,
    Chrome
}
