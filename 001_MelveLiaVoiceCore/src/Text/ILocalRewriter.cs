namespace MelveLia.Voice.Core.Text;

/// <summary>A local model that rewrites (polishes) transcribed text.</summary>
public interface ILocalRewriter
{
    bool IsReady { get; }
    string Device { get; }
    /// <summary>
    /// The result is nullable, so callers must handle no result as well as a result that carries
    /// Rejected or TimedOut.
    /// </summary>
    Task<LocalRewriteResult?> RewriteAsync(string text, CancellationToken cancellationToken);

    /// <summary>Warms the engine; does nothing by default.</summary>
    Task PreloadAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>Makes sure the model is loaded; by default the same as <see cref="PreloadAsync"/>.</summary>
    Task EnsureLoadedAsync(CancellationToken cancellationToken) => PreloadAsync(cancellationToken);

    /// <summary>Keeps the model loaded; by default the same as <see cref="PreloadAsync"/>.</summary>
    Task KeepWarmAsync(CancellationToken cancellationToken) => PreloadAsync(cancellationToken);

    /// <summary>Releases the rewriter; does nothing by default.</summary>
    void Unload(string? reason) { }

    /// <summary>Rewrites with a cap on generated tokens; by default the cap is ignored.</summary>
    Task<LocalRewriteResult?> RewriteAsync(string text, int? maxNewTokens, CancellationToken cancellationToken)
        => RewriteAsync(text, cancellationToken);

    /// <summary>A short title for the text; none by default.</summary>
    Task<string?> TitleAsync(string text, CancellationToken cancellationToken)
        => Task.FromResult<string?>(null);
}

/// <summary>The outcome of one rewrite.</summary>
public sealed record LocalRewriteResult(string? Text, string? Rejected, string Device, int ElapsedMs, bool TimedOut);
