namespace MelveLia.Voice.Core.OAuth;

/// <summary>
/// Abstraction over the code-receiving socket, so the orchestrator can be tested without one.
/// </summary>
internal interface ILoopbackListener : IDisposable
{
    /// <summary>
    /// The port is known only once the listener has bound, and RedirectUri depends on it.
    /// </summary>
    int Port { get; }
    string RedirectUri { get; }

    /// <summary>
    /// The origin the response page links back to once the socket got the callback.
    /// </summary>
    /// <remarks>
    /// Settable after the listener exists because the port is only known once it has bound.
    /// </remarks>
    string? ConnectedPageOrigin { get; set; }

    /// <summary>
    /// What the callback's state has to match before its code is taken at all.
    /// </summary>
    /// <remarks>
    /// Settable after the listener exists because the value is minted once the sign-in is
    /// built and that is after the port is already known.
    /// </remarks>
    string? ExpectedState { get; set; }

    /// <summary>
    /// Set ExpectedState before waiting, because a callback is taken only when its state matches.
    /// </summary>
    Task<OAuthCallback> WaitAsync(CancellationToken cancellationToken);
}
/// <summary>
/// A stored session that can trade its refresh credential for a new pair.
/// </summary>
public interface IRefreshableSession
{
    /// <summary>
    /// Null means the session holds nothing to refresh with, so it cannot be refreshed.
    /// </summary>
    string? RefreshToken { get; }
}
