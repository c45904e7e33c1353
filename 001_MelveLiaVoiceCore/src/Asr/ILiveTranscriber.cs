namespace MelveLia.Voice.Core.Asr;

/// <summary>
/// A recogniser that can decode an utterance while it is being spoken.
/// </summary>
public interface ILiveTranscriber
{
    /// <summary>True when the loaded model predicts ahead of the audio and can stream partials.</summary>
    bool IsStreaming { get; }

    /// <summary>Raised with the latest cursor-ready hypothesis. Callers must marshal to the UI thread.</summary>
    event EventHandler<string> PartialChanged;

    /// <summary>Starts a fresh hypothesis. No-op while an utterance is in progress.</summary>
    void BeginUtterance();

    /// <summary>Adds mic samples and decodes whatever now has enough audio behind it.</summary>
    void AcceptChunk(float[] samples16kHzMono);

    /// <summary>Flushes the un-decoded tail and returns the final transcript.</summary>
    Task<string> FinishUtteranceAsync(CancellationToken cancellationToken);

    /// <summary>Abandons the utterance without running a final decode — for cancel.</summary>
    void CancelUtterance();
}
