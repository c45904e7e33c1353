/*
 * Runs a separate rewrite helper process and exchanges one JSON object per line with it over stdin
 * and stdout, for rewriting and titling text. EnsureProcessAsync starts a single shared load that
 * every caller joins, and StartAndAwaitReadyAsync launches the helper and waits for its "ready"
 * line before marking the host ready. SendAsync lets only one exchange use the pipes at a time,
 * and FinishExchangeAsync keeps that slot held until the reply arrives or DrainLimit kills the
 * helper. A load counter lets KillLocked cancel a load that is still starting. A GPU-looking error
 * switches every later launch to CPU, and an idle timer or Unload ends the process; Changed fires
 * after state changes.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using MelveLia.Voice.Core.Journal;

namespace MelveLia.Voice.Core.Text;

public sealed class LocalRewriteHost : ILocalRewriter, IDisposable
{
    public event EventHandler? Changed;
    static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// No byte-order mark is written ahead of the first request line.
    /// </summary>
    internal static readonly Encoding HelperInputEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

    readonly object _gate = new();
    /// <summary>
    /// One-slot gate for a request/reply exchange on the pipes. SendAsync takes it, and
    /// FinishExchangeAsync releases it, or SendAsync does if it fails before the exchange starts.
    /// Unload only tries it without waiting.
    /// </summary>
    readonly SemaphoreSlim _io = new(1, 1);
    readonly Func<string, RewriteHelperSession> _launch;
    /// <summary>
    /// True when a launch delegate was injected, which skips the model-store and exe checks in
    /// CanLaunch, DeviceLine and StartAndAwaitReadyAsync.
    /// </summary>
    readonly bool _testLaunch;
    /// <summary>
    /// Calls OnIdle one minute after construction and then every minute.
    /// </summary>
    readonly Timer _idle;
    RewriteHelperSession? _session;
    string _device = "gpu";
    string _modelDir = "";
    string _adapter = "";
    /// <summary>
    /// Set by RestartCpu and never cleared here, so every later launch of this host uses "cpu".
    /// </summary>
    bool _gpuFailed;
    DateTime _lastUseUtc = DateTime.UtcNow;
    bool _disposed;
    /// <summary>
    /// True from the start of a load until it reaches ready, fails or is killed.
    /// </summary>
    bool _loading;
    bool _processReady;
    /// <summary>
    /// The load task that concurrent callers of EnsureProcessAsync share.
    /// </summary>
    Task? _readyTask;
    /// <summary>
    /// Raised by each new load and by every KillLocked. A load whose number no longer matches has
    /// been stopped or replaced, and it leaves the shared flags alone.
    /// </summary>
    int _loadGeneration;
    /// <summary>
    /// Either null, "cpu" or "gpu".
    /// </summary>
    readonly string? _forceDevice;

    /// <summary>If set, the helper exe is taken from here instead of next to the app.</summary>
    public static string? ExePathOverride { get; set; }

    public LocalRewriteHost() : this(null) { }

    /// <summary>A host pinned to one device for its whole life, for running two
    /// rewriters side by side.</summary>
    public static LocalRewriteHost OnDevice(string device) => new(null, device);

    internal LocalRewriteHost(Func<string, RewriteHelperSession>? launch, string? forceDevice = null)
    {
        // Any value other than "cpu" (case-insensitive) counts as "gpu". For example, "CPU"
        // becomes "cpu" and "npu" becomes "gpu".
        _forceDevice = forceDevice is null ? null : string.Equals(forceDevice, "cpu", StringComparison.OrdinalIgnoreCase) ? "cpu" : "gpu";
        if (_forceDevice is not null) _device = _forceDevice;
        _testLaunch = launch is not null;
        _launch = launch ?? LaunchProcess;
        _idle = new Timer(OnIdle, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    /// <summary>How long one exchange with the helper may hold the I/O gate before
    /// the helper is taken as stuck and killed, so it cannot starve every rewrite after it.</summary>
    public static TimeSpan DrainLimit { get; set; } = TimeSpan.FromSeconds(60);

    public bool IsLoading { get { lock (_gate) return _loading; } }
    /// <summary>
    /// Both the ready flag and a live process are required, so a helper that died after its
    /// handshake reads as not ready.
    /// </summary>
    public bool IsReady { get { lock (_gate) return _processReady && _session is { HasExited: false }; } }
    public bool CanLaunch => !_disposed && (_testLaunch || (RewriteModelStore.IsReady() && File.Exists(HelperExe())));
    public string Device { get { lock (_gate) return _device; } }
    public string Adapter { get { lock (_gate) return _adapter; } }

    public string DeviceLine => RewriteCardCopy.DeviceLine(_testLaunch || RewriteModelStore.IsReady(), IsLoading, Device, Adapter);

    public async Task PreloadAsync(CancellationToken cancellationToken)
    {
        if (!Config.VoiceConfig.Load().LocalAiRewrite || !CanLaunch) return;
        await EnsureProcessAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// When the helper is ready, this only pushes the idle unload back. Otherwise it logs a reload
    /// only when no load is already running, and PreloadAsync joins any load in flight.
    /// </summary>
    public Task KeepWarmAsync(CancellationToken cancellationToken)
    {
        bool loading;
        lock (_gate)
        {
            if (_processReady && _session is { HasExited: false })
            {
                _lastUseUtc = DateTime.UtcNow;
                return Task.CompletedTask;
            }
            loading = _loading;
        }
        if (!loading && Config.VoiceConfig.Load().LocalAiRewrite && CanLaunch)
            VoiceLog.Write("rewrite reload for take");
        return PreloadAsync(cancellationToken);
    }

    /// <summary>First cut on a host nobody has warmed: the load is the whole cost.
    /// Joins an in-flight load instead of starting a second one.</summary>
    public async Task EnsureLoadedAsync(CancellationToken cancellationToken)
    {
        if (!CanLaunch) return;
        await EnsureProcessAsync(cancellationToken).ConfigureAwait(false);
    }

    public Task<LocalRewriteResult> RewriteAsync(string text, CancellationToken cancellationToken)
        => RewriteAsync(text, null, cancellationToken);

    public async Task<LocalRewriteResult> RewriteAsync(string text, int? maxNewTokens, CancellationToken cancellationToken)
    {
        // Never waits for a load. The text comes back unchanged as "not-ready" while a background
        // preload starts, and that fire-and-forget task logs its own errors.
        if (!IsReady)
        {
            if (Config.VoiceConfig.Load().LocalAiRewrite && CanLaunch)
                _ = Task.Run(async () => { try { await PreloadAsync(CancellationToken.None).ConfigureAwait(false); } catch (Exception ex) { VoiceLog.Write("rewrite preload", ex); } });
            return new LocalRewriteResult(text, "not-ready", Device, 0, false);
        }

        try
        {
            var response = await SendRewriteAsync(text, maxNewTokens, cancellationToken).ConfigureAwait(false);
            lock (_gate) _lastUseUtc = DateTime.UtcNow;
            // A GPU-looking error reply sets the CPU flag and kills the helper, then loads a CPU
            // helper and retries once. Whatever the retry returns, an error included, goes through
            // ToResult.
            if (response.Op == "error" && LooksLikeGpuFailure(response.Error))
            {
                VoiceLog.Write("rewrite gpu failed, falling back to CPU");
                RestartCpu();
                await EnsureProcessAsync(cancellationToken).ConfigureAwait(false);
                response = await SendRewriteAsync(text, maxNewTokens, cancellationToken).ConfigureAwait(false);
            }
            return ToResult(text, response);
        }
        catch (OperationCanceledException)
        {
            // The helper is not killed here, because FinishExchangeAsync still holds the I/O gate
            // until the late reply is read or the drain limit ends it.
            VoiceLog.Write("rewrite timeout, helper kept");
            throw;
        }
        catch (Exception ex)
        {
            // Any failure that happens while the caller's token is cancelled is reported as
            // cancellation, so callers see a single outcome for a timed-out rewrite.
            if (cancellationToken.IsCancellationRequested)
            {
                VoiceLog.Write("rewrite timeout, helper kept");
                throw new OperationCanceledException(ex.Message, ex, cancellationToken);
            }
            VoiceLog.Write("rewrite host", ex);
            // Thrown messages that look like GPU failures get the same single CPU retry. If that
            // retry fails, it is logged and the original text comes back as "error".
            if (LooksLikeGpuFailure(ex.Message))
            {
                try
                {
                    RestartCpu();
                    await EnsureProcessAsync(cancellationToken).ConfigureAwait(false);
                    return ToResult(text, await SendRewriteAsync(text, maxNewTokens, cancellationToken).ConfigureAwait(false));
                }
                catch (OperationCanceledException)
                {
                    VoiceLog.Write("rewrite timeout, helper kept");
                    throw;
                }
                catch (Exception fallback)
                {
                    VoiceLog.Write("rewrite cpu fallback", fallback);
                }
            }
            return new LocalRewriteResult(text, "error", Device, 0, false);
        }
    }

    /// <summary>
    /// Unlike RewriteAsync, this waits for a load. The result is the helper's text only when the
    /// reply op is "title" and nothing was rejected; otherwise it is null. Cancellation by the
    /// caller's own token propagates, and any other failure is logged and returns null.
    /// </summary>
    public async Task<string?> TitleAsync(string text, CancellationToken cancellationToken)
    {
        if (!CanLaunch || string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            await EnsureProcessAsync(cancellationToken).ConfigureAwait(false);
            var r = await SendAsync("title", text, null, cancellationToken).ConfigureAwait(false);
            lock (_gate) _lastUseUtc = DateTime.UtcNow;
            return string.Equals(r.Op, "title", StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(r.Rejected) ? r.Text : null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            VoiceLog.Write("rewrite title", ex);
            return null;
        }
    }

    public void Stop()
    {
        // The event is raised outside the lock so handlers never run while holding _gate.
        lock (_gate) KillLocked();
        Raise();
    }

    public void Dispose()
    {
        // The flag is set first so CanLaunch, CheckIdle and Unload turn away. An exchange that
        // finishes after the semaphore is disposed is covered by ReleaseIo ignoring
        // ObjectDisposedException.
        _disposed = true;
        try { _idle.Dispose(); } catch (Exception) { }
        try { _io.Dispose(); } catch (Exception) { }
        Stop();
    }

    async Task EnsureProcessAsync(CancellationToken cancellationToken)
    {
        int generation;
        Task load;
        lock (_gate)
        {
            if (_processReady && _session is { HasExited: false }) return;
            // A new load starts only when none exists or the last one finished, failed loads
            // included. Otherwise the caller joins the running one.
            if (_readyTask is null || _readyTask.IsCompleted)
            {
                _loading = true;
                _processReady = false;
                generation = ++_loadGeneration;
                // The load gets no caller token, so a cancelled waiter never stops it and others
                // can still join.
                _readyTask = Task.Run(() => StartAndAwaitReadyAsync(generation));
            }
            load = _readyTask;
        }
        Raise();
        // Cancellation ends only this caller's wait, not the load.
        await load.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    async Task StartAndAwaitReadyAsync(int generation)
    {
        var cfg = Config.VoiceConfig.Load();
        // A forced device beats the config flag, and a past GPU failure overrides both. For
        // example, with no forced device, ForceCpu false and _gpuFailed true, the result is "cpu".
        // A CPU-only model build also forces "cpu" below.
        var device = (_forceDevice is not null ? _forceDevice == "cpu" : cfg.LocalAiRewriteForceCpu) || _gpuFailed
            ? "cpu"
            : "gpu";

        RewriteHelperSession session;
        try
        {
            if (!_testLaunch)
            {
                var model = RewriteModels.Installed
                    ?? throw new InvalidOperationException("no rewrite model is installed");
                if (model.IsCpuBuild) device = "cpu";
                if (!await Task.Run(() => RewriteModelStore.CheckBeforeLoad(model)).ConfigureAwait(false))
                    throw new InvalidOperationException("a rewrite model file changed on disk; it downloads again");
                Asr.ModelCheck.RehashLater(model.Id, RewriteModelStore.Pinned(model));
                // Never resolve a model inside the helper - its open path substitutes
                // other names, so a renamed file could win. The dir is already verified.
                _modelDir = RewriteModelStore.Dir(model);
            }
            session = _launch(device);
        }
        catch (Exception)
        {
            lock (_gate)
            {
                // Flags are reset only if this is still the current load; a newer load or a kill
                // already owns them.
                if (generation == _loadGeneration) { _loading = false; _processReady = false; _readyTask = null; }
            }
            Raise();
            throw;
        }

        lock (_gate)
        {
            // A kill or newer load happened while the process was starting. The new process
            // belongs to nobody, so it is ended rather than left running beside another.
            if (generation != _loadGeneration)
            {
                try { session.Kill(); } catch (Exception) { }
                try { session.Dispose(); } catch (Exception) { }
                throw new InvalidOperationException("rewrite helper load was stopped");
            }
            // Any previous session is torn down before the new one is installed.
            DisposeSessionLocked();
            _session = session;
            _device = device;
        }
        VoiceLog.Write($"rewrite helper start pid={session.Id} device={device}");

        try
        {
            // Waits with no token or time limit until the helper writes a line or its output
            // closes, which a kill causes.
            var response = await ReadResponseAsync(session.Stdout, CancellationToken.None).ConfigureAwait(false);
            if (!string.Equals(response.Op, "ready", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(response.Error ?? "rewrite helper did not become ready");

            lock (_gate)
            {
                // Another load or a kill replaced this session while it was waiting for the
                // handshake.
                if (!ReferenceEquals(_session, session)) throw new InvalidOperationException("rewrite helper was replaced");
                // The device and adapter that the helper reports override the requested device.
                if (!string.IsNullOrWhiteSpace(response.Device)) _device = response.Device;
                if (!string.IsNullOrWhiteSpace(response.Adapter)) _adapter = response.Adapter;
                _processReady = true;
                _loading = false;
                _lastUseUtc = DateTime.UtcNow;
            }
            VoiceLog.Write($"rewrite helper ready pid={session.Id} device={Device}");
            Raise();
        }
        catch (Exception)
        {
            lock (_gate)
            {
                // Only tears down the session if it is still the installed one, so a newer helper
                // is left alone.
                if (ReferenceEquals(_session, session))
                {
                    _loading = false;
                    _processReady = false;
                    KillLocked();
                }
            }
            Raise();
            throw;
        }
    }

    RewriteHelperSession LaunchProcess(string device)
    {
        var exe = HelperExe();
        if (!File.Exists(exe)) throw new FileNotFoundException("MelveLia.Voice.Rewrite.exe is missing.", exe);

        var psi = new ProcessStartInfo
        {
            FileName = exe,
            ArgumentList = { "serve", "--model", _modelDir, "--device", device },
            WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = HelperInputEncoding,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
        if (!proc.Start()) throw new InvalidOperationException("rewrite helper failed to start");
        // Reading stderr asynchronously into the log keeps the helper from blocking on a full
        // error pipe.
        proc.ErrorDataReceived += (_, e) => { if (!string.IsNullOrEmpty(e.Data)) VoiceLog.Write("rewrite helper " + e.Data); };
        proc.BeginErrorReadLine();
        // Kill ends the whole process tree. If the exit state cannot be read, the process counts
        // as exited.
        return new RewriteHelperSession(
            proc.StandardInput,
            proc.StandardOutput,
            proc.Id,
            kill: () => { try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch (Exception) { } },
            dispose: () => { try { proc.Dispose(); } catch (Exception) { } },
            hasExited: () => { try { return proc.HasExited; } catch (Exception) { return true; } });
    }

    Task<RewriteResponse> SendRewriteAsync(string text, int? maxNewTokens, CancellationToken cancellationToken)
        => SendAsync("rewrite", text, maxNewTokens, cancellationToken);

    async Task<RewriteResponse> SendAsync(string op, string text, int? maxNewTokens, CancellationToken cancellationToken)
    {
        // The caller's token covers only the wait for the gate. The helper-not-running check below
        // releases the gate when it throws.
        await _io.WaitAsync(cancellationToken).ConfigureAwait(false);
        RewriteHelperSession session;
        Task<RewriteResponse> exchange;
        try
        {
            StreamWriter stdin;
            StreamReader stdout;
            lock (_gate)
            {
                if (_session is null || !_processReady) throw new InvalidOperationException("rewrite helper is not running");
                session = _session;
                stdin = _session.Stdin;
                stdout = _session.Stdout;
            }
            var request = JsonSerializer.Serialize(new RewriteRequest { Op = op, Text = text, MaxNewTokens = maxNewTokens }, JsonOpts);
            await stdin.WriteLineAsync(request).ConfigureAwait(false);
            await stdin.FlushAsync().ConfigureAwait(false);
            // The reply read gets no token: once a request is written, its reply must be consumed,
            // or it would be taken as the next caller's answer.
            exchange = ReadReplyAsync(stdout, op);
        }
        catch
        {
            ReleaseIo();
            throw;
        }
        // From here FinishExchangeAsync owns the gate and releases it after the reply or the drain
        // limit.
        _ = FinishExchangeAsync(exchange, session);
        return await exchange.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Skip anything the helper sends that isn't the reply we asked for,
    /// and take the error: a reply in the wrong shape must never be read as one of ours.</summary>
    static async Task<RewriteResponse> ReadReplyAsync(StreamReader stdout, string op)
    {
        RewriteResponse response;
        while (true)
        {
            // Throws when the output closes. For example, when this call sends "title", a stray
            // "rewrite" line is logged and skipped, and a "ready" or "pong" line is skipped as a
            // handshake.
            response = await ReadResponseAsync(stdout, CancellationToken.None).ConfigureAwait(false);
            if (IsHandshake(response))
            {
                VoiceLog.Write($"rewrite skip handshake op={response.Op}");
                continue;
            }
            if (string.Equals(response.Op, op, StringComparison.OrdinalIgnoreCase)
                || string.Equals(response.Op, "error", StringComparison.OrdinalIgnoreCase))
                break;
            VoiceLog.Write($"rewrite skip unexpected op={response.Op}");
        }
        return response;
    }

    /// <summary>
    /// Hold the I/O gate through the exchange that consumed it, not just until
    /// <see cref="SendAsync"/> returns — it returns early when a caller is
    /// cancelled. Otherwise a late reply would be read as the next caller’s result
    /// and every following answer would come back one line behind.
    /// </summary>
    async Task FinishExchangeAsync(Task<RewriteResponse> exchange, RewriteHelperSession session)
    {
        try
        {
            try
            {
                // With the default 60-second limit, a reply still missing after 60 s kills the
                // helper, but only if that session is still the installed one.
                await exchange.WaitAsync(DrainLimit).ConfigureAwait(false);
                lock (_gate) _lastUseUtc = DateTime.UtcNow;
                return;
            }
            catch (TimeoutException)
            {
                lock (_gate)
                {
                    if (ReferenceEquals(_session, session))
                    {
                        VoiceLog.Write($"rewrite helper stuck, killed after {(int)DrainLimit.TotalSeconds} s");
                        KillLocked();
                    }
                }
                Raise();
            }
            catch (Exception)
            {
                // The cancelled caller already had its answer.
            }
        }
        finally
        {
            // The gate is released on every path, so a stuck or failed exchange cannot block later
            // rewrites.
            ReleaseIo();
        }
    }

    void ReleaseIo()
    {
        try { _io.Release(); }
        catch (ObjectDisposedException) { }
    }

    static async Task<RewriteResponse> ReadResponseAsync(StreamReader stdout, CancellationToken cancellationToken)
    {
        var line = await stdout.ReadLineAsync(cancellationToken).ConfigureAwait(false);
        // A closed stream, which gives null, and a blank line are both treated as the helper
        // having closed.
        if (string.IsNullOrWhiteSpace(line)) throw new InvalidOperationException("rewrite helper closed");
        return JsonSerializer.Deserialize<RewriteResponse>(line, JsonOpts)
            ?? throw new InvalidOperationException("rewrite helper sent empty JSON");
    }

    static bool IsHandshake(RewriteResponse response)
        => string.Equals(response.Op, "ready", StringComparison.OrdinalIgnoreCase)
           || string.Equals(response.Op, "pong", StringComparison.OrdinalIgnoreCase);

    LocalRewriteResult ToResult(string original, RewriteResponse response)
    {
        // An error reply keeps the original text and takes the device from the reply, or else from
        // the host.
        if (string.Equals(response.Op, "error", StringComparison.OrdinalIgnoreCase))
        {
            VoiceLog.Write($"rewrite helper error {response.Error ?? "unknown"}");
            return new LocalRewriteResult(original, "error", string.IsNullOrWhiteSpace(response.Device) ? Device : response.Device!, 0, false);
        }
        // A reply without text falls back to the original. The rejection reason, time taken and
        // timeout flag pass through as reported.
        return new LocalRewriteResult(response.Text ?? original, response.Rejected, string.IsNullOrWhiteSpace(response.Device) ? Device : response.Device!, response.Ms, response.TimedOut);
    }

    void RestartCpu()
    {
        lock (_gate)
        {
            _gpuFailed = true;
            KillLocked();
        }
    }

    void OnIdle(object? _)
    {
        CheckIdle(Config.VoiceConfig.Load().IdleUnloadAfter);
    }

    /// <summary>Times the process down; returns whether it did. Seam for the test.</summary>
    internal bool CheckIdle(TimeSpan? after)
    {
        // A null limit turns idle unloading off. Only a ready, living helper that is not loading
        // is unloaded. For example, with a 10-minute limit, a helper last used 9 minutes ago
        // stays, and one used 11 minutes ago is killed.
        if (_disposed || after is null) return false;
        lock (_gate)
        {
            if (_loading || !_processReady || _session is null || _session.HasExited) return false;
            if (DateTime.UtcNow - _lastUseUtc < after) return false;
            VoiceLog.Write($"rewrite helper idle unload min={(int)after.Value.TotalMinutes}");
            KillLocked();
        }
        Raise();
        return true;
    }

    /// <summary>Lets go of the model now; the next cut after this reloads it from disk.
    /// Does nothing rather than wait when a cut holds the I/O gate.</summary>
    public void Unload(string reason)
    {
        // Wait(0) never blocks, so a rewrite holding the gate makes this a no-op.
        if (_disposed || !_io.Wait(0)) return;
        try
        {
            lock (_gate)
            {
                // A load in progress is never cut short here. The event is raised only when a
                // helper was actually killed.
                if (_loading || _session is null || _session.HasExited) return;
                VoiceLog.Write($"rewrite helper unload {reason}");
                KillLocked();
            }
        }
        finally { _io.Release(); }
        Raise();
    }

    void KillLocked()
    {
        // Caller must hold _gate. Raising the counter makes any in-flight load give up its
        // session, and clearing _readyTask makes the next EnsureProcessAsync start fresh instead
        // of joining it.
        _loadGeneration++;
        _readyTask = null;
        _processReady = false;
        _loading = false;
        DisposeSessionLocked();
    }

    void DisposeSessionLocked()
    {
        var s = _session;
        _session = null;
        if (s is null) return;
        // Each teardown step is wrapped separately so that one failure does not skip the rest.
        try { s.Stdin.Dispose(); } catch (Exception) { }
        try { s.Stdout.Dispose(); } catch (Exception) { }
        try { s.Kill(); } catch (Exception) { }
        try { s.Dispose(); } catch (Exception) { }
    }

    void Raise()
    {
        // Handler exceptions are swallowed so a state change never fails because of a listener.
        try { Changed?.Invoke(this, EventArgs.Empty); } catch (Exception) { }
    }

    /// <summary>
    /// Case-insensitive substring match. For example, "DXGI_ERROR_DEVICE_REMOVED" matches "dxgi",
    /// and a null or empty message never matches.
    /// </summary>
    static bool LooksLikeGpuFailure(string? message)
        => !string.IsNullOrEmpty(message)
           && (message!.Contains("DML", StringComparison.OrdinalIgnoreCase)
               || message.Contains("DirectML", StringComparison.OrdinalIgnoreCase)
               || message.Contains("out of memory", StringComparison.OrdinalIgnoreCase)
               || message.Contains("dxgi", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The override is used only when it is set and the file exists; otherwise the path is the
    /// rewrite subfolder under the app base directory.
    /// </summary>
    public static string HelperExe()
        => !string.IsNullOrWhiteSpace(ExePathOverride) && File.Exists(ExePathOverride)
            ? ExePathOverride
            : Path.Combine(AppContext.BaseDirectory, "rewrite", "MelveLia.Voice.Rewrite.exe");
}

/// <summary>
/// Wraps a helper's pipes, id and control delegates so tests can supply fake ones. A missing
/// delegate makes Kill and Dispose do nothing and HasExited return false, while a throwing
/// HasExited counts as exited.
/// </summary>
internal sealed class RewriteHelperSession : IDisposable
{
    readonly Action? _kill;
    readonly Action? _dispose;
    readonly Func<bool>? _hasExited;

    public RewriteHelperSession(StreamWriter stdin, StreamReader stdout, int id, Action? kill = null, Action? dispose = null, Func<bool>? hasExited = null)
    {
        Stdin = stdin;
        Stdout = stdout;
        Id = id;
        _kill = kill;
        _dispose = dispose;
        _hasExited = hasExited;
    }

    public StreamWriter Stdin { get; }
    public StreamReader Stdout { get; }
    public int Id { get; }
    public bool HasExited { get { try { return _hasExited?.Invoke() ?? false; } catch (Exception) { return true; } } }
    public void Kill() { try { _kill?.Invoke(); } catch (Exception) { } }
    public void Dispose() { try { _dispose?.Invoke(); } catch (Exception) { } }
}
