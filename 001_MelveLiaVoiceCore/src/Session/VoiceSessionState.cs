namespace MelveLia.Voice.Core.Session;

/// <summary>
/// Where the dictation session stands.
/// </summary>
public enum VoiceSessionState
{
    /// <summary>
    /// NeedsModel comes first, so a fresh session waits for a model before it is Ready.
    /// </summary>
    NeedsModel,
    Ready,
    LoadingEngine,
    Recording,
    Transcribing,
    Enhancing,
    Inserting,
    Capturing,
    ConfirmRun,
    Error
}
