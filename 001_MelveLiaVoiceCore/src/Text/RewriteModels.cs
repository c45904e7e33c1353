namespace MelveLia.Voice.Core.Text;

/// <summary>
/// Catalog entry for the on-device rewrite pass.
///
/// The store shares the same shape as AsrModel but lists its own files because
/// rewrite weights can span several blobs (an ONNX graph plus a detached
/// .onnx.data weights file) rather than the single-file AsrModel.Files.
/// </summary>
public sealed class RewriteModel
{
    /// <summary>
    /// Folder name under the rewrite models root, so changing it orphans an existing install rather
    /// than moving it.
    /// </summary>
    public required string Id { get; init; }

    public required string Title { get; init; }

    /// <summary>Human-readable install size, shown before the user commits.</summary>
    public required string SizeLabel { get; init; }

    /// <summary>Where the server publishes this model. Ends with a slash.</summary>
    public required string BaseUrl { get; init; }

    /// <summary>
    /// Preferred execution provider, "gpu" (DirectML) or "cpu".
    /// </summary>
    public required string Device { get; init; }

    /// <summary>Files to fetch, in dependency order.</summary>
    public required IReadOnlyList<string> Files { get; init; }

    /// <summary>
    /// Expected SHA-256 per file, as 64-character lowercase hex. A file that
    /// does not match what we expect must fail closed rather than be trusted
    /// by absence.
    /// </summary>
    public required IReadOnlyDictionary<string, string> Sha256 { get; init; }

    /// <summary>Exact byte total of all files.</summary>
    public long ExpectedBytes { get; init; }

