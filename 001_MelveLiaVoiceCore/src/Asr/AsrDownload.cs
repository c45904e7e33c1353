/*
 * Runs at most one model download at a time and publishes its progress as a status object that
 * listeners re-read when Changed fires. StartAsync claims a single-run flag, publishes a
 * Downloading status built from what is already on disk, then awaits AsrModelStore.DownloadAsync.
 * Per-file reports flow through OnFileProgress, and the outcome becomes Complete, Paused on
 * cancellation, or Failed. Cancel signals the running download's token, and Acknowledge returns a
 * Complete or Failed status to Idle. Gate guards _status and _cts; every change swaps in a new
 * status object and raises Changed after the lock is released.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MelveLia.Voice.Core.Asr
{
    /// <summary>
    /// Tracks a single engine-model download and reports its phase to listeners.
    /// </summary>
    public static class AsrDownload
    {
        /// <summary>
        /// Guards both _status and _cts; _running is handled separately with Interlocked so the
        /// start check needs no lock.
        /// </summary>
        private static readonly object Gate = new();
        /// <summary>
        /// Starts Idle with no ModelId; readers get this object itself, and every update here
        /// assigns a fresh instance instead of editing its fields.
        /// </summary>
        private static AsrDownloadStatus _status = new() { Phase = AsrDownloadPhase.Idle };
        private static CancellationTokenSource? _cts;
        /// <summary>
        /// 1 while a StartAsync call is in flight, 0 otherwise; one flag covers every model, so
        /// only one download of any model runs at a time.
        /// </summary>
        private static int _running;

        /// <summary>
        /// Raised with a null sender and empty args; handlers read Status to learn what changed.
        /// </summary>
        public static event EventHandler? Changed;

        public static AsrDownloadStatus Status
        {
            get { lock (Gate) { return _status; } }
        }

        public static bool IsDownloading(string id)
        {
            // Reads one snapshot so the phase and the id come from the same status; a null id or a
            // status without ModelId gives false, and ids match case-insensitively.
            var snapshot = Status;
            return snapshot.Phase == AsrDownloadPhase.Downloading
                && id is not null
                && snapshot.ModelId is not null
                && snapshot.ModelId.Equals(id, StringComparison.OrdinalIgnoreCase);
        }

        public static async Task StartAsync(AsrModel model)
        {
            // Atomically moves the flag from 0 to 1; a call made while another download runs
            // returns at once without touching status, even for a different model.
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            {
                return;
            }

            // The source is published together with the Downloading status, so Cancel can reach it
            // as soon as listeners see the download start.
            var cts = new CancellationTokenSource();
            lock (Gate)
            {
                _cts = cts;
                // Initial figures come from disk: for Parakeet with tokens and decoder already
                // saved, StatusFile picks the joiner, FileNumber gives 3 of FileCount 4, and
                // BytesReceived counts the saved bytes.
                _status = new AsrDownloadStatus
                {
                    ModelId = model.Id,
                    Phase = AsrDownloadPhase.Downloading,
                    BytesReceived = AsrModelStore.BytesOnDisk(model),
                    TotalBytes = model.ExpectedBytes,
                    FileName = StatusFile(model),
                    FileNumber = FileNumber(model, StatusFile(model)),
                    FileCount = model.Files.Count,
                    SizeLabel = model.SizeLabel,
                };
            }

            Raise();

            try
            {
                // Progress<T> posts each report to the context captured here or to the thread
                // pool, so reports can arrive after DownloadAsync returns; OnFileProgress filters
                // those out.
                var progress = new Progress<ModelDownloadProgress>(
                    p => OnFileProgress(model, p));
                await AsrModelStore.DownloadAsync(model, progress, cts.Token)
                    .ConfigureAwait(false);

                lock (Gate)
                {
                    _status = new AsrDownloadStatus
                    {
                        ModelId = model.Id,
                        Phase = AsrDownloadPhase.Complete,
                        BytesReceived = AsrModelStore.BytesOnDisk(model),
                        TotalBytes = model.ExpectedBytes,
                        FileName = "",
                        FileCount = model.Files.Count,
                        SizeLabel = model.SizeLabel,
                    };
                }

                Raise();
            }
            catch (OperationCanceledException)
            {
                // Any OperationCanceledException, whether from Cancel or raised inside the
                // download, ends as Paused rather than Failed, with bytes recounted from disk.
                lock (Gate)
                {
                    _status = new AsrDownloadStatus
                    {
                        ModelId = model.Id,
                        Phase = AsrDownloadPhase.Paused,
                        BytesReceived = AsrModelStore.BytesOnDisk(model),
                        TotalBytes = model.ExpectedBytes,
                        FileName = "",
                        FileCount = model.Files.Count,
                        SizeLabel = model.SizeLabel,
                    };
                }

                Raise();
            }
            catch (Exception ex)
            {
                // Failed keeps ModelId and a user-facing Error built from the exception and size
                // label, while the exception itself goes to the log.
                lock (Gate)
                {
                    _status = new AsrDownloadStatus
                    {
                        ModelId = model.Id,
                        Phase = AsrDownloadPhase.Failed,
                        BytesReceived = AsrModelStore.BytesOnDisk(model),
                        TotalBytes = model.ExpectedBytes,
                        FileCount = model.Files.Count,
                        SizeLabel = model.SizeLabel,
                        Error = ModelDownloadError.Describe(ex, model.SizeLabel),
                    };
                }

                VoiceLog.Write("engine download failed model=" + model.Id, ex);
                Raise();
            }
            finally
            {
                lock (Gate)
                {
                    // Clears the shared field only if it still holds this run's source.
                    if (ReferenceEquals(_cts, cts))
                    {
                        _cts = null;
                    }
                }

                // The flag is released last, so a new StartAsync cannot begin before this run's
                // source is cleared and disposed.
                cts.Dispose();
                Interlocked.Exchange(ref _running, 0);
            }
        }

        public static void Cancel()
        {
            CancellationTokenSource? cts;
            // Reads the source under the lock and cancels outside it; with no download running
            // this does nothing.
            lock (Gate)
            {
                cts = _cts;
            }

            try
            {
                // Exceptions are swallowed, including ObjectDisposedException when the finally
                // block disposed the source between the read and this call.
                cts?.Cancel();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Clears a terminal phase so the card returns to idle.</summary>
        public static void Acknowledge()
        {
            lock (Gate)
            {
                // Only Complete and Failed return to Idle, keeping ModelId; Paused and Downloading
                // stay as they are, though Changed is raised either way.
                if (_status.Phase is AsrDownloadPhase.Complete or AsrDownloadPhase.Failed)
                {
                    _status = new AsrDownloadStatus
                    {
                        Phase = AsrDownloadPhase.Idle,
                        ModelId = _status.ModelId,
                    };
                }
            }

            Raise();
        }

        private static void OnFileProgress(AsrModel model, ModelDownloadProgress progress)
        {
            lock (Gate)
            {
                // A download that was replaced or cancelled must not keep
                // repainting the card; only the live model may report in.
                if (_status.Phase != AsrDownloadPhase.Downloading
                    || _status.ModelId != model.Id)
                {
                    return;
                }

                // Converts one file's byte counts into whole-model figures and the file's position
                // in the model.
                var overall = AsrProgress.ForFile(
                    model, progress.FileName, progress.BytesReceived,
                    progress.TotalBytes, progress.Status);

                _status = new AsrDownloadStatus
                {
                    ModelId = model.Id,
                    Phase = AsrDownloadPhase.Downloading,
                    FileName = overall.FileName,
                    BytesReceived = AsrProgress.OverallReceived(overall),
                    TotalBytes = AsrProgress.OverallTotal(overall),
                    FileNumber = overall.FileNumber,
                    FileCount = overall.FileCount,
                    SizeLabel = model.SizeLabel,
                };
            }

            Raise();
        }

        /// <summary>
        /// First file in Files order not yet present, or "" once every file is present.
        /// </summary>
        private static string StatusFile(AsrModel model)
            => model.Files.FirstOrDefault(name => !AsrModelStore.IsPresent(model, name))
               ?? "";

        /// <summary>
        /// 1-based position of fileName in Files, compared case-insensitively; 0 for an empty name
        /// or no match, e.g. "encoder.int8.onnx" in Parakeet gives 4.
        /// </summary>
        private static int FileNumber(AsrModel model, string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return 0;
            }

            var files = model.Files;
            for (var i = 0; i < files.Count; i++)
            {
                if (files[i].Equals(fileName, StringComparison.OrdinalIgnoreCase))
                {
                    return i + 1;
                }
            }

            return 0;
        }

        private static void Raise()
        {
            // Handler exceptions are swallowed so a failing listener cannot break the status
            // transitions that call Raise.
            try
            {
                Changed?.Invoke(null, EventArgs.Empty);
            }
            catch (Exception)
            {
            }
        }
    }
}
