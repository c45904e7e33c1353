/*
 * Runs offline speech recognition for the selected model when that model is not a streaming one,
 * keeping the recognizer on one background thread. Each call that needs the recognizer becomes a
 * job in a blocking queue that the loop thread runs one at a time, in the order added, and
 * OnAsrThread turns such a job into a task the caller can await. EnsureReadyAsync, one caller at a
 * time, checks or downloads the model files and then builds the recognizer on that thread;
 * TranscribeAsync calls it first and then decodes in a second job. Dispose queues a teardown job
 * and then closes the queue, which ends the loop.
 */
using System.Collections.Concurrent;
using SherpaOnnx;

namespace MelveLia.Voice.Core.Asr;

/// <summary>
/// Local offline ASR. The recognizer, and every touch of it, lives on one dedicated thread. Jobs
/// arrive over a queue, so no call into it overlaps another.
/// </summary>
public sealed class SherpaParakeetTranscriber : ITranscriber, IDisposable
{
    /// <summary>
    /// Lets only one EnsureReadyAsync run at a time, so two callers never download or build the
    /// same model at once.
    /// </summary>
    private readonly SemaphoreSlim _init = new(1, 1);
    private readonly object _gate = new();
    /// <summary>
    /// Once CompleteAdding has run, Add throws InvalidOperationException; Unload and Dispose catch
    /// that and do nothing.
    /// </summary>
    private readonly BlockingCollection<Action> _jobs = new();
    private readonly Thread _thread;
    /// <summary>
    /// Written only by jobs on the ASR thread. _loadedId is compared with the current selection to
    /// spot a model switch.
    /// </summary>
    private OfflineRecognizer? _recognizer;
    private string? _loadedId;
    private bool _disposed;
    private readonly Func<string> _modelId;

    public SherpaParakeetTranscriber(Func<string>? modelId = null)
    {
        // The default reads the config on every call, so a changed selection is seen by the next
        // IsReady, EnsureReadyAsync or TranscribeAsync without building a new transcriber.
        _modelId = modelId ?? (() => Config.VoiceConfig.Load().ModelId);
        // A background thread, so it does not keep the process alive on exit.
        _thread = new Thread(AsrLoop) { Name = "MelveLia.Voice.Asr", IsBackground = true };
        _thread.Start();
    }

    /// <summary>The selected model, or null when the selection is a streaming one.</summary>
    private AsrModel? CurrentOffline()
    {
        var model = AsrModels.Resolve(_modelId());
        // A streaming selection gives null here, so IsReady is false and EnsureReadyAsync throws.
        return model.Kind == AsrModelKind.StreamingTransducer ? null : model;
    }

    public bool IsReady
    {
        get
        {
            var model = CurrentOffline();
            return !_disposed && model is not null && AsrModelStore.IsReady(model);
        }
    }

    public bool IsEngineLoaded
    {
        get
        {
            lock (_gate)
                return !_disposed && _recognizer != null && _loadedId == CurrentOffline()?.Id;
        }
    }

