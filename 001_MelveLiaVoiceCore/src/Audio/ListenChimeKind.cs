namespace MelveLia.Voice.Core.Audio;

/// <summary>The kinds of listen chime. Callers ask for the job itself, never a sound by name.</summary>
public enum ListenChimeKind
{
    /// <summary>
    /// This names a purpose and not a sound, so a sound can be swapped without touching any caller.
    /// </summary>
    Start,
    Stop,
    Confirm,
    Busy
}
