namespace MelveLia.Voice.Core.Asr;

/// <summary>
/// The family a speech model belongs to, which decides how it is loaded.
/// </summary>
public enum AsrModelKind
{
    /// <summary>
    /// This decides which loader is used, so a new family needs a new member here.
    /// </summary>
    NemoTransducer,
    Whisper,
    StreamingTransducer
}
