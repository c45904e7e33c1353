using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using MelveLia.Voice.Core.Asr;
using MelveLia.Voice.Core.Config;

namespace MelveLia.Voice.Core.Text;

/// <summary>
/// On-disk layout and install entry points for the rewrite model. Mirrors
/// AsrModelStore, but manages multi-file model directories.
/// </summary>
public static class RewriteModelStore
{
    /// <summary>
    /// Tests substitute the message handler so download and resume run against
    /// a local listener without the network. Production leaves it null.
    /// </summary>
    internal static Func<HttpMessageHandler?>? HandlerForTests { get; set; }

    /// <summary>
    /// Each build gets its own folder, so GPU and CPU installs can coexist and be removed
    /// independently.
    /// </summary>
    public static string Dir(RewriteModel model) => Path.Combine(VoicePaths.RewriteModelsRoot, model.Id);

    public static string FilePath(RewriteModel model, string fileName) => Path.Combine(Dir(model), fileName);

    /// <summary>
    /// Bytes are staged here until the file verifies, then renamed into place.
    /// Nothing reads a model directory through its ".part" name — IsPresent
    /// looks for the final name — so an interrupted install can never be
    /// mistaken for a complete one, and a killed app resumes by Range instead
    /// of starting from byte zero.
    /// </summary>
    public static string PartPath(RewriteModel model, string fileName) =>
        Path.Combine(Dir(model), fileName) + ".part";

    public static bool IsPresent(RewriteModel model, string fileName)
    {
        var p = FilePath(model, fileName);
        // A zero-length file counts as absent, so an empty leftover never makes a build look
        // ready.
        return File.Exists(p) && new FileInfo(p).Length > 0;
    }

    /// <summary>
    /// Ready means one specific build. Without an argument it means any build
    /// that is fully on disk, so a caller that does not yet care which build it
    /// will use still gets a usable answer.
    /// </summary>
    public static bool IsReady(RewriteModel? model = null) => model is not null
        ? model.Files.All(n => IsPresent(model, n))
        : RewriteModels.Installed is not null;

    public static long BytesOnDisk(RewriteModel model)
    {
        var d = Dir(model);
        // A missing directory counts as zero bytes rather than an error.
        if (!Directory.Exists(d)) return 0;
        long total = 0;
        foreach (var f in Directory.EnumerateFiles(d))
            total += new FileInfo(f).Length;
        return total;
    }

    /// <summary>Removes only this model's directory. Callers must stop it first.</summary>
    public static void Uninstall(RewriteModel model)
    {
        var d = Dir(model);
        if (Directory.Exists(d)) Directory.Delete(d, recursive: true);
    }

    /// <summary>
    /// Any existing folder counts, even a partial install, so this answers whether there is
    /// anything to remove rather than whether a build is ready.
    /// </summary>
    public static bool HasAny() =>
        RewriteModels.All.Any(m => Directory.Exists(Dir(m))) || HasRetired();

    /// <summary>
    /// Removes every build plus the retired Phi-3 folders. Callers must stop
    /// the worker first — a loaded model process holds the files open.
    /// </summary>
    public static void UninstallAll()
    {
        // Each Uninstall throws on a locked file, which stops the loop before the retired folders
        // are touched.
        foreach (var m in RewriteModels.All) Uninstall(m);
        RemoveRetired();
    }

    public static bool HasRetired() =>
        RewriteModels.RetiredIds.Any(id => Directory.Exists(Path.Combine(VoicePaths.RewriteModelsRoot, id)));

    public static void RemoveRetired()
    {
        foreach (var id in RewriteModels.RetiredIds)
        {
            var dir = Path.Combine(VoicePaths.RewriteModelsRoot, id);
            // Each retired folder is removed on its own; a failure is logged and the rest still
            // go.
            if (!Directory.Exists(dir)) continue;
            try
            {
                Directory.Delete(dir, recursive: true);
                VoiceLog.Write("rewrite removed retired model " + id);
            }
            catch (Exception ex) { VoiceLog.Write("rewrite remove retired " + id, ex); }
        }
    }

    /// <summary>
    /// Downloads every file in the model, skipping ones already present.
    /// </summary>
    public static async Task DownloadAsync(
        RewriteModel model,
        IProgress<ModelDownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Created up front so the part files below have somewhere to land.
        Directory.CreateDirectory(Dir(model));

        var handler = HandlerForTests?.Invoke()
            ?? new HttpClientHandler { AllowAutoRedirect = true };
        using var http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "MelveLia.Voice/1.0");

