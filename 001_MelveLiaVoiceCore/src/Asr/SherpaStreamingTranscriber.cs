/*
 * Runs live recognition for a streaming transducer model, feeding audio chunks into one online
 * stream and raising PartialChanged whenever the decoded text changes. As in the offline engine,
 * every use of the recognizer and stream happens in jobs that one dedicated thread runs in the
 * order they were queued. A live take goes BeginUtterance, then AcceptChunk any number of times,
 * then FinishUtteranceAsync or CancelUtterance; TranscribeAsync runs the same start, feed and
 * finish steps for a whole recording inside a single job. _partial holds the last text raised, and
 * FinishUtteranceAsync returns it when no utterance is open.
 */
using System.Collections.Concurrent;
using SherpaOnnx;

namespace MelveLia.Voice.Core.Asr;

/// <summary>
/// Live ASR: partial text appears while the user is still talking. Owns one online recognizer and a
/// dedicated thread, the same shape as the offline transcriber.
/// </summary>
public sealed class SherpaStreamingTranscriber : ITranscriber, IDisposable, ILiveTranscriber
{
    // A second and a half of silence at the tail, so the last word is not cut by the hotkey release.
    private const float TailSeconds = 1.5f;

    /// <summary>
    /// Lets only one EnsureReadyAsync run at a time, so two callers never download or build the
    /// same model at once.
    /// </summary>
    private readonly SemaphoreSlim _init = new(1, 1);
    private readonly object _gate = new();
    private readonly BlockingCollection<Action> _jobs = new();
    private readonly ConcurrentQueue<float[]> _pending = new(); // chunks that arrived before the recognizer did
    private readonly Thread _thread;
    private readonly Func<string> _modelId;
    /// <summary>
    /// _recognizer, _stream, _loadedId, _utterance, _partial and _fed are changed only by jobs on
    /// the ASR thread.
    /// </summary>
    private OnlineRecognizer? _recognizer;
    private OnlineStream? _stream;
    private string? _loadedId;
    /// <summary>
    /// True from StartUtteranceLocked until DropStream; while false, FinishLocked skips decoding.
    /// </summary>
    private bool _utterance;
    private bool _disposed;
    private string _partial = "";
    private int _fed; // how many samples actually reached the stream

    public SherpaStreamingTranscriber(Func<string>? modelId = null)
    {
        _modelId = modelId ?? (() => Config.VoiceConfig.Load().ModelId);
        // A background thread, so it does not keep the process alive on exit.
        _thread = new Thread(AsrLoop) { Name = "MelveLia.Voice.StreamAsr", IsBackground = true };
        _thread.Start();
    }

    public bool IsStreaming => CurrentStreaming() != null;

    private AsrModel? CurrentStreaming()
    {
        var model = AsrModels.Resolve(_modelId());
        return model.Kind == AsrModelKind.StreamingTransducer ? model : null;
    }

    public bool IsReady
    {
        get
        {
            var model = CurrentStreaming();
            return !_disposed && model is not null && AsrModelStore.IsReady(model);
        }
    }

    public bool IsEngineLoaded
    {
        get
        {
            lock (_gate)
                return !_disposed && _recognizer != null && _loadedId == CurrentStreaming()?.Id;
        }
    }

    public event EventHandler<string>? PartialChanged;

