using MelveLia.Voice.Core;
using MelveLia.Voice.Core.Asr;
using MelveLia.Voice.Core.Text;

namespace MelveLia.Voice.App;

/// <summary>
/// The rewrite model's download, tracked as AsrDownload tracks the speech engine's: one at a time,
/// its phase and bytes for the Settings card and Enhance, and a Changed event for listeners.
/// </summary>
internal static class RewriteDownload
{
    private static readonly object Gate = new();
    private static AsrDownloadStatus _status = new() { Phase = AsrDownloadPhase.Idle };
    private static CancellationTokenSource? _cts;
    private static int _running;

    public static event EventHandler? Changed;

    public static AsrDownloadStatus Status
    {
        get { lock (Gate) return _status; }
    }

    public static bool IsDownloading => Status.Phase == AsrDownloadPhase.Downloading;

    public static async Task StartAsync(RewriteModel model)
    {
        // A second start while one runs is ignored, as AsrDownload does.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0) return;
        var cts = new CancellationTokenSource();
        lock (Gate) _cts = cts;
        Set(model, AsrDownloadPhase.Downloading, RewriteModelStore.BytesOnDisk(model));
        try
        {
            // Bytes of the files already whole, counted again each time a new file starts.
            string? file = null;
            long done = 0;
            var progress = new Progress<ModelDownloadProgress>(p =>
            {
                if (p.FileName != file)
                {
                    file = p.FileName;
                    done = model.Files.Where(f => f != file && RewriteModelStore.IsPresent(model, f))
                        .Sum(f => new FileInfo(RewriteModelStore.FilePath(model, f)).Length);
                }
                // Late reports after the end are dropped, as the engine's are.
                if (Status.Phase == AsrDownloadPhase.Downloading) Set(model, AsrDownloadPhase.Downloading, done + p.BytesReceived, p.FileName);
            });
            await RewriteModelStore.DownloadAsync(model, progress, cts.Token).ConfigureAwait(false);
            Set(model, AsrDownloadPhase.Complete, RewriteModelStore.BytesOnDisk(model));
        }
        catch (OperationCanceledException)
        {
            Set(model, AsrDownloadPhase.Paused, RewriteModelStore.BytesOnDisk(model));
        }
        catch (Exception ex)
        {
            VoiceLog.Write("rewrite download failed model=" + model.Id, ex);
            Set(model, AsrDownloadPhase.Failed, RewriteModelStore.BytesOnDisk(model), error: ModelDownloadError.Describe(ex, model.SizeLabel));
        }
        finally
        {
            lock (Gate) if (ReferenceEquals(_cts, cts)) _cts = null;
            cts.Dispose();
            Interlocked.Exchange(ref _running, 0);
        }
    }

    public static void Cancel()
    {
        CancellationTokenSource? cts;
        lock (Gate) cts = _cts;
        try { cts?.Cancel(); } catch (Exception) { }
    }

    private static void Set(RewriteModel model, AsrDownloadPhase phase, long bytes, string fileName = "", string? error = null)
    {
        lock (Gate)
        {
            _status = new AsrDownloadStatus
            {
                ModelId = model.Id,
                Phase = phase,
                BytesReceived = bytes,
                TotalBytes = model.ExpectedBytes > 0 ? model.ExpectedBytes : null,
                FileName = fileName,
                FileCount = model.Files.Count,
                SizeLabel = model.SizeLabel,
                Error = error,
            };
        }
        // A listener that throws must not break the download.
        try { Changed?.Invoke(null, EventArgs.Empty); } catch (Exception) { }
    }
}
