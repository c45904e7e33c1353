namespace MelveLia.Voice.Core.Transcribe;

/// <summary>
/// The recogniser a file transcription runs on.
/// </summary>
public interface ITranscribeEngine
{
    /// <summary>
    /// Whether a live dictation session owns the engine.
    /// </summary>
    bool IsDictating { get; }

    /// <summary>
    /// The samples must be 16 kHz audio.
    /// </summary>
    Task<string> TranscribeAsync(float[] samples16k, CancellationToken ct);

    /// <summary>
    /// Keeps the recogniser loaded while a caller is using it, and frees it again once nobody is.
    /// </summary>
    IDisposable Hold();

    /// <summary>
    /// A title for the spoken text.
    /// </summary>
    Task<string> TitleAsync(string spoken, CancellationToken ct);
}
