namespace MelveLia.Voice.Core.Asr;

/// <summary>
/// A speech engine as the session sees it: whether its model is on disk and loaded, getting it
/// ready (download included), decoding a whole take, and letting go of the loaded engine to free
/// memory while keeping the model on disk.
/// </summary>
public interface ITranscriber : IDisposable
{
    /// <summary>The selected model's files are all on disk.</summary>
    bool IsReady { get; }

    /// <summary>The selected model is loaded and holding memory.</summary>
    bool IsEngineLoaded { get; }

    Task EnsureReadyAsync(IProgress<ModelDownloadProgress>? progress, CancellationToken cancellationToken);

    Task<string> TranscribeAsync(float[] samples16kHzMono, CancellationToken cancellationToken);

    /// <summary>Frees the loaded engine; the next take loads it again.</summary>
    void UnloadEngine();
}
