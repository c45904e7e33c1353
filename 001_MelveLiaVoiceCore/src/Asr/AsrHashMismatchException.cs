namespace MelveLia.Voice.Core.Asr;

/// <summary>
/// A downloaded model file whose SHA-256 is not its pin (or that has no pin): the bytes were
/// discarded and the install failed closed.
/// </summary>
public sealed class AsrHashMismatchException(string modelId, string file)
    : IOException($"Model {modelId}: {file} failed its checksum. It will download again.");
