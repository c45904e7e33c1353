namespace MelveLia.Voice.Core.Asr;

/// <summary>
/// Backwards-compatible shim for the catalog store. The implementation is AsrModelStore so adding
/// a model is one catalog entry; these members stay so the existing setup window and its coverage
/// keep working unchanged.
/// </summary>
public static class ParakeetModelStore
{
    /// <summary>
    /// A copy of the catalog list, so writes to this array never reach the catalog entry.
    /// </summary>
    public static readonly string[] RequiredFiles = AsrModels.ParakeetV3.Files.ToArray();

    /// <summary>
    /// Every member forwards to the catalog store with the ParakeetV3 entry, so this shim and the
    /// catalog can never disagree about paths or readiness.
    /// </summary>
    public static bool IsReady => AsrModelStore.IsReady(AsrModels.ParakeetV3);

    public static string FilePath(string fileName) => AsrModelStore.FilePath(AsrModels.ParakeetV3, fileName);

    public static bool IsPresent(string fileName) => AsrModelStore.IsPresent(AsrModels.ParakeetV3, fileName);

    public static Task DownloadAsync(IProgress<ModelDownloadProgress>? progress, CancellationToken cancellationToken)
        => AsrModelStore.DownloadAsync(AsrModels.ParakeetV3, progress, cancellationToken);
}
