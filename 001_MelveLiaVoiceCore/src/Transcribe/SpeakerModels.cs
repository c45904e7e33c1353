/*
 * Downloads the speaker-embedding model into a "speakers" folder under the models root and reports
 * whether it is present. EnsureAsync first passes any files already on disk, with their expected
 * SHA-256, to Asr.ModelCheck.BeforeLoad. If a file is still missing, it downloads under a
 * one-at-a-time gate: it streams each absent file to a ".part" file, checks its hash, renames it
 * into place and records it. After a full pass it deletes the files of older speaker models.
 */
using System.Security.Cryptography;

namespace MelveLia.Voice.Core.Transcribe;

/// Download and readiness of the speaker-ID model file, kept apart from the ASR model picker
/// so the Models screen doesn't list it as an engine.
public static class SpeakerModels
{
    public const string Embedding = "nemo_en_titanet_small.onnx";

    /// <summary>
    /// When set, the handler it returns builds the HttpClient in place of the default one.
    /// </summary>
    internal static Func<HttpMessageHandler?>? HandlerForTests { get; set; }

    internal static readonly IReadOnlyList<(string File, string Url, string Sha256, long Size)> Files =
    [
        (Embedding,
         "https://huggingface.co/csukuangfj/speaker-embedding-models/resolve/a8055d6daef723a6a4ecf4de233708575bf4994f/nemo_en_titanet_small.onnx",
         "ad4a1802485d8b34c722d2a9d04249662f2ece5d28a7a039063ca22f515a789e", 40_257_283),
    ];

    // Files of speaker models that NeMo TitaNet replaced; deleted after a download pass.
    internal static readonly IReadOnlyList<string> Retired =
        ["pyannote-segmentation-3.0.int8.onnx", "wespeaker_en_voxceleb_resnet34_LM.onnx"];

    public static string Dir => Path.Combine(Config.VoicePaths.ModelsRoot, "speakers");
    public static string PathOf(string file) => Path.Combine(Dir, file);
    public static bool IsReady() => Files.All(f => File.Exists(PathOf(f.File)));

    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static async Task EnsureAsync(CancellationToken ct)
    {
        await Task.Run(() => Asr.ModelCheck.BeforeLoad("speakers",
            Files.Where(f => File.Exists(PathOf(f.File))).Select(f => (PathOf(f.File), f.Sha256)).ToList()), ct).ConfigureAwait(false);
        // Returning before the gate means callers with every file present never wait behind a
        // download.
        if (IsReady()) return;
        await Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(Dir);
            using var http = HandlerForTests is { } h ? new HttpClient(h()!) : new HttpClient();
            http.Timeout = TimeSpan.FromMinutes(10);
            foreach (var (file, url, sha, _) in Files)
            {
                var path = PathOf(file);
                // Checked again inside the gate because another caller may have finished this file
                // while this one waited.
                if (File.Exists(path)) continue;
                // Writing to a side file keeps a partial or failed download from sitting at the
                // final path, where IsReady would count it as present.
                var part = path + ".part";
                using (var res = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                {
                    res.EnsureSuccessStatusCode();
                    await using var body = await res.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                    await using var outFile = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None);
                    await body.CopyToAsync(outFile, ct).ConfigureAwait(false);
                }
                await using (var check = File.OpenRead(part))
                {
                    var got = Convert.ToHexStringLower(await SHA256.HashDataAsync(check, ct).ConfigureAwait(false));
                    // The hash is compared as lowercase hex with an ordinal match, so the expected
                    // value must be lowercase too.
                    if (!string.Equals(got, sha, StringComparison.Ordinal))
                    {
                        File.Delete(part);
                        throw new InvalidDataException($"{file} failed its checksum");
                    }
                }
                File.Move(part, path, overwrite: true);
                Asr.ModelCheck.Record(path, sha);
                VoiceLog.Write($"speaker model downloaded {file}");
            }
            // Reached only when every download succeeds, since any exception above skips it.
            RemoveRetired();
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Lock and permission errors are logged, not thrown, so cleanup cannot fail a finished
    /// download.
    /// </summary>
    internal static void RemoveRetired()
    {
        foreach (var file in Retired)
            try { File.Delete(PathOf(file)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { VoiceLog.Write($"speaker model not removed {file}", e); }
    }
}
