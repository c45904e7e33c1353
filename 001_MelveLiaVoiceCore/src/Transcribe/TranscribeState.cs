namespace MelveLia.Voice.Core.Transcribe;

/// <summary>
/// Why a file could not be transcribed.
/// </summary>
public enum TranscribeFailure
{
    /// <summary>
    /// None is the default and means there was no failure.
    /// </summary>
    None,
    Missing,
    Unsupported,
    Unreadable,
    NoSpeechModel,
    Failed
}

/// <summary>
/// Which files the transcribe list shows.
/// </summary>
public enum TranscribeFilter
{
    /// <summary>
    /// All is first, so the list shows every file by default.
    /// </summary>
    All,
    New,
    NotSent
}

/// <summary>
/// Where one file's transcription stands.
/// </summary>
public enum TranscribeState
{
    /// <summary>
    /// Waiting is first, so a newly listed file is waiting.
    /// </summary>
    Waiting,
    Transcribing,
    Done,
    Failed
}

/// <summary>
/// The stage a running transcription is in.
/// </summary>
public enum TranscribeStep
{
    /// <summary>
    /// The steps run in this order, and Speakers runs before the text is transcribed.
    /// </summary>
    Reading,
    Speakers,
    Transcribing
}
