namespace MelveLia.Voice.Core.Audio;

// One app's audio playback session, as far as muting it goes.
internal interface IPlaybackSession
{
    /// <summary>
    /// Key identifies the session, apart from the process id.
    /// </summary>
    string Key { get; }
    uint ProcessId { get; }
    string ProcessName { get; }
    bool IsSystemSounds { get; }
    /// <summary>
    /// IsGone means the session has ended and setting its mute no longer applies.
    /// </summary>
    bool IsGone { get; }
    /// <summary>
    /// Both Try methods return false on failure and do not throw.
    /// </summary>
    bool TryGetMute(out bool muted);
    bool TrySetMute(bool muted);
}
