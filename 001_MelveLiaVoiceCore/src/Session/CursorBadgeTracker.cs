namespace MelveLia.Voice.Core.Session;

/// <summary>
/// Decides what the cursor badge shows for each session state: recording and transcript
/// work show, every other state hides. The completion flash is tracked per
/// `inserting -> ready` edge and held for <see cref="DoneHoldMs"/>.
/// </summary>
public sealed class CursorBadgeTracker
{
    /// <summary>Long enough to register in peripheral vision, short enough that stale
    /// dots don't trail a fire-and-forget paste.</summary>
    public const int DoneHoldMs = 700;

    private VoiceSessionState _last = VoiceSessionState.Ready;
    private long _doneUntil;

    public static CursorBadgeLook For(VoiceSessionState state) => state switch
    {
        VoiceSessionState.Recording => CursorBadgeLook.Recording,
        VoiceSessionState.Transcribing or VoiceSessionState.Inserting
            or VoiceSessionState.Capturing => CursorBadgeLook.Transcribing,
        VoiceSessionState.Enhancing => CursorBadgeLook.Rewriting,
        _ => CursorBadgeLook.Hidden
    };

    public CursorBadgeLook Observe(VoiceSessionState state, long nowMs)
    {
        // The done flash starts only on a direct inserting-to-ready edge; reaching ready from any
        // other state shows nothing.
        if (_last == VoiceSessionState.Inserting && state == VoiceSessionState.Ready)
        {
            _doneUntil = nowMs + DoneHoldMs;
        }
        else if (For(state) != CursorBadgeLook.Hidden || state == VoiceSessionState.Error)
        {
            _doneUntil = 0;
        }

        _last = state;
        return Look(nowMs);
    }

    /// <summary>The current look without feeding a state — what the UI timer polls so the
    /// held flash clears on time.</summary>
    public CursorBadgeLook Look(long nowMs)
    {
        var look = For(_last);
        // The flash shows only while the current state is hidden; a visible state always takes
        // precedence.
        return look == CursorBadgeLook.Hidden && nowMs < _doneUntil ? CursorBadgeLook.Done : look;
    }

    public bool HoldsDone(long nowMs) => For(_last) == CursorBadgeLook.Hidden && nowMs < _doneUntil;
}
