/*
 * Polls an update feed for a newer build, downloads its setup, verifies it and starts a separate
 * updater process to install it. A check can start from the timer that Start arms, from a user
 * request, or from a check-now file appearing on disk. All three paths go through CheckAsync, and
 * a busy flag lets only one run at a time. A newer build admitted by the floor is downloaded by
 * StageAsync in ranged chunks to a part file, checked for size and SHA-256, then moved into place
 * and marked ready. TryStartApply reads that ready state, copies the updater into the updates
 * folder and starts it with the setup path and hash. Every field the UI reads is kept under _gate
 * so a UI thread sees consistent values while a background check writes them.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Updater;

namespace MelveLia.Voice.Core.Update;

/// <summary>
/// Tray-resident update driver. Checks the update origin on a timer and
/// once at start. When the remote build is strictly newer, it downloads the
/// setup, verifies it, and then hands off to MelveLia.Voice.Updater.exe. The
/// updater waits for this process to end, runs setup, and relaunches.
/// </summary>
/// <remarks>
/// Safety:
/// - runs only from the installed copy; other builds never auto-update,
/// - one-way floor; only strictly-newer remote builds apply,
/// - setup must match the advertised size and sha256 before it is staged,
/// - a staged setup is kept when a newer download fails.
/// Transfer:
/// - setup downloads in resumable Range chunks to a part file; resume is
///   gated by an If-Range ETag sidecar so a changed origin file never mixes,
/// - a failed download never replaces a good staged setup.
/// Apply: stages a copy of the updater in the updates folder and launches it
/// with the process id, setup path, relaunch path and expected sha256.
/// Failures: any exception in a check is swallowed to the log; the app keeps
/// running.
/// </remarks>
public sealed class AppUpdateService : IDisposable
{
    /// <summary>
    /// Passed as the timer period in Start, which uses a zero due time, so the first check runs at
    /// once and the next ones run every six hours.
    /// </summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

    public const string SetupLogFileName = "setup.log";
    public const string BadgeFileName = "update-badge.png";

    /// <summary>Timeout for a whole-file response after a restart.</summary>
    public static readonly TimeSpan SetupDownloadTimeout = TimeSpan.FromMinutes(20);

    /// <summary>Per-chunk stall watchdog.</summary>
    public static readonly TimeSpan ChunkTimeout = TimeSpan.FromMinutes(3);

    /// <summary>Overall limit for one download pass.</summary>
    public static readonly TimeSpan MaxDownloadDuration = TimeSpan.FromHours(2);

    /// <summary>
    /// Counts chunk passes in a row in which the part file did not grow. The counter is incremented
    /// before the compare, so the sixth pass in a row without growth aborts the download.
    /// </summary>
    private const int MaxStalledChunks = 5;
    /// <summary>
    /// The restart counter is also incremented before the compare: two restarts from byte zero are
    /// allowed, and the third aborts.
    /// </summary>
    private const int MaxRestarts = 2;
    /// <summary>Bounded retries for deleting the check-now file.</summary>
    private const int CheckNowDeleteAttempts = 40;
    /// <summary>
    /// With 40 attempts and a 50 ms pause after each of the first 39 refused deletes,
    /// ConsumeCheckNow waits about two seconds at most before it gives up.
    /// </summary>
    private static readonly TimeSpan CheckNowDeleteRetry = TimeSpan.FromMilliseconds(50);

    private readonly AppUpdateOptions _options;
    private readonly CancellationTokenSource _cts = new();
    private readonly Timer _timer;
    private FileSystemWatcher? _checkNow;
    /// <summary>
    /// Holds 0 when idle and 1 while a check runs. CheckAsync swaps it with Interlocked, so timer,
    /// watcher and user checks that overlap collapse into the one already running.
    /// </summary>
    private int _busy;
    private bool _disposed;
    /// <summary>
    /// The last reason written to the log by Skip. It is read and written outside _gate and lets
    /// repeated background skips stay out of the log.
    /// </summary>
    private string? _lastSkip;

    // Guarded by _gate.
    private readonly object _gate = new();
    /// <summary>
    /// Set once a toast has been tried for the pending commit. CheckAsync clears it only when a
    /// different commit becomes pending, so each new build toasts at most once.
    /// </summary>
    private bool _toasted;
    private bool _applyStarted;
    /// <summary>
    /// _setupPath, _pendingCommit and _stagedSha together describe the staged setup. TryStartApply
    /// needs both path and commit, and the staged sha counts only while the pending commit still
    /// matches.
    /// </summary>
    private string? _setupPath;
    private string? _pendingCommit;
    private string _status;
    private bool _ready;
    private bool _checking;
    private bool _showProgress;
    private bool _progressIndeterminate;
    private double _progress;
    private long _downloadCopied;
    private long _downloadTotal;
    private string? _stagedBuiltAt;
    private string? _stagedSha;
    /// <summary>
    /// Tick count of the last Changed event raised by RaiseProgressThrottled.
    /// </summary>
    private long _lastRaiseMs;

    /// <summary>
    /// The initial status comes from the short form of the local commit. An empty short sha gives
    /// the unstamped wording.
    /// </summary>
    public AppUpdateService(AppUpdateOptions? options = null)
    {
        _options = options ?? new AppUpdateOptions();
        LocalCommit = _options.LocalCommit;
        LocalBuiltAt = _options.LocalBuiltAt;
        var stamped = AppUpdateClient.ShortSha(LocalCommit);
        _status = stamped.Length == 0
            ? "Current build is unstamped."
            : $"Current build {stamped}.";
        // A Timer built with only a callback does not fire until Change is called, so no check
        // runs before Start. The callback discards the task CheckAsync returns.
        _timer = new Timer(_ => _ = CheckAsync(false));
    }

    /// <summary>Raised when status or progress changes.</summary>
    public event EventHandler? Changed;
    /// <summary>The toast asked to apply the update now.</summary>
    public event EventHandler? ApplyRequested;
    /// <summary>Auto-update on: verified setup ready; host should apply now.</summary>
    public event EventHandler? AutoApplyReady;

    public string LocalCommit { get; }
    public DateTimeOffset? LocalBuiltAt { get; }

    /// <summary>
    /// These getters take _gate so a reader never sees a field that a background check is halfway
    /// through changing.
    /// </summary>
    public string StatusText
    {
        get { lock (_gate) return _status; }
    }

    public bool UpdateReady
    {
        get { lock (_gate) return _ready; }
    }

    public bool IsChecking
    {
        get { lock (_gate) return _checking; }
    }

    public bool ShowProgress
    {
        get { lock (_gate) return _showProgress; }
    }

    public bool ProgressIndeterminate
    {
        get { lock (_gate) return _progressIndeterminate; }
    }

    /// <summary>0..1 while a download's total is known; 0 while indeterminate.</summary>
    public double Progress
    {
        get { lock (_gate) return _progress; }
    }

    /// <summary>
    /// Null when no build is pending; otherwise the short form of the pending commit.
    /// </summary>
    public string? PendingShortSha
    {
        get
        {
            lock (_gate)
            {
                return _pendingCommit == null
                    ? null
                    : AppUpdateClient.ShortSha(_pendingCommit);
            }
        }
    }

    /// <summary>NotifyIcon.Text is capped at 127 chars; keep it short.</summary>
    public string TrayTipText
    {
        get
        {
            lock (_gate)
            {
                // Checking wins over ready. Byte progress shows once any bytes are copied or the
                // total is known, and before that the tip says only that a check is running.
                if (_checking)
                {
                    var copied = _downloadCopied;
                    var total = _downloadTotal;
                    if (copied > 0 || total > 0)
                        return "MelveLia Voice: downloading " + AppUpdateClient.FormatByteProgress(copied, total);
                    return "MelveLia Voice: checking for update";
                }
                if (_ready)
                {
                    var s = _pendingCommit == null ? "" : AppUpdateClient.ShortSha(_pendingCommit);
                    return s.Length == 0 ? "MelveLia Voice: update ready" : "MelveLia Voice: update " + s + " ready";
                }
                return "MelveLia Voice";
            }
        }
    }

    /// <summary>
    /// Order matters here. Start logs the running build, seeds the floor, arms the watcher,
    /// consumes any check-now file and only then starts the timer.
    /// </summary>
    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var sha = LocalCommit.Length == 0 ? "-" : LocalCommit;
        var built = LocalBuiltAt?.ToString("o", System.Globalization.CultureInfo.InvariantCulture) ?? "-";
        UpdateLog.Write("start commit=" + sha + " built_at=" + built);

        if (_options.Floor.SeedFromRunningBuild(LocalBuiltAt, _options.ProcessPath, _options.InstallDir))
            UpdateLog.Write("floor seeded from running build");

        ArmCheckNowWatch();
        // A check-now file written before the watcher existed raises no event, so it is consumed
        // here once.
        ConsumeCheckNow();

        _timer.Change(TimeSpan.Zero, CheckInterval);
    }

    /// <summary>Checks now, as a user request.</summary>
    public Task CheckNowAsync() => CheckAsync(true);

    /// <summary>
    /// Starts a user-requested check without waiting for it.
    /// </summary>
    public void CheckNow() => _ = CheckNowAsync();

    /// <summary>
    /// Start the update: hand off to MelveLia.Voice.Updater.exe, which waits
    /// for this process to end, then runs the setup and relaunches. Returns
    /// false when there is nothing else to do (not the installed copy, no
    /// staged setup, or the updater could not be staged or started).
    /// </summary>
    public bool TryStartApply()
    {
        // Copies the ready state under _gate and then works outside the lock, because hashing the
        // setup and starting a process are slow. Returns false at the first failed precondition.
        string setupPath;
        string pendingCommit;
        lock (_gate)
        {
            // Once the updater has started, later calls, such as the toast followed by tray Exit,
            // return true and do not launch a second updater.
            if (_applyStarted)
                return true;
            if (!_ready || string.IsNullOrEmpty(_setupPath) || string.IsNullOrEmpty(_pendingCommit))
                return false;
            setupPath = _setupPath;
            pendingCommit = _pendingCommit;
        }

        // Repeats the installed-copy test at apply time, because a setup may have been staged
        // under different conditions.
        var processPath = _options.ProcessPath;
        if (!AppUpdateClient.RunsFromProgramsInstall(processPath, _options.InstallDir))
        {
            UpdateLog.Write("apply skipped: not the installed copy");
            return false;
        }

        // The relaunch target is the app executable in the install folder. The running process
        // path is used only when no install folder is known.
        var installDir = _options.InstallDir ?? AppUpdateClient.ProgramsInstallDir();
        var relaunch = string.IsNullOrEmpty(installDir)
            ? processPath
            : Path.Combine(installDir, "MelveLia.Voice.App.exe");
        if (string.IsNullOrEmpty(relaunch) || !File.Exists(setupPath))
            return false;

        // The staged setup must still hash to the verified sha; the updater
        // is given that sha too.
        if (!SetupStillValid(setupPath, pendingCommit))
        {
            DiscardStaged("staged setup changed after it was verified");
            return false;
        }
        // Returns null if a newer check replaced the pending commit after the snapshot above, so
        // the updater is never given a hash that belongs to another build.
        var sha = ReadStagedSha(pendingCommit);
        if (sha == null)
        {
            DiscardStaged("staged setup changed after it was verified");
            return false;
        }

        // The updater must sit beside the app executable that will be relaunched.
        var updaterSource = Path.Combine(Path.GetDirectoryName(relaunch)!, "MelveLia.Voice.Updater.exe");
        if (!File.Exists(updaterSource))
        {
            UpdateLog.Write("apply skipped: no MelveLia.Voice.Updater.exe beside the app");
            return false;
        }

        string updaterStaged;
        ProcessStartInfo psi;
        try
        {
            // The updates folder holds the staged updater, the badge, the setup log and the setup
            // itself.
            Directory.CreateDirectory(_options.UpdatesRoot);
            // Clean up old hand-off files.
            RemoveLegacyApplyFiles();

            // Best-effort: stage the badge beside the updater.
            string? badgeStaged = null;
            try
            {
                var badgeSource = _options.BadgeSource;
                var staged = Path.Combine(_options.UpdatesRoot, BadgeFileName);
                if (badgeSource != null && File.Exists(badgeSource))
                {
                    File.Copy(badgeSource, staged, overwrite: true);
                    badgeStaged = staged;
                }
            }
            catch (Exception)
            {
            }

            // The controller runs from the staged copy, so it holds no handle
            // on the install dir.
            updaterStaged = Path.Combine(_options.UpdatesRoot, "MelveLia.Voice.Updater.exe");
            // Overwrite replaces any updater copy staged by an earlier apply.
            File.Copy(updaterSource, updaterStaged, overwrite: true);

            psi = new ProcessStartInfo(updaterStaged)
            {
                // No shell.
                UseShellExecute = false,
                WorkingDirectory = _options.UpdatesRoot,
            };
            // The controller takes the badge as an argument too.
            var args = new UpdaterArgs
            {
                WaitPid = Environment.ProcessId,
                Setup = setupPath,
                Relaunch = relaunch,
                SetupLog = Path.Combine(_options.UpdatesRoot, SetupLogFileName),
                UpdateLog = _options.UpdateLogFile,
                Badge = badgeStaged,
                Sha256 = sha,
            };
            // ArgumentList adds each value as its own argument, so paths with spaces reach the
            // updater intact without hand-built quoting.
            foreach (var a in args.ToArguments())
                psi.ArgumentList.Add(a);
        }
        catch (Exception ex)
        {
            UpdateLog.Write("stage updater failed: " + ex.GetType().Name + " " + ex.Message);
            return false;
        }

        try
        {
            // Starting goes through the options delegate, and any exception is logged and turned
            // into a false result.
            _options.StartProcess(psi);
        }
        catch (Exception ex)
        {
            UpdateLog.Write("start updater failed: " + ex.GetType().Name + " " + ex.Message);
            return false;
        }

        // Raise the floor to the build being handed off.
        var stagedBuiltAt = AppUpdateClient.ParseBuiltAt(ReadStagedBuiltAt());
        // The floor is raised only after the updater process has started. A failed start leaves
        // the floor unchanged, so the same build can still apply later.
        if (stagedBuiltAt is { } builtAt)
            _options.Floor.Accept(builtAt);

        lock (_gate)
        {
            // Never cleared, so this instance treats the update as handed off for the rest of its
            // life.
            _applyStarted = true;
        }
        UpdateLog.Write("apply started pid=" + Environment.ProcessId);
        return true;
    }

    /// <summary>Remove hand-off scripts left by earlier cmd/PowerShell-apply builds.</summary>
    private void RemoveLegacyApplyFiles()
    {
        foreach (var name in LegacyApplyFiles)
        {
            try
            {
                File.Delete(Path.Combine(_options.UpdatesRoot, name));
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Each name is deleted on its own, and an error on one does not stop the others.
    /// </summary>
    internal static readonly string[] LegacyApplyFiles =
    [
        "update.cmd",
        "update-progress.ps1",
        "update-ui.pid",
        "update-ui-status.txt",
        "update-progress.err",
    ];

    /// <summary>Tray Exit: apply a verified staged setup, if any.</summary>
    public void ApplyOnExitIfReady()
    {
        // The result is ignored: on exit the app closes whether or not the updater started.
        if (UpdateReady)
            TryStartApply();
    }

    /// <summary>
    /// Cancelling first stops any download or retry delay in flight. The token source is disposed
    /// last, after the timer and watcher that could start new checks.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        try
        {
            // Cancel can throw ObjectDisposedException if the source is already disposed. That
            // case is ignored.
            _cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
        _timer.Dispose();
        try
        {
            _checkNow?.Dispose();
        }
        catch (Exception)
        {
        }
        _checkNow = null;
        _cts.Dispose();
        UpdateLog.Write("stop");
    }

    /// <summary>
    /// Watches the check-now file's folder for that one file name being created or written. A
    /// failure is only logged, so check-now then works only through the ConsumeCheckNow call in
    /// Start.
    /// </summary>
    private void ArmCheckNowWatch()
    {
        try
        {
            VoicePaths.EnsureRoot();
            var dir = Path.GetDirectoryName(_options.CheckNowFile)!;
            Directory.CreateDirectory(dir);
            _checkNow?.Dispose();
            var watcher = new FileSystemWatcher(dir)
            {
                Filter = Path.GetFileName(_options.CheckNowFile),
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                EnableRaisingEvents = true,
            };
            // A single write can raise both Created and Changed. The second call finds the file
            // already deleted and returns, or the _busy flag drops the overlapping check.
            watcher.Created += (_, _) => ConsumeCheckNow();
            watcher.Changed += (_, _) => ConsumeCheckNow();
            _checkNow = watcher;
        }
        catch (Exception ex)
        {
            UpdateLog.Write("check-now watch failed: " + ex.GetType().Name + " " + ex.Message);
        }
    }

    /// <summary>
    /// The file is deleted before the check starts, so a file that cannot be deleted starts no
    /// check at all.
    /// </summary>
    private void ConsumeCheckNow()
    {
        try
        {
            var path = _options.CheckNowFile;
            // Consume before checking. A delete that races another reader's
            // handle is refused; retry a bounded number of times. When the
            // file is already gone, there is nothing to consume.
            for (var i = 1; ; i++)
            {
                if (!File.Exists(path))
                    return;
                // IOExceptions on attempts 1 to 39 sleep and retry. On attempt 40 the filter
                // fails, so the exception reaches the outer catch and is logged as check-now
                // failed without a check. Other exception types go there at once.
                try { File.Delete(path); break; }
                catch (IOException) when (i < CheckNowDeleteAttempts) { Thread.Sleep(CheckNowDeleteRetry); }
            }
            UpdateLog.Write("check-now");
            // Runs as a background check, so a skip reason repeated from the last check is not
            // logged again.
            _ = CheckAsync(false);
        }
        catch (Exception ex)
        {
            UpdateLog.Write("check-now failed: " + ex.GetType().Name + " " + ex.Message);
        }
    }

    private string? ReadStagedBuiltAt()
    {
        lock (_gate)
            return _stagedBuiltAt;
    }

    /// <summary>
    /// Runs fetch, floor test, reuse test, installed-copy test, staging and then the ready or toast
    /// step. Every early return passes through the finally block, which clears the checking state
    /// and the busy flag.
    /// </summary>
    private async Task CheckAsync(bool userRequested)
    {
        if (_disposed)
            return;
        // Exchange returns the previous value. A 1 means another check is running, and this call
        // leaves without touching any status.
        if (Interlocked.Exchange(ref _busy, 1) == 1)
            return;

        try
        {
            // SetProgress also sets _checking, which the tray tip and IsChecking read until the
            // finally block clears it.
            SetProgress("Checking for update…", show: true, indeterminate: true, fraction: 0, copied: 0, total: 0);
            RaiseChanged();

            var origin = _options.Origin;
            AppUpdateCheck check;
            try
            {
                // Each check builds its own client with a 30 s timeout, and the handler from the
                // options is disposed with it.
                using var http = new HttpClient(_options.CreateHandler(), disposeHandler: true)
                {
                    Timeout = TimeSpan.FromSeconds(30),
                };
                var api = new AppUpdateApi(http, origin, _options.PinnedPublicKeys);
                check = await api.FetchLatestAsync(_cts.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Skip("get failed: " + ex.GetType().Name + " " + ex.Message, userRequested, "Could not reach the update feed.");
                return;
            }

            if (check.Unreachable)
            {
                // No origin answered.
                Skip("skip: network", userRequested, "Could not reach the update feed.");
                return;
            }
            if (check.Manifest == null)
            {
                // A zero status with no manifest is reported as an invalid manifest. 403 and 404
                // get the wording that the origin has no feed, and other codes show the HTTP
                // status.
                var code = check.StatusCode;
                var reason = code == 0 ? "invalid latest.json" : "HTTP " + code;
                var isForbidden = code is 403 or 404;
                var gist = isForbidden
                    ? "No update feed at this origin (HTTP " + code + ")."
                    : "No update feed (" + reason + ").";
                Skip("skip: " + origin + " " + reason, userRequested, gist);
                return;
            }
            var remote = check.Manifest;

            // One-way floor: never apply same-or-older.
            if (_options.Floor.IsFromTheFuture(remote.BuiltAt))
            {
                // Only writes a log line; whether the build applies is decided by the Admits call
                // that follows.
                UpdateLog.Write("refused " + origin + " built_at=" + remote.BuiltAt +
                                ": more than a day past this PC's clock");
            }
            // A build the floor does not admit clears the ready state. The status shows the local
            // short sha, or the remote one when the local build is unstamped.
            if (!_options.Floor.Admits(LocalCommit, LocalBuiltAt, remote.Commit, remote.BuiltAt))
            {
                lock (_gate)
                {
                    _ready = false;
                    _setupPath = null;
                    _pendingCommit = null;
                    var shortRemote = AppUpdateClient.ShortSha(remote.Commit);
                    _status = AppUpdateClient.ShortSha(LocalCommit).Length == 0
                        ? "Up to date (" + shortRemote + ")."
                        : "Up to date (" + AppUpdateClient.ShortSha(LocalCommit) + ").";
                }
                // Clearing the last skip reason makes the next skip log again even if it repeats
                // an older reason.
                _lastSkip = null;
                UpdateLog.Write("up to date " + origin + " commit=" + (remote.Commit.Length == 0 ? "-" : remote.Commit));
                return;
            }

            // When the same commit is already staged and ready, only the status is refreshed. The
            // return inside the lock still runs the finally block.
            lock (_gate)
            {
                if (_ready && !string.IsNullOrEmpty(_setupPath) &&
                    // A "newer" answer for a different build must not look ready.
                    string.Equals(_pendingCommit, remote.Commit, StringComparison.OrdinalIgnoreCase))
                {
                    var sha = AppUpdateClient.ShortSha(remote.Commit);
                    _status = "Update " + sha + " ready. Restart to update, or Exit the tray to apply.";
                    return;
                }
            }

            // A copy outside the install folder never downloads. It only reports that an update
            // exists.
            if (!AppUpdateClient.RunsFromProgramsInstall(_options.ProcessPath, _options.InstallDir))
            {
                Skip("not staged: not the installed copy commit=" + remote.Commit, userRequested,
                    AppUpdateClient.NotInstalledStatus(remote.Commit));
                return;
            }

            // StageAsync has already set the skip status on every failure path, so a false result
            // needs no further handling here.
            var staged = await StageAsync(origin, remote, userRequested).ConfigureAwait(false);
            if (!staged)
                return;

            var shortSha = AppUpdateClient.ShortSha(remote.Commit);
            lock (_gate)
            {
                // The toast flag is reset only when the staged commit differs from the one pending
                // before. Re-staging the same commit does not toast again.
                if (!string.Equals(_pendingCommit, remote.Commit, StringComparison.OrdinalIgnoreCase))
                    _toasted = false;
                _ready = true;
                _pendingCommit = remote.Commit;
                _stagedBuiltAt = remote.BuiltAt;
                _status = "Update " + shortSha + " ready. Restart to update, or Exit the tray to apply.";
            }
            _lastSkip = null;
            UpdateLog.Write("ready " + origin + " commit=" + remote.Commit);
            // AutoUpdate is called on each check, so a changed setting takes effect on the next
            // check. With it on the host applies the update; with it off the user is offered a
            // toast.
            if (_options.AutoUpdate())
            {
                UpdateLog.Write("auto-update ready " + shortSha);
                AutoApplyReady?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                MaybeToast(shortSha);
            }
        }
        finally
        {
            // _progress keeps its last value, but ShowProgress is false, so the UI stops showing
            // it.
            lock (_gate)
            {
                _checking = false;
                _showProgress = false;
                _progressIndeterminate = false;
                _downloadCopied = 0;
                _downloadTotal = 0;
            }
            // The busy flag is released only after the state is reset, so a new check cannot start
            // while the old one's flags are still set.
            Interlocked.Exchange(ref _busy, 0);
            RaiseChanged();
        }
    }

    /// <summary>
    /// Returns true once a verified setup sits at its final path and _setupPath points to it. The
    /// caller then sets ready and pending.
    /// </summary>
    private async Task<bool> StageAsync(string origin, AppUpdateManifest remote, bool userRequested)
    {
        string setupUrl;
        try
        {
            // A download name that SetupUrl refuses stops staging before any file is touched.
            setupUrl = AppUpdateClient.SetupUrl(origin, remote.DownloadLeaf);
        }
        catch (Exception ex)
        {
            Skip("skip: setup url " + ex.Message, userRequested, "Update setup name was refused.");
            return false;
        }

        Directory.CreateDirectory(_options.UpdatesRoot);
        var setupPath = Path.Combine(_options.UpdatesRoot, remote.Setup);
        var shortSha = AppUpdateClient.ShortSha(remote.Commit);

        // A file already at the final path that passes size and hash is reused without
        // downloading.
        if (!await SetupAlreadyValidAsync(setupPath, remote).ConfigureAwait(false))
        {
            // The part file name comes from both the setup name and the commit, so a partial
            // download of one build never resumes as another.
            var partPath = Path.Combine(_options.UpdatesRoot, AppUpdateClient.PartFileName(remote.Setup, remote.Commit));
            // Part files for other builds are deleted, so only this build's part can resume.
            PruneStaleParts(_options.UpdatesRoot, Path.GetFileName(partPath));

            if (!await DownloadSetupAsync(setupUrl, partPath, remote, shortSha, userRequested).ConfigureAwait(false))
                return DiscardUnlessStaged(setupPath);
            if (!await PromoteAsync(partPath, setupPath, remote, shortSha, userRequested).ConfigureAwait(false))
                return DiscardUnlessStaged(setupPath);
        }

        // Only the path is recorded here; the caller sets ready, pending commit and built-at under
        // its own lock.
        lock (_gate)
            _setupPath = setupPath;
        return true;
    }

    /// <summary>
    /// Re-hashes the staged file against the sha recorded when it was verified. A missing file, a
    /// commit mismatch or any I/O error all give false.
    /// </summary>
    private bool SetupStillValid(string setupPath, string pendingCommit)
    {
        try
        {
            if (!File.Exists(setupPath))
                return false;
            using var stream = File.OpenRead(setupPath);
            var sha = ReadStagedSha(pendingCommit);
            return sha != null && AppUpdateClient.Sha256Matches(stream, sha);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Gives the staged sha only while the pending commit still equals the one the caller holds,
    /// compared case-insensitively.
    /// </summary>
    private string? ReadStagedSha(string pendingCommit)
    {
        lock (_gate)
        {
            // A null result means a check replaced the pending build after the caller took its
            // snapshot.
            if (!string.Equals(_pendingCommit, pendingCommit, StringComparison.OrdinalIgnoreCase))
                return null;
            return _stagedSha;
        }
    }

    /// <summary>
    /// The cache may hold a setup for the pending commit, but reuse it only
    /// when its bytes hash to the advertised sha. A same-named leftover from
    /// another build does not prove anything about this one.
    /// </summary>
    private async Task<bool> SetupAlreadyValidAsync(string setupPath, AppUpdateManifest remote)
    {
        try
        {
            if (!File.Exists(setupPath))
                return false;
            var info = new FileInfo(setupPath);
            // A size of zero or less means the manifest gave none, so only the hash decides.
            // Otherwise the cheap length test runs before hashing.
            if (remote.SizeBytes > 0 && info.Length != remote.SizeBytes)
                return false;
            await using var stream = File.OpenRead(setupPath);
            if (!AppUpdateClient.Sha256Matches(stream, remote.Sha256))
                return false;
            // Recording the sha here lets a reused setup pass SetupStillValid at apply time, just
            // like a freshly promoted one.
            lock (_gate)
                _stagedSha = remote.Sha256;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Downloads the setup in ranged chunks until the part file reaches the advertised size,
    /// returning false after a Skip on cancel, timeout or failure. Three counters bound the loop:
    /// restarts from zero, passes without growth, and transient HTTP retries.
    /// </summary>
    private async Task<bool> DownloadSetupAsync(
        string setupUrl,
        string partPath,
        AppUpdateManifest remote,
        string shortSha,
        bool userRequested)
    {
        Exception? lastError = null;
        // ETag next to the part file: If-Range needs the validator that was in
        // the first response, and FileStream never sees HTTP headers.
        var etagPath = partPath + ".etag";
        // TickCount64 is monotonic, so clock changes do not move the two-hour deadline. That
        // deadline equals 7,200,000 ms after the start of this pass.
        var giveUpAt = Environment.TickCount64 + (long)MaxDownloadDuration.TotalMilliseconds;
        var total = remote.SizeBytes;
        var restarts = 0;
        var stalled = 0;
        var transient = 0;

        // No client-wide timeout: each chunk carries its own watchdog token.
        using var http = new HttpClient(_options.CreateHandler(), disposeHandler: true)
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };
        // A part file longer than the advertised size cannot be a prefix of the setup. It is
        // emptied and its ETag dropped, so the download starts from zero.
        var have = PartLength(partPath);
        if (total > 0 && have > total)
        {
            TryTruncate(partPath);
            TryDelete(etagPath);
            have = PartLength(partPath);
        }
        if (have > 0)
            UpdateLog.Write("setup resume from " + have + " of " + total);

        SetProgress(
            "Downloading " + shortSha + "…",
            show: true,
            indeterminate: total <= 0,
            fraction: total > 0 ? Math.Min(1.0, have / (double)total) : 0,
            copied: have,
            total: total);
        RaiseChanged();

        // With an unknown total the loop runs until ChunkEnd returns null. With a known total it
        // ends when the bytes on disk reach it.
        while (total <= 0 || have < total)
        {
            if (_cts.IsCancellationRequested)
            {
                Skip("setup get cancelled", userRequested, "Update download cancelled.");
                return false;
            }
            if (Environment.TickCount64 > giveUpAt)
            {
                Skip("setup get gave up at " + have + " of " + total, userRequested,
                    "Update download is taking too long; it will resume later.");
                return false;
            }

            // have is the next byte to fetch, and the chunk runs from there to end.
            var end = AppUpdateClient.ChunkEnd(have, AppUpdateClient.SetupChunkBytes, total);
            if (end == null)
                break;

            var before = have;
            lastError = null;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, setupUrl);
                // HTTP ranges are inclusive at both ends.
                req.Headers.Range = new RangeHeaderValue(have, end);
                // Per HTTP, when the If-Range validator no longer matches, the server sends the
                // whole file instead of the range, so bytes from two versions never mix in one
                // part file.
                var etag = ReadEtag(etagPath);
                // Only resume against the validator we started with.
                if (have > 0 && etag != null)
                    req.Headers.TryAddWithoutValidation("If-Range", etag);

                // Per-send token for the watchdog only; linked to _cts so
                // Dispose still stops the chunk promptly.
                using var chunk = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                // The watchdog token is also passed to AppendAsync, so it bounds the whole chunk
                // and not only the wait for headers.
                chunk.CancelAfter(ChunkTimeout);
                using var res = (await http.SendAsync(
                    req, HttpCompletionOption.ResponseHeadersRead, chunk.Token).ConfigureAwait(false))!;
                var cr = res.Content.Headers.ContentRange;
                // ClassifyChunk decides from the status code and the start of Content-Range. Fail
                // and Restart are handled here, and any other outcome falls through to append.
                switch (AppUpdateClient.ClassifyChunk((int)res.StatusCode, have, cr?.From))
                {
                    case ChunkOutcome.Fail:
                    {
                        var code = (int)res.StatusCode;
                        // Transient retries count up to the client's limit. The counter resets
                        // only after a pass that grows the part file.
                        if (AppUpdateClient.IsTransientSetupStatus(code) && transient < AppUpdateClient.MaxTransientSetupRetries)
                        {
                            transient++;
                            UpdateLog.Write("setup chunk HTTP " + code + " at " + have + "; retry " + transient);
                            try
                            {
                                await Task.Delay(_options.RetryDelay(transient), _cts.Token).ConfigureAwait(false);
                            }
                            catch (OperationCanceledException)
                            {
                                Skip("setup get cancelled", userRequested, "Update download cancelled.");
                                return false;
                            }
                            // Retries the same range after the delay, without counting a stall.
                            continue;
                        }
                        Skip("skip: setup HTTP " + code, userRequested, "Could not download the update.");
                        return false;
                    }

                    case ChunkOutcome.Restart:
                        // A restart empties the part file, resets have to zero and saves the new
                        // response's ETag as the validator for later chunks.
                        if (++restarts > MaxRestarts)
                        {
                            Skip("skip: setup range not honoured (HTTP " + (int)res.StatusCode + ")", userRequested,
                                "Could not download the update.");
                            return false;
                        }
                        UpdateLog.Write("setup restart at " + have + ": HTTP " + (int)res.StatusCode);
                        if (!TryTruncate(partPath))
                        {
                            Skip("skip: cannot clear " + Path.GetFileName(partPath), userRequested,
                                "Could not download the update.");
                            return false;
                        }
                        have = 0;
                        WriteEtag(etagPath, res.Headers.ETag?.ToString());
                        // A response that is not 200 is not the whole file, so the loop asks again
                        // from byte zero.
                        if (res.StatusCode != HttpStatusCode.OK)
                            continue;
                        // A 200 response is the whole file. It is read in one pass under the
                        // 20-minute SetupDownloadTimeout instead of the chunk watchdog.
                        if (total <= 0) total = res.Content.Headers.ContentLength ?? 0;
                        using (var whole = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token))
                        {
                            whole.CancelAfter(SetupDownloadTimeout);
                            have = await AppendAsync(res, partPath, 0, total, shortSha, whole.Token).ConfigureAwait(false);
                            // With no size known from anywhere, the bytes received become the
                            // total, which ends the loop.
                            if (total <= 0) total = have;
                        }
                        continue;
                }

                // An unknown total is taken from the length part of Content-Range when that is
                // positive.
                if (total <= 0 && cr?.Length is > 0) total = cr.Length.Value;
                // The ETag is saved only at byte zero, so later chunks keep testing against the
                // validator of the first response.
                if (have == 0)
                    WriteEtag(etagPath, res.Headers.ETag?.ToString());
                have = await AppendAsync(res, partPath, have, total, shortSha, chunk.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested)
            {
                // Only a cancel from _cts counts as cancelled. A watchdog timeout reaches the
                // generic catch below and counts as a failed chunk.
                Skip("setup get cancelled at " + PartLength(partPath), userRequested, "Update download cancelled.");
                return false;
            }
            catch (Exception ex)
            {
                lastError = ex;
            }

            // After an error the part length decides. Any growth resets the stall count and
            // retries at once; otherwise the stall count rises, with a backoff delay from
            // RetryDelay, until the sixth stall in a row gives up.
            if (lastError != null)
            {
                have = PartLength(partPath);
                UpdateLog.Write("setup chunk failed at " + have + ": " + lastError.GetType().Name + " " + lastError.Message);
                if (have > before)
                {
                    stalled = 0;
                }
                else if (++stalled > MaxStalledChunks)
                {
                    Skip("setup get failed: " + lastError.GetType().Name + " " + lastError.Message,
                        userRequested, "Could not download the update; it will resume later.");
                    return false;
                }
                else
                {
                    try
                    {
                        await Task.Delay(_options.RetryDelay(stalled), _cts.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        Skip("setup get cancelled", userRequested, "Update download cancelled.");
                        return false;
                    }
                }
                continue;
            }

            // A chunk that ends without an error but adds no bytes also counts as a stall, with no
            // delay.
            lastError = null;
            have = PartLength(partPath);
            // The length is read back from disk instead of trusting AppendAsync's count, so the
            // next Range starts exactly where the file ends.
            if (have > before)
            {
                stalled = 0;
                transient = 0;
            }
            else if (++stalled > MaxStalledChunks)
            {
                Skip("setup get stalled at " + have + " of " + total, userRequested,
                    "Could not download the update; it will resume later.");
                return false;
            }
        }

        UpdateLog.Write("setup downloaded " + have + " bytes from " + remote.DownloadLeaf);
        return true;
    }

    /// <summary>
    /// Checks size and then SHA-256 of the finished part before moving it to the final path. A
    /// mismatch deletes the part and ETag, so the next attempt downloads from zero. Any exception
    /// keeps the part and reports that verification failed.
    /// </summary>
    private async Task<bool> PromoteAsync(
        string partPath,
        string setupPath,
        AppUpdateManifest remote,
        string shortSha,
        bool userRequested)
    {
        try
        {
            SetProgress("Verifying " + shortSha + "…", show: true, indeterminate: true, fraction: 0, copied: 0, total: 0);
            RaiseChanged();
            var len = PartLength(partPath);
            // The size test runs only when the manifest gives a positive size.
            if (remote.SizeBytes > 0 && len != remote.SizeBytes)
            {
                Skip("skip: size " + len + " != " + remote.SizeBytes, userRequested, "Update size mismatch; skipped.");
                TryDelete(partPath);
                TryDelete(partPath + ".etag");
                return false;
            }

            bool mismatch;
            await using (var stream = File.OpenRead(partPath))
            {
                // The stream is closed before the move below, because the part file cannot be
                // moved while it is open.
                mismatch = !AppUpdateClient.Sha256Matches(stream, remote.Sha256);
            }
            if (mismatch)
            {
                Skip("skip: sha256 mismatch", userRequested, "Update hash mismatch; skipped.");
                TryDelete(partPath);
                TryDelete(partPath + ".etag");
                return false;
            }

            // overwrite replaces an older setup with the same name at the final path.
            File.Move(partPath, setupPath, overwrite: true);
            TryDelete(partPath + ".etag");
            lock (_gate)
                _stagedSha = remote.Sha256;
            return true;
        }
        catch (Exception ex)
        {
            Skip("sha256 failed: " + ex.GetType().Name + " " + ex.Message, userRequested, "Could not verify the update.");
            return false;
        }
    }

    /// <summary>
    /// A failed download or verify must not delete the setup that is already
    /// staged and ready; anything else at that path is removed.
    /// </summary>
    private bool DiscardUnlessStaged(string setupPath)
    {
        lock (_gate)
        {
            // Paths are compared in full and case-insensitively. Both branches return false, so
            // StageAsync reports failure either way.
            if (_ready && !string.IsNullOrEmpty(_setupPath) &&
                string.Equals(Path.GetFullPath(_setupPath), Path.GetFullPath(setupPath),
                    StringComparison.OrdinalIgnoreCase))
            {
                UpdateLog.Write("kept staged " + AppUpdateClient.ShortSha(_pendingCommit ?? "") +
                                " after the newer build failed");
                return false;
            }
        }
        TryDelete(setupPath);
        return false;
    }

    /// <summary>
    /// The staged file changed after it was verified. Drop the ready state
    /// rather than handing the updater a setup we could not check; the next
    /// check verifies again and stages fresh.
    /// </summary>
    private void DiscardStaged(string reason)
    {
        string? setupPath;
        lock (_gate)
        {
            setupPath = _setupPath;
            _ready = false;
            _setupPath = null;
            _pendingCommit = null;
            _stagedSha = null;
            _status = "The staged update changed on disk, so it was discarded.";
        }
        // The file is deleted outside the lock, after the ready state is already cleared.
        if (!string.IsNullOrEmpty(setupPath))
            TryDelete(setupPath);
        UpdateLog.Write(reason);
        RaiseChanged();
    }

    /// <summary>
    /// Shows at most one toast per pending commit.
    /// </summary>
    private void MaybeToast(string shortSha)
    {
        if (_toasted)
            return;
        // The flag is set before trying, so a toast that fails is not retried for the same commit.
        _toasted = true;
        // If the toast cannot be shown, the tray ready-state is the fallback.
        try
        {
            if (_options.ShowToast == null)
                throw new InvalidOperationException("no toast host");
            _options.ShowToast(shortSha, () =>
            {
                UpdateLog.Write("toast apply accepted " + shortSha);
                ApplyRequested?.Invoke(this, EventArgs.Empty);
            });
            UpdateLog.Write("toast shown " + shortSha);
        }
        catch (Exception ex)
        {
            UpdateLog.Write("toast fail: " + ex.GetType().Name + " " + ex.Message);
        }
    }

    /// <summary>
    /// Skips always update the visible status; a background check that repeats
    /// the previous reason stays out of the log.
    /// </summary>
    private void Skip(string reason, bool userRequested, string userStatus)
    {
        lock (_gate)
        {
            _status = userStatus;
            _showProgress = false;
            _progressIndeterminate = false;
        }
        // A user request always logs. A background skip logs only when its reason differs from the
        // last one logged.
        if (!userRequested && _lastSkip == reason)
            return;
        _lastSkip = reason;
        UpdateLog.Write(reason);
    }

    /// <summary>
    /// All status and progress fields are written together under _gate, so readers see one
    /// consistent set. It always sets _checking and never raises Changed; callers raise it.
    /// </summary>
    private void SetProgress(string status, bool show, bool indeterminate, double fraction, long copied, long total)
    {
        lock (_gate)
        {
            _checking = true;
            _status = status;
            _showProgress = show;
            _progressIndeterminate = indeterminate;
            _progress = fraction;
            _downloadCopied = copied;
            _downloadTotal = total;
        }
    }

    private void RaiseProgressThrottled()
    {
        var now = Environment.TickCount64;
        // With 64 KiB reads arriving fast, Changed fires about 2.5 times a second at most.
        if (now - _lastRaiseMs < 400)
            return;
        _lastRaiseMs = now;
        RaiseChanged();
    }

    /// <summary>
    /// Appends the response body to the part file and returns copied plus the bytes written.
    /// FileShare.None keeps any other writer away while the chunk is written.
    /// </summary>
    private async Task<long> AppendAsync(
        HttpResponseMessage res,
        string partPath,
        long copied,
        long total,
        string shortSha,
        CancellationToken ct)
    {
        // The stream is read with the caller's token, the chunk watchdog or the whole-file
        // timeout.
        await using var src = await res.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var fs = new FileStream(
            partPath,
            FileMode.Append,
            FileAccess.Write,
            FileShare.None);
        var buffer = new byte[64 * 1024];
        int read;
        while ((read = await src.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false)) > 0)
        {
            // Honour the advertised size so the part file never grows past it.
            var allowed = total > 0 ? total - copied : long.MaxValue;
            // Writes stop at the advertised size. With total 1000 and 900 copied, a 200-byte read
            // writes 100 bytes, and the next read leaves the loop.
            if (allowed <= 0)
                break;
            // allowed is less than read here, which fits in an int, so the cast is exact.
            if (read > allowed)
                read = (int)allowed;
            await fs.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
            copied += read;
            var fraction = total > 0 ? Math.Min(1.0, copied / (double)total) : 0;
            SetProgress(
                "Downloading " + shortSha + ": " + AppUpdateClient.FormatByteProgress(copied, total) + ".",
                show: true,
                indeterminate: total <= 0,
                fraction: fraction,
                copied: copied,
                total: total);
            RaiseProgressThrottled();
        }
        // Raised once at the end so the final byte count shows even when the throttle held back
        // the last update.
        RaiseChanged();
        return copied;
    }

    /// <summary>
    /// Returns 0 for a missing or unreadable file, which the loop treats as starting over from
    /// zero.
    /// </summary>
    private static long PartLength(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists ? info.Length : 0;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>
    /// Only *.part files are examined; keepName is compared case-insensitively and errors are
    /// ignored.
    /// </summary>
    private static void PruneStaleParts(string dir, string keepName)
    {
        try
        {
            foreach (var part in Directory.GetFiles(dir, "*.part"))
            {
                if (!string.Equals(Path.GetFileName(part), keepName, StringComparison.OrdinalIgnoreCase))
                    TryDelete(part);
            }
        }
        catch (Exception)
        {
        }
    }

    private static string? ReadEtag(string path)
    {
        try
        {
            // Whitespace is trimmed so the value goes into If-Range exactly as it was received.
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static void WriteEtag(string path, string? etag)
    {
        try
        {
            // A response without an ETag removes the sidecar, so If-Range is then left out instead
            // of sending a stale validator.
            if (string.IsNullOrWhiteSpace(etag))
                TryDelete(path);
            else
                File.WriteAllText(path, etag);
        }
        catch (Exception)
        {
        }
    }

    private static bool TryTruncate(string path)
    {
        try
        {
            // FileMode.Create creates the file or cuts it to zero length. A file locked elsewhere
            // gives false.
            using var _ = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Exceptions from subscribers are swallowed, so a failing handler cannot break the download
    /// loop or the cleanup in CheckAsync's finally.
    /// </summary>
    private void RaiseChanged()
    {
        try
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception)
        {
        }
    }
}
