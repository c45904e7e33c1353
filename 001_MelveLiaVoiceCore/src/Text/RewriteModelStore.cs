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

    public static long BytesOnDisk(RewriteModel model) => AsrModelStore.FolderBytes(Dir(model));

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
    public static Task DownloadAsync(
        RewriteModel model,
        IProgress<ModelDownloadProgress>? progress,
        CancellationToken cancellationToken)
        => AsrModelStore.DownloadAsync(Pins(model), HandlerForTests, progress, cancellationToken);

    /// <summary>
    /// Checks and publishes a staged file. A mismatch discards the part, so a
    /// failed install leaves nothing that later reads could mistake for a model.
    /// </summary>
    internal static void Finish(RewriteModel model, string fileName, string part, string dest,
        long bytes, long? total, IProgress<ModelDownloadProgress>? progress)
        => AsrModelStore.Finish(Pins(model), fileName, part, dest, bytes, total, progress);

    /// <summary>
    /// The pinned files of a model as path/hash pairs, for ModelCheck's
    /// load-time gate.
    /// </summary>
    public static IReadOnlyList<(string Path, string Sha256)> Pinned(RewriteModel model) =>
        AsrModelStore.Pinned(Pins(model));

    /// <summary>What the shared download code needs of a build: its own folder and its pins.</summary>
    static AsrModelStore.PinnedModel Pins(RewriteModel model) =>
        new(model.Id, Dir(model), model.BaseUrl, model.Files, model.Sha256, model.SizeLabel, model.ExpectedBytes);

    /// <summary>
    /// True only when ModelCheck reports no failing files for this build.
    /// </summary>
    public static bool CheckBeforeLoad(RewriteModel model) =>
        ModelCheck.BeforeLoad(model.Id, Pinned(model)).Count == 0;
}
