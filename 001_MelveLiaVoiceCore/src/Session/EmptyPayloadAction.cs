namespace MelveLia.Voice.Core.Session;

/// <summary>
/// What to do when a take has nothing to insert.
/// </summary>
public enum EmptyPayloadAction
{
    /// <summary>
    /// EnterOnly sends Enter even when there is no text to insert.
    /// </summary>
    EnterOnly,
    Skip
}