        foreach (var file in model.Files)
        {
            // Present files are skipped without being re-hashed here; the load-time check covers
            // them.
            if (IsPresent(model, file))
                continue;
            await DownloadFileAsync(http, model, file, progress, cancellationToken).ConfigureAwait(false);
        }
    }

    static async Task DownloadFileAsync(
        HttpClient http,
        RewriteModel model,
        string fileName,
        IProgress<ModelDownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        var dest = Path.Combine(Dir(model), fileName);
        // Resume from whatever a killed app left under the staging name. A fresh
        // download would otherwise restart from byte zero and waste the whole
        // transfer.
        var part = dest + ".part";
        var url = model.BaseUrl + fileName;

        // For example, a part file holding 1,000,000 bytes sends "Range: bytes=1000000-".
        var existing = File.Exists(part) ? new FileInfo(part).Length : 0L;
        Report(progress, model, fileName, existing, null, existing > 0 ? "resuming" : "downloading");

        try
        {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (existing > 0)
            request.Headers.Range = new RangeHeaderValue(existing, null);
        using var response = await http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);

        // The part is already the whole file. Verify what is on disk rather than
        // downloading it again, so an app killed between the last write and the
        // checksum still recovers the install.
        if (existing > 0 && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            Finish(model, fileName, part, dest, existing, existing, progress);
            return;
        }

        response.EnsureSuccessStatusCode();

        // An HTML error page served at 200 would otherwise be checksummed and
        // kept as a model.
        if (string.Equals(response.Content.Headers.ContentType?.MediaType, "text/html",
            StringComparison.OrdinalIgnoreCase))
            throw new IOException("This model is not available for download yet. Try again later.");

        // A server that ignores Range answers 200 with the whole body, so the part is overwritten
        // from the start instead of appended to.
        var append = existing > 0 && response.StatusCode == HttpStatusCode.PartialContent;
        if (!append) existing = 0;

        long? total = null;
        // Content-Range carries the full file size; a bare Content-Length on a 206 covers only the
        // rest, so it is added to the bytes already held. For example, 1,000,000 held plus
        // 2,000,000 sent gives 3,000,000.
        if (response.Content.Headers.ContentRange?.Length is { } cr)
            total = cr;
        else if (response.Content.Headers.ContentLength is { } len)
            total = append ? existing + len : len;

        // Buffer writes rather than issuing one filesystem call per network read.
        await using (var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
        await using (var output = new FileStream(part,
            append ? FileMode.Append : FileMode.Create,
            FileAccess.Write, FileShare.None, 81920, useAsync: true))
        {
            var buffer = new byte[81920];
            // Counting starts at the resumed offset so progress reports the whole file, not just
            // this transfer.
            long received = existing;
            int read;
            while ((read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)
                       .ConfigureAwait(false)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                received += read;
                Report(progress, model, fileName, received, total, "downloading");
            }
        }

        // A zero-byte part is never hashed or published.
        if (!File.Exists(part) || new FileInfo(part).Length <= 0)
            throw new IOException("Downloaded empty file: " + fileName);
        Finish(model, fileName, part, dest, new FileInfo(part).Length, total, progress);
        }
        catch
        {
            // Discard only a part that never received a byte. One with data is
            // the resume point.
            try
            {
                // Any exception, cancellation included, ends here; a part holding data is kept so
                // the next attempt resumes from it.
                if (File.Exists(part) && new FileInfo(part).Length <= 0)
                    File.Delete(part);
            }
            catch (Exception) { /* best-effort */ }
            // Rethrown so the caller sees the original failure after the cleanup.
            throw;
        }
    }

    /// <summary>
    /// Checks and publishes a staged file. A mismatch discards the part, so a
    /// failed install leaves nothing that later reads could mistake for a model.
    /// </summary>
    internal static void Finish(RewriteModel model, string fileName, string part, string dest,
        long bytes, long? total, IProgress<ModelDownloadProgress>? progress)
    {
        Report(progress, model, fileName, bytes, total, "verifying");

        // Every shipped file is pinned. An unpinned one is a programming error
        // in the catalog, not a harmless skip, so it fails closed too.
        if (!model.Sha256.TryGetValue(fileName, out var expected) || expected.Length != 64)
        {
            // Rejected before reading the part, so an unpinned file is never hashed or moved into
            // place.
            try { File.Delete(part); } catch (Exception) { /* best-effort */ }
            throw new AsrHashMismatchException(model.Id, fileName);
        }

        string actual;
        using (var stream = File.OpenRead(part))
            actual = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();

        // Compared case-insensitively, so an uppercase hex pin still matches the lowercase digest.
        if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
        {
            try { File.Delete(part); } catch (Exception) { /* best-effort */ }
            VoiceLog.Write("rewrite hash mismatch file=" + fileName);
            throw new AsrHashMismatchException(model.Id, fileName);
        }

        // Renamed only after the hash matches, so the final name only ever holds verified bytes;
        // overwrite replaces any stale copy.
        File.Move(part, dest, overwrite: true);
        // Stamp the path just written so load can skip re-hashing it.
        ModelCheck.Record(dest, expected);
        Report(progress, model, fileName, bytes, total, "complete");
    }

    /// <summary>
    /// The pinned files of a model as path/hash pairs, for ModelCheck's
    /// load-time gate.
    ///
    /// Unpinned files are left out: the download refuses them outright in
    /// Finish, so none can reach disk — but if one ever did, emitting it here
    /// would fail the whole-model gate for a model that is otherwise intact.
    /// </summary>
    public static IReadOnlyList<(string Path, string Sha256)> Pinned(RewriteModel model) =>
        model.Files
            .Where(model.Sha256.ContainsKey)
            .Select(n => (Path: Path.Combine(Dir(model), n), Sha256: model.Sha256[n]))
            .ToList();

    /// <summary>
    /// True only when ModelCheck reports no failing files for this build.
    /// </summary>
    public static bool CheckBeforeLoad(RewriteModel model) =>
        ModelCheck.BeforeLoad(model.Id, Pinned(model)).Count == 0;

    static void Report(
        IProgress<ModelDownloadProgress>? progress,
        RewriteModel model,
        string fileName,
        long bytesReceived,
        long? fileTotal,
        string status)
    {
        // Reports are dropped when no progress sink is given.
        progress?.Report(new ModelDownloadProgress
        {
            FileName = fileName,
            BytesReceived = bytesReceived,
            TotalBytes = fileTotal,
            FileCount = model.Files.Count,
            SizeLabel = model.SizeLabel,
            Status = status,
            // Whole-model figures let the panel show overall progress of a
            // large first download, which is otherwise indistinguishable from a stall.
            ModelTotalBytes = model.ExpectedBytes,
        });
    }

}
