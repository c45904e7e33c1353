namespace MelveLia.Voice.App;

/// <summary>A task the account refused for good (signed out, or no longer allowed to add to
/// MelveLia): the capture card records it as not added instead of queueing a retry that could
/// never succeed.</summary>
internal sealed class CaptureAuthException(string message) : Exception(message);
