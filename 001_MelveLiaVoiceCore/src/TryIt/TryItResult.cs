namespace MelveLia.Voice.Core.TryIt;

/// <summary>What one setup made of the test take, with its timing lines for the row.</summary>
public sealed record TryItResult(string Text, int SpeechMs, string SpeechLine, string RewriteLine);

/// <summary>
/// The setup's speech model is not on disk. A run never starts a download of hundreds of
/// megabytes on its own; the page offers the download instead.
/// </summary>
public sealed class TryItModelMissingException(string modelId)
    : InvalidOperationException($"The speech model {modelId} is not downloaded.");
