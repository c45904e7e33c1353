namespace MelveLia.Voice.Core.OAuth;

/// <summary>
/// Where the MelveLia sign-in stands.
/// </summary>
public enum MelveLiaSignInState
{
    /// <summary>
    /// No session stored — offer the sign-in card.
    /// </summary>
    Disconnected,

    /// <summary>
    /// A session is stored on this machine.
    /// </summary>
    Connected,

    /// <summary>
    /// A connection existed and is gone — name it, do not show a first-run prompt.
    /// </summary>
    ReconnectNeeded
}
