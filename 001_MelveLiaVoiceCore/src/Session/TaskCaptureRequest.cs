namespace MelveLia.Voice.Core.Session;

// Payload describing a task the user has voiced:
//   MustAsk = true   → confirm before saving
//   MustAsk = false  → save directly
public sealed record TaskCaptureRequest(string Text, bool MustAsk);
