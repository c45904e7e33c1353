namespace MelveLia.Voice.Core.OAuth;

/// <summary>
/// Serialises token refreshes so concurrent callers holding the same expired session trigger one
/// exchange; later callers see the rotated token and reuse it.
/// </summary>
public sealed class SingleFlightRefresh<TSession> where TSession : class, IRefreshableSession
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Func<TSession?> _readStored;
    private readonly string _disconnectedMessage;

    public SingleFlightRefresh(Func<TSession?> readStored, string disconnectedMessage)
    {
        ArgumentNullException.ThrowIfNull(readStored);
        ArgumentException.ThrowIfNullOrWhiteSpace(disconnectedMessage);
        _readStored = readStored;
        _disconnectedMessage = disconnectedMessage;
    }

    public async Task<TSession> RefreshAsync(
        TSession intended,
        Func<TSession, CancellationToken, Task<TSession>> exchange,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(intended);
        ArgumentNullException.ThrowIfNull(exchange);

        // One slot only: every refresh and every RunExclusiveAsync action waits here, so a
        // cancelled wait throws before the stored session is read.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Re-read storage inside the gate rather than trusting the caller's copy, which may
            // predate a refresh another caller just finished.
            var current = _readStored()
                ?? throw new MelveLiaAuthException(_disconnectedMessage);
            // A different refresh token means someone already exchanged the one the caller meant
            // to spend; return that result instead of spending a rotated token.
            if (!string.Equals(current.RefreshToken, intended.RefreshToken, StringComparison.Ordinal))
                return current;
            return await exchange(current, ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Run a credential mutation (persist fresh tokens, or stamp last-used after
    /// a guarded call) under the same gate refresh() holds. File writes are atomic
    /// but the read-modify-write sequence is not, so without this a concurrent
    /// mutation sits between refresh's read and write and survives in memory while
    /// the stale file wins.
    /// </summary>
    public async Task RunExclusiveAsync(Func<Task> action)
    {
        ArgumentNullException.ThrowIfNull(action);
        // No cancellation token here, so a mutation always waits for an in-flight refresh to
        // finish.
        await _gate.WaitAsync().ConfigureAwait(false);
        try { await action().ConfigureAwait(false); }
        finally { _gate.Release(); }
    }
}
