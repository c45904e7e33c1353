namespace MelveLia.Voice.Core.Asr;

/// <summary>
/// Chooses the offline or the streaming engine from the selected model. App wiring depends on this
/// class rather than on either engine, so switching model never means editing that wiring.
/// </summary>
public sealed class SherpaVoiceAsr : ITranscriber, IDisposable, ILiveTranscriber
{
    private readonly SherpaParakeetTranscriber _offline;
    private readonly SherpaStreamingTranscriber _live;
    private readonly Func<string> _modelId;
    /// <summary>
    /// Volatile because begin, chunk and finish can come from different threads and must see the
    /// same take flag.
    /// </summary>
    private volatile bool _takeStreaming;

    public SherpaVoiceAsr(Func<string>? modelId = null)
    {
        _modelId = modelId ?? (() => Config.VoiceConfig.Load().ModelId);
        _offline = new SherpaParakeetTranscriber(_modelId);
        _live = new SherpaStreamingTranscriber(_modelId);
        // Re-raised with this instance as sender, so subscribers never see the inner engine.
        _live.PartialChanged += (_, text) => PartialChanged?.Invoke(this, text);
    }

    public bool IsStreaming => Selected().Kind == AsrModelKind.StreamingTransducer;

    public bool IsReady => IsStreaming ? _live.IsReady : _offline.IsReady;

    public bool IsEngineLoaded => IsStreaming ? _live.IsEngineLoaded : _offline.IsEngineLoaded;

    public event EventHandler<string>? PartialChanged;

    public async Task EnsureReadyAsync(IProgress<ModelDownloadProgress>? progress, CancellationToken cancellationToken)
    {
        if (IsStreaming)
        {
            // Only one engine stays loaded; the other is unloaded before the selected one loads.
            _offline.Unload();
            await _live.EnsureReadyAsync(progress, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            _live.Unload();
            await _offline.EnsureReadyAsync(progress, cancellationToken).ConfigureAwait(false);
        }
    }

    public Task<string> TranscribeAsync(float[] samples16kHzMono, CancellationToken cancellationToken)
        => IsStreaming
            ? _live.TranscribeAsync(samples16kHzMono, cancellationToken)
            : _offline.TranscribeAsync(samples16kHzMono, cancellationToken);

    // The live path only takes part when a take began through BeginUtterance with a streaming
    // model selected. Any other take finishes with an empty result, so a streaming model can
    // never swallow a take it was never shown.
    public void BeginUtterance()
    {
        // The kind is fixed at the start of a take, so a model switch mid-take does not reroute
        // its chunks or its finish.
        _takeStreaming = IsStreaming;
        if (_takeStreaming)
            _live.BeginUtterance();
    }

    public void AcceptChunk(float[] samples16kHzMono)
    {
        if (_takeStreaming)
            _live.AcceptChunk(samples16kHzMono);
    }

    public Task<string> FinishUtteranceAsync(CancellationToken cancellationToken)
    {
        var streamed = _takeStreaming;
        // Cleared before finishing so a second finish for the same take returns an empty result.
        _takeStreaming = false;
        return streamed ? _live.FinishUtteranceAsync(cancellationToken) : Task.FromResult("");
    }

    public void CancelUtterance()
    {
        var streamed = _takeStreaming;
        _takeStreaming = false;
        if (streamed)
            _live.CancelUtterance();
    }

    public void UnloadEngine()
    {
        _live.Unload();
        _offline.Unload();
    }

    public void Dispose()
    {
        _live.Dispose();
        _offline.Dispose();
    }

    private AsrModel Selected() => AsrModels.Resolve(_modelId());
}
