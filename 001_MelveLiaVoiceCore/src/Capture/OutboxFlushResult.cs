namespace MelveLia.Voice.Core.Capture;

// What one flush did — `Skipped` when the network or sign-in says
// nothing should be sent yet (a gate for the caller, not a per-entry outcome).
public readonly record struct OutboxFlushResult(int Sent, int Dropped, int Kept, bool Skipped);
