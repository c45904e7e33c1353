namespace MelveLia.Voice.Core.Packs;

/// <summary>
/// Everything an app-pack can ask a media player to do.
/// </summary>
public enum AppPackAction
{
    /// <summary>
    /// Apart from SeekRelative, every action is fixed and carries no amount.
    /// </summary>
    Pause,
    Play,
    Stop,
    Next,
    Previous,
    Mute,
    Unmute,
    VolumeUp,
    VolumeDown,
    Fullscreen,
    SpeedUp,
    SpeedDown,
    SpeedNormal,
    Subtitles,
    Playlist,
    Screenshot,
    /// <summary>
    /// The skip members are fixed steps, while any other amount goes through SeekRelative.
    /// </summary>
    SkipForward5,
    SkipBack5,
    SkipForward30,
    SkipBack30,
    SkipForward1m,
    SkipBack1m,
    SkipForward5m,
    SkipBack5m,

    /// <summary>
    /// The only member carrying a value — elapsed seconds forward, negative back.
    /// </summary>
    SeekRelative
}