    /// <summary>
    /// Case-insensitive, so "CPU" and "cpu" both count as the CPU build; any other value reads as
    /// not CPU.
    /// </summary>
    public bool IsCpuBuild => string.Equals(Device, "cpu", System.StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Catalog of rewrite builds plus the rule for picking one from adapter memory and settings.
/// </summary>
public static class RewriteModels
{
    /// <summary>
    /// VRAM in bytes at or above which the DML install is allowed (5 GiB).
    /// </summary>
    public const long MinGpuBytes = 5L * 1024 * 1024 * 1024;

    const string Host = "https://melvelia.io/voice/models/";

    const string QwenCpuSource =
        "https://huggingface.co/example-user/Qwen3-4B-Instruct-2507-onnx-int4/resolve/"
            + "d5e5e01dd9404c8e1876be6d34cceb16e5348e9a/";

    /// <summary>
    /// Which build a machine with this much adapter memory can run.
    ///
    /// <paramref name="gpuBytes"/> is the largest dedicated VRAM across the
    /// adapters WDDM counts, null when none were found — an embedded GPU is not
    /// capable of running a 3–4 GB model at an interactive pace.
    /// <paramref name="forceCpu"/> wins outright.
    /// </summary>
    public static RewriteModel Choose(bool forceCpu, long? gpuBytes)
    {
        // The settings toggle is checked first, so forcing CPU holds even on a machine with plenty
        // of VRAM.
        if (forceCpu)
            return QwenCpu;
        // Null or below 5 GiB falls through to CPU; for example 4 GiB (4,294,967,296 bytes) gets
        // the CPU build and exactly 5,368,709,120 bytes gets the GPU build.
        if (gpuBytes is { } bytes && bytes >= MinGpuBytes)
            return QwenDml;
        return QwenCpu;
    }

    /// <summary>The build this machine should run. Settings can force the CPU path.</summary>
    public static RewriteModel Preferred =>
        Choose(Config.VoiceConfig.Load().LocalAiRewriteForceCpu, RewriteAdapterProbe.PickedGpuBytes);

    /// <summary>
    /// Reads VRAM without starting the probe, for status callers that must not
    /// spawn processes. False when the probe has not cached an answer yet.
    /// </summary>
    public static bool TryPeekPreferred(out RewriteModel model)
    {
        // The model is chosen even when nothing is cached yet; with a null answer Choose returns
        // the CPU build, so callers must check the return value before trusting it.
        var peeked = RewriteAdapterProbe.TryPeek(out var gpu);
        model = Choose(Config.VoiceConfig.Load().LocalAiRewriteForceCpu, gpu);
        return peeked;
    }

    /// <summary>
    /// The build that status and the generate path use.
    ///
    /// It is the machine's preferred build when that one is on disk, and the
    /// other build when it is not — an install finished under a different probe
    /// answer (a GPU came or went, or Settings flipped the force-CPU toggle
    /// since) stays usable rather than reading as not installed. Null only when
    /// neither build is fully on disk.
    /// </summary>
    public static RewriteModel? Installed
    {
        get
        {
            // Without a cached probe, guessing GPU unless forced to CPU avoids spawning the probe
            // from a status read; the fallback below covers a wrong guess.
            var preferred = TryPeekPreferred(out var peeked)
                ? peeked
                : Config.VoiceConfig.Load().LocalAiRewriteForceCpu ? QwenCpu : QwenDml;
            if (RewriteModelStore.IsReady(preferred))
                return preferred;
            // Reference comparison works because only the two static instances are ever passed
            // here.
            var other = ReferenceEquals(preferred, QwenDml) ? QwenCpu : QwenDml;
            return RewriteModelStore.IsReady(other) ? other : null;
        }
    }

    /// <summary>
    /// Shared by both builds, so each build's Sha256 map must hold a key for every name here or
    /// Finish rejects that file.
    /// </summary>
    static readonly string[] QwenFiles =
    [
        "chat_template.jinja",
        "genai_config.json",
        "tokenizer_config.json",
        "tokenizer.json",
        "model.onnx",
        "model.onnx.data",
    ];

    public static readonly RewriteModel QwenDml = new()
    {
        Id = "qwen3-4b-2507-dml",
        Title = "Qwen3 4B (on-device, GPU)",
        SizeLabel = "2.9 GB",
        BaseUrl = "https://melvelia.io/voice/models/qwen3-4b-2507-dml/",
        Device = "gpu",
        ExpectedBytes = 3_121_618_134,
        Files = QwenFiles,
        Sha256 = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["chat_template.jinja"] = "0ab115e84509e86db2bb05a63edf63778ae7fe624972cdfa982b1e59053d6710",
            ["genai_config.json"] = "752f4922cd86bfd86377fafb1cc72bacb1e8f89da065bdbb22a96ae4c9ec50a2",
            ["tokenizer_config.json"] = "41b547760c91ef9c9824cb89ad95659747eb904a644f12e5ed473de59620853e",
            ["tokenizer.json"] = "be75606093db2094d7cd20f3c2f385c212750648bd6ea4fb2bf507a6a4c55506",
            ["model.onnx"] = "dbaba3852b0655494dafa4555a3e2157cbe89c607c3544f9dbf522eea081ef60",
            ["model.onnx.data"] = "a00450d2c69f32f301fe6452ace21941ed042669ef9fe32f400155d0006d7625",
        },
    };

    public static readonly RewriteModel QwenCpu = new()
    {
        Id = "qwen3-4b-2507-cpu",
        Title = "Qwen3 4B (on-device, CPU)",
        SizeLabel = "3.9 GB",
        BaseUrl = QwenCpuSource,
        Device = "cpu",
        ExpectedBytes = 4_220_178_879,
        Files = QwenFiles,
        Sha256 = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["chat_template.jinja"] = "64f85b198065d0fba2a81f37e10ed68161ce2c19a754c7100e67e0ca2ee9c326",
            ["genai_config.json"] = "cbcc951ec2d722700d53c21b5cc211c93e749fd981a0d0324bd9c08f78d28ec9",
            ["tokenizer_config.json"] = "4b5f2f80f84faefe8420e1616671adb1dd3d7e632038d34b1f0e3a1363a51059",
            ["tokenizer.json"] = "aeb13307a71acd8fe81861d94ad54ab689df773318809eed3cbe794b4492dae4",
            ["model.onnx"] = "176325b200a1474a3379db81fc0e6a05c7e4bdcfac0ae4e22b9e76fd9cc3b490",
            ["model.onnx.data"] = "efd5b1ac76c340ba7542b8ac69cc38f1e69b9a88469e2400b1951e0a709423d2",
        },
    };

    /// <summary>
    /// The Phi-3 builds shipped before Qwen replaced them, kept as data so
    /// that uninstall still resolves their folders. They appear in no
    /// catalog list, and there is no way to install one any more.
    /// </summary>
    public static readonly IReadOnlyList<string> RetiredIds = ["phi3-mini-dml", "phi3-mini-cpu"];

    /// <summary>
    /// RetiredIds are left out on purpose, so lookups over All never offer a retired build.
    /// </summary>
    public static IReadOnlyList<RewriteModel> All { get; } = [QwenDml, QwenCpu];
}
