namespace MelveLia.Voice.Core.Wake;

// What wake listening is doing right now, and why when it is not listening.
public enum WakeStatus
{
    /// <summary>
    /// Each paused state and each missing device is its own member, so the UI can give the reason.
    /// </summary>
    Off,
    Starting,
    Listening,
    PausedLocked,
    PausedBattery,
    NoMicrophone,
    NoModel,
}