    public async Task EnsureReadyAsync(IProgress<ModelDownloadProgress>? progress, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        var model = CurrentOffline() ?? throw new InvalidOperationException("No offline model is selected.");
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
            // The recognizer is built on the ASR thread, after any job already queued.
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

        // Safe to call again once the model is on disk: the selected model is read on every call,
        // so after a model switch this reloads instead of decoding with the old engine.
        await EnsureReadyAsync(null, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // The model is resolved again inside the job because the selection can change between
        // EnsureReadyAsync and this job running; CreateRecognizer returns at once when the loaded
        // id already matches.
        return await OnAsrThread(() =>
        {
            var model = CurrentOffline();
            if (model != null)
                CreateRecognizer(model);
            return Decode(samples16kHzMono);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>ITranscriber's name for <see cref="Unload"/>.</summary>
    public void UnloadEngine() => Unload();

    /// <summary>
    /// The teardown is queued behind any decode already waiting, so that decode still runs with the
    /// recognizer it expected.
    /// </summary>
    public void Unload()
    {
        if (_disposed)
            return;
        try
        {
            _jobs.Add(() =>
            {
                _recognizer?.Dispose();
                _recognizer = null;
                _loadedId = null;
                VoiceLog.Write("offline recognizer unloaded");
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
            VoiceLog.Write("asr thread did not stop");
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
                    VoiceLog.Write("asr job", ex);
                }
            }
        }
        catch (Exception ex)
        {
            VoiceLog.Write("asr thread", ex);
        }
    }

    private Task<T> OnAsrThread<T>(Func<T> work, CancellationToken cancellationToken)
    {
        // RunContinuationsAsynchronously keeps the caller's continuation off the ASR thread, so
        // awaiting code never holds up the queue.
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

    /// <summary>
    /// Adapts an Action to the generic overload with a dummy result of 0.
    /// </summary>
    private Task OnAsrThread(Action work, CancellationToken cancellationToken)
        => OnAsrThread(() => { work(); return 0; }, cancellationToken);

    /// <summary>
    /// Runs only on the ASR thread. Any recognizer for another model is disposed before the new one
    /// is created.
    /// </summary>
    private void CreateRecognizer(AsrModel model)
    {
        if (_recognizer != null && _loadedId == model.Id)
            return;
        _recognizer?.Dispose();
        _recognizer = null;
        _loadedId = null;
        VoiceLog.Write($"asr creating OfflineRecognizer model={model.Id}");
        var dir = AsrModelStore.Dir(model);
        var config = new OfflineRecognizerConfig();
        config.FeatConfig.SampleRate = 16000;
        config.FeatConfig.FeatureDim = model.FeatureDim;
        config.ModelConfig.Tokens = Path.Combine(dir, model.TokensFile);
        config.ModelConfig.Provider = "cpu";
        // Uses the core count capped to 1 to 4 threads: 8 cores give 4, 2 cores give 2.
        config.ModelConfig.NumThreads = Math.Clamp(Environment.ProcessorCount, 1, 4);
        if (model.Kind == AsrModelKind.Whisper)
        {
            config.ModelConfig.Whisper.Encoder = Path.Combine(dir, model.EncoderFile);
            config.ModelConfig.Whisper.Decoder = Path.Combine(dir, model.DecoderFile);
            config.ModelConfig.Whisper.Language = model.WhisperLanguage;
            config.ModelConfig.Whisper.Task = "transcribe";
            config.ModelConfig.Whisper.TailPaddings = model.WhisperTailPaddings;
            config.ModelConfig.ModelType = "whisper";
        }
        else
        {
            config.ModelConfig.Transducer.Encoder = Path.Combine(dir, model.EncoderFile);
            config.ModelConfig.Transducer.Decoder = Path.Combine(dir, model.DecoderFile);
            // A null JoinerFile falls back to a fixed file name.
            config.ModelConfig.Transducer.Joiner = Path.Combine(dir, model.JoinerFile ?? "joiner.int8.onnx");
            config.ModelConfig.ModelType = "nemo_transducer";
        }
        _recognizer = new OfflineRecognizer(config);
        _loadedId = model.Id;
        VoiceLog.Write($"asr OfflineRecognizer ready model={model.Id}");
    }

    private string Decode(float[] samples16kHzMono)
    {
        // Throws when no recognizer exists at this point; OnAsrThread hands the exception to the
        // awaiting task.
        var recognizer = _recognizer ?? throw new InvalidOperationException("Transcriber is not ready.");
        var feed = samples16kHzMono;
        // The Whisper check reads the loaded model, not the current selection.
        if (_loadedId is { } loaded && AsrModels.Resolve(loaded).Kind == AsrModelKind.Whisper)
        {
            // Whisper pads short audio with silence, and the decoder can loop until its token
            // budget runs out on that padding. Cutting silence down to a short head and tail
            // keeps the take and drops what invites the repetition.
            var trimmed = Audio.Pcm.TrimSilence(samples16kHzMono);
            if (trimmed.Length != samples16kHzMono.Length)
            {
                VoiceLog.Write($"asr trim in={samples16kHzMono.Length} out={trimmed.Length}");
                feed = trimmed;
            }
        }
        using var stream = recognizer.CreateStream();
        stream.AcceptWaveform(16000, feed);
        recognizer.Decode(stream);
        // A null result text becomes an empty string.
        return (stream.Result.Text ?? "").Trim();
    }
}
