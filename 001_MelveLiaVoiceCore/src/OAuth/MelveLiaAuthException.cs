namespace MelveLia.Voice.Core.OAuth;

/// <summary>
/// No usable MelveLia sign-in for this call. <see cref="ReconnectNeeded"/> tells a grant the server
/// ended, which only a new sign-in mends, from one that could not be used this time.
/// </summary>
public sealed class MelveLiaAuthException : Exception
{
    public MelveLiaAuthException(string message, bool reconnectNeeded = false) : base(message)
        => ReconnectNeeded = reconnectNeeded;

    public bool ReconnectNeeded { get; }
}
