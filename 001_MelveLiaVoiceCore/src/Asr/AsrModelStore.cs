using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using MelveLia.Voice.Core.Config;

namespace MelveLia.Voice.Core.Asr;

/// <summary>
/// On-disk layout and install entry points for the speech models: one folder per model under the
/// models folder, each file pinned to a SHA-256. The download, resume and verify code here also
/// serves RewriteModelStore, through <see cref="PinnedModel"/>.
/// </summary>
public static class AsrModelStore
{
    /// <summary>
    /// Tests substitute the message handler so download and resume run without the network.
    /// Production leaves it null.
    /// </summary>
    internal static Func<HttpMessageHandler?>? HandlerForTests { get; set; }

    /// <summary>What a download needs to know of a model, whichever store keeps it.</summary>
    internal sealed record PinnedModel(string Id, string Dir, string BaseUrl, IReadOnlyList<string> Files,
        IReadOnlyDictionary<string, string> Sha256, string SizeLabel, long? ExpectedBytes);

    public static string Dir(AsrModel model) => Path.Combine(VoicePaths.ModelsRoot, model.Id);

    public static string FilePath(AsrModel model, string fileName) => Path.Combine(Dir(model), fileName);

    /// <summary>
    /// A zero-length file counts as absent, so an empty leftover never makes a model look ready.
    /// A file still under its ".part" name is never present.
    /// </summary>
    public static bool IsPresent(AsrModel model, string fileName) => Present(FilePath(model, fileName));

    static bool Present(string path) => File.Exists(path) && new FileInfo(path).Length > 0;

    public static bool IsReady(AsrModel model) => model.Files.All(n => IsPresent(model, n));

    /// <summary>The model a config id names; an unknown id means the default model.</summary>
    public static bool IsReady(string? modelId) => IsReady(AsrModels.Resolve(modelId));

    /// <summary>Every file in the model's folder, part files included, so a paused download counts.</summary>
    public static long BytesOnDisk(AsrModel model) => FolderBytes(Dir(model));

    internal static long FolderBytes(string d)
    {
        // A missing directory counts as zero bytes rather than an error.
        if (!Directory.Exists(d)) return 0;
        long total = 0;
        foreach (var f in Directory.EnumerateFiles(d))
            total += new FileInfo(f).Length;
        return total;
    }

    /// <summary>Some of the model is on disk but not all of it: a download to resume or remove.</summary>
    public static bool HasPartial(AsrModel model) => !IsReady(model) && BytesOnDisk(model) > 0;

    /// <summary>Removes only this model's folder. Callers must unload its engine first.</summary>
    public static void Uninstall(AsrModel model)
    {
        var d = Dir(model);
        if (Directory.Exists(d)) Directory.Delete(d, recursive: true);
    }

    public static Task DownloadAsync(AsrModel model, IProgress<ModelDownloadProgress>? progress,
        CancellationToken cancellationToken)
        => DownloadAsync(Pins(model), HandlerForTests, progress, cancellationToken);

    public static IReadOnlyList<(string Path, string Sha256)> Pinned(AsrModel model) => Pinned(Pins(model));

    /// <summary>True only when ModelCheck reports no failing files for this model.</summary>
    public static bool CheckBeforeLoad(AsrModel model) => ModelCheck.BeforeLoad(model.Id, Pinned(model)).Count == 0;

    static PinnedModel Pins(AsrModel model) =>
        new(model.Id, Dir(model), model.BaseUrl, model.Files, model.Sha256, model.SizeLabel, model.ExpectedBytes);

    /// <summary>
    /// Downloads every file in the model, skipping ones already present.
    /// </summary>
    internal static async Task DownloadAsync(
        PinnedModel model,
        Func<HttpMessageHandler?>? handlerForTests,
        IProgress<ModelDownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Created up front so the part files below have somewhere to land.
        Directory.CreateDirectory(model.Dir);

        var handler = handlerForTests?.Invoke()
            ?? new HttpClientHandler { AllowAutoRedirect = true };
        using var http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "MelveLia.Voice/1.0");

        foreach (var file in model.Files)
        {
            // Present files are skipped without being re-hashed here; the load-time check covers
            // them.
            if (Present(Path.Combine(model.Dir, file)))
                continue;
            await DownloadFileAsync(http, model, file, progress, cancellationToken).ConfigureAwait(false);
        }
    }

    static async Task DownloadFileAsync(
        HttpClient http,
        PinnedModel model,
        string fileName,
        IProgress<ModelDownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        var dest = Path.Combine(model.Dir, fileName);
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
    internal static void Finish(PinnedModel model, string fileName, string part, string dest,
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
            VoiceLog.Write("hash mismatch model=" + model.Id + " file=" + fileName);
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
    internal static IReadOnlyList<(string Path, string Sha256)> Pinned(PinnedModel model) =>
        model.Files
            .Where(model.Sha256.ContainsKey)
            .Select(n => (Path: Path.Combine(model.Dir, n), Sha256: model.Sha256[n]))
            .ToList();

    static void Report(
        IProgress<ModelDownloadProgress>? progress,
        PinnedModel model,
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