    public async Task EnsureReadyAsync(IProgress<ModelDownloadProgress>? progress, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // An offline selection throws here; the offline engine handles that model instead.
        var model = CurrentStreaming() ?? throw new InvalidOperationException("No streaming model is selected.");
        await _init.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again after the wait, because Dispose may have run while this call was
            // queued on the semaphore.
            ObjectDisposedException.ThrowIf(_disposed, this);
            lock (_gate)
            {
                if (_recognizer != null && _loadedId == model.Id)
                    return;
            }

            // IsReady is asked again after the check, so if the model is not ready by then the
            // download below runs.
            if (AsrModelStore.IsReady(model))
                await Task.Run(() => AsrModelStore.CheckBeforeLoad(model), cancellationToken).ConfigureAwait(false);

            if (!AsrModelStore.IsReady(model))
                await AsrModelStore.DownloadAsync(model, progress, cancellationToken).ConfigureAwait(false);

            progress?.Report(AsrProgress.LoadingEngine(model));
            await OnAsrThread(() => CreateRecognizer(model), cancellationToken).ConfigureAwait(false);
            ModelCheck.RehashLater(model.Id, AsrModelStore.Pinned(model));
        }
        finally
        {
            // Released in finally, so a failed or cancelled download does not block later callers.
            _init.Release();
        }
    }

    public async Task<string> TranscribeAsync(float[] samples16kHzMono, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (samples16kHzMono == null || samples16kHzMono.Length == 0)
            return "";

        await EnsureReadyAsync(null, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // The whole recording is decoded in one job, so no live chunk can be interleaved with it.
        return await OnAsrThread(() => DecodeBatch(samples16kHzMono), cancellationToken).ConfigureAwait(false);
    }

    // ---------- live utterance: feed chunks as they arrive, read partials as they decode ----------

    public void BeginUtterance()
    {
        if (_disposed)
            return;
        try
        {
            _jobs.Add(() =>
            {
                try
                {
                    // A failed start drops any stream, so later chunks find no stream and
                    // FinishUtteranceAsync returns the current partial text without decoding.
                    StartUtteranceLocked();
                }
                catch (Exception ex)
                {
                    VoiceLog.Write("stream begin", ex);
                    DropStream();
                }
            });
        }
        catch (InvalidOperationException)
        {
        }
    }

    public void AcceptChunk(float[] samples16kHzMono)
    {
        if (_disposed || samples16kHzMono == null || samples16kHzMono.Length == 0)
            return;
        try
        {
            // The array is read when this job runs on the ASR thread, not when AcceptChunk
            // returns.
            _jobs.Add(() =>
            {
                try
                {
                    FeedLocked(samples16kHzMono);
                }
                catch (Exception ex)
                {
                    VoiceLog.Write("stream chunk", ex);
                }
            });
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>Ends the utterance, flushes the tail, and returns the final text.</summary>
    public async Task<string> FinishUtteranceAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Queued behind every chunk already added, so all of them are fed before the final text is
        // read.
        return await OnAsrThread(FinishLocked, cancellationToken).ConfigureAwait(false);
    }

    public void CancelUtterance()
    {
        if (_disposed)
            return;
        try
        {
            _jobs.Add(() =>
            {
                // Clears the partial text and raises PartialChanged with an empty string, so a
                // later finish with no stream returns "".
                DropStream();
                SetPartial("");
                VoiceLog.Write("stream cancelled");
            });
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>ITranscriber's name for <see cref="Unload"/>.</summary>
    public void UnloadEngine() => Unload();

    public void Unload()
    {
        if (_disposed)
            return;
        try
        {
            _jobs.Add(() =>
            {
                // The stream is dropped before the recognizer that created it is disposed.
                DropStream();
                _recognizer?.Dispose();
                _recognizer = null;
                _loadedId = null;
                VoiceLog.Write("stream recognizer unloaded");
            });
        }
        catch (InvalidOperationException)
        {
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            // Set under the lock, so only the first Dispose call goes on.
            _disposed = true;
        }
        try
        {
            _jobs.Add(() =>
            {
                DropStream();
                _recognizer?.Dispose();
                _recognizer = null;
                _loadedId = null;
            });
        }
        catch (InvalidOperationException)
        {
        }

        // Closing the queue lets the loop finish the remaining jobs, teardown included, and then
        // leave; the join waits at most three seconds.
        _jobs.CompleteAdding();
        if (!_thread.Join(TimeSpan.FromSeconds(3)))
            VoiceLog.Write("stream asr thread did not stop");
        _jobs.Dispose();
        _init.Dispose();
    }

    private void AsrLoop()
    {
        try
        {
            foreach (var job in _jobs.GetConsumingEnumerable())
            {
                // A throwing job is logged and the loop carries on with the next one.
                try
                {
                    job();
                }
                catch (Exception ex)
                {
                    VoiceLog.Write("stream asr job", ex);
                }
            }
        }
        catch (Exception ex)
        {
            VoiceLog.Write("stream asr thread", ex);
        }
    }

    private Task<T> OnAsrThread<T>(Func<T> work, CancellationToken cancellationToken)
    {
        // RunContinuationsAsynchronously keeps the caller's continuation off the ASR thread, so
        // awaiting code never holds up chunk decoding.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _jobs.Add(() =>
        {
            try
            {
                tcs.TrySetResult(work());
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        }, cancellationToken);
        // Cancelling stops the caller's wait but not a job already queued; that job still runs and
        // its result is dropped.
        return tcs.Task.WaitAsync(cancellationToken);
    }

    private Task OnAsrThread(Action work, CancellationToken cancellationToken)
        => OnAsrThread(() => { work(); return 0; }, cancellationToken);

    private void CreateRecognizer(AsrModel model)
    {
        if (_recognizer != null && _loadedId == model.Id)
            return;
        // Any open stream belongs to the old recognizer, so it is dropped before that recognizer
        // is disposed.
        DropStream();
        _recognizer?.Dispose();
        _recognizer = null;
        _loadedId = null;
        VoiceLog.Write($"asr creating OnlineRecognizer model={model.Id}");
        var dir = AsrModelStore.Dir(model);
        var config = new OnlineRecognizerConfig();
        config.FeatConfig.SampleRate = 16000;
        config.FeatConfig.FeatureDim = model.FeatureDim;
        config.ModelConfig.Transducer.Encoder = Path.Combine(dir, model.EncoderFile);
        config.ModelConfig.Transducer.Decoder = Path.Combine(dir, model.DecoderFile);
        config.ModelConfig.Transducer.Joiner = Path.Combine(dir, model.JoinerFile ?? "joiner.int8.onnx");
        config.ModelConfig.Tokens = Path.Combine(dir, model.TokensFile);
        config.ModelConfig.Provider = "cpu";
        // Live recognition shares the CPU with recording and the UI. Two threads keeps up,
        // more would slow down what it is running alongside.
        config.ModelConfig.NumThreads = Math.Clamp(Environment.ProcessorCount, 1, 2);
        config.ModelConfig.Debug = 0;
        config.DecodingMethod = "greedy_search";
        // The hotkey decides when an utterance ends. Endpoint detection would cut mid-word and
        // quietly produce two partial results the hotkey can no longer stitch back together.
        config.EnableEndpoint = 0;
        _recognizer = new OnlineRecognizer(config);
        _loadedId = model.Id;
        VoiceLog.Write($"asr OnlineRecognizer ready model={model.Id}");
    }

    /// <summary>
    /// Runs on the ASR thread. With an offline model selected it returns without a stream, so
    /// chunks that follow go to the pending queue.
    /// </summary>
    private void StartUtteranceLocked()
    {
        var model = CurrentStreaming();
        if (model == null)
            return;
        if (_recognizer == null || _loadedId != model.Id)
            CreateRecognizer(model);
        DropStream();
        _utterance = true;
        _fed = 0;
        // CreateRecognizer has just run when the recognizer was missing or built for another
        // model, so it is set here.
        _stream = _recognizer!.CreateStream();
        SetPartial("");
        // Chunks that arrived while the stream was being created still belong to this utterance.
        while (_pending.TryDequeue(out var early))
            FeedLocked(early);
        VoiceLog.Write("stream utterance start");
    }

    /// <summary>
    /// Runs on the ASR thread. Each chunk is decoded as far as the recognizer can go, and
    /// PartialChanged is raised only when the trimmed text differs by ordinal comparison.
    /// </summary>
    private void FeedLocked(float[] samples)
    {
        if (_stream == null || _recognizer == null)
        {
            // The first chunk can race ahead of the recognizer on a cold start. Hold it rather
            // than drop the opening of what the user said.
            _pending.Enqueue(samples);
            return;
        }
        // Counts only the samples that reached the stream; the final log line reports it.
        _fed += samples.Length;
        _stream.AcceptWaveform(16000, samples);
        DecodeReady();
        var text = (_recognizer.GetResult(_stream).Text ?? "").Trim();
        if (!string.Equals(text, _partial, StringComparison.Ordinal))
            SetPartial(text);
    }

    /// <summary>
    /// Returns the final text of the open utterance and always drops the stream, even when decoding
    /// throws, so the next take starts with a new one.
    /// </summary>
    private string FinishLocked()
    {
        try
        {
            if (!_utterance || _stream == null || _recognizer == null)
                return _partial;
            while (_pending.TryDequeue(out var early))
                FeedLocked(early);
            // Flush the attention window: the tail of the audio plus real silence, so the last
            // word is decoded rather than trimmed by the hotkey release.
            var tail = new float[(int)(16000 * TailSeconds)];
            _stream.AcceptWaveform(16000, tail);
            // After InputFinished the recognizer can decode the frames it was holding back, and
            // DecodeReady below takes them all.
            _stream.InputFinished();
            DecodeReady();
            var final = (_recognizer.GetResult(_stream).Text ?? "").Trim();
            SetPartial(final);
            VoiceLog.Write($"stream utterance end chars={final.Length} fed={_fed}");
            return final;
        }
        finally
        {
            DropStream();
        }
    }

    /// <summary>Whole-take decode for the existing ITranscriber seam, used when no hotkey listener is reporting.</summary>
    private string DecodeBatch(float[] samples)
    {
        // Starting drops any stream already open, so a batch call during a live take ends that
        // take.
        StartUtteranceLocked();
        FeedLocked(samples);
        return FinishLocked();
    }

    private void DecodeReady()
    {
        // Decodes until the recognizer reports no more ready frames; it stops at once when the
        // recognizer or stream is null.
        while (_recognizer is { } rec && _stream is { } s && rec.IsReady(s))
            rec.Decode(s);
    }

    /// <summary>
    /// Clears the utterance flag and the pending chunks as well as the stream; an exception from
    /// disposing the stream is ignored, so the stream is still set to null.
    /// </summary>
    private void DropStream()
    {
        _utterance = false;
        while (_pending.TryDequeue(out _))
        {
        }
        try
        {
            _stream?.Dispose();
        }
        catch (Exception)
        {
        }
        _stream = null;
    }

    /// <summary>
    /// Handlers run on the ASR thread. A throwing handler is logged, so it cannot fail a feed or
    /// the final result.
    /// </summary>
    private void SetPartial(string text)
    {
        _partial = text;
        try
        {
            PartialChanged?.Invoke(this, text);
        }
        catch (Exception ex)
        {
            VoiceLog.Write("stream partial", ex);
        }
    }
}
