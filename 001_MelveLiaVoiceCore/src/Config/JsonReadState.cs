namespace MelveLia.Voice.Core.Config;

/// <summary>
/// What reading one file from its own slot found there.
/// </summary>
/// <remarks>
/// Missing, Corrupt and Unreadable must stay separate states. Corrupt invites a discard,
/// but those bytes are the only surviving record of the setting — discarding an
/// Unreadable file because it was locked at login writes every setting back to its
/// default over whatever the OS was still holding.
/// </remarks>
internal enum JsonReadState
{
    /// <summary>
    /// Missing is the only state in which writing defaults is harmless.
    /// </summary>
    Missing,
    Loaded,
    Corrupt,
    /// <summary>
    /// Unreadable means the bytes may still be fine, so leave the file where it is.
    /// </summary>
    Unreadable
}
