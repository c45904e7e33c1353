namespace MelveLia.Voice.Core.Transcribe;

/// One run of a transcript, in seconds. Speaker is null when no speaker is known.
public readonly record struct SpeechPiece(double Start, double End, int? Speaker);
