namespace MelveLia.Voice.Core.Session;

/// <summary>
/// The one question every finalised take asks before a byte of it is transcribed.
/// </summary>
/// <remarks>
/// A command exists to act on the machine rather than on a document, so it wins over the
/// destination.
/// </remarks>
public enum TakeRouteKind
{
    /// <summary>
    /// Move the sentence into the capture buffer.
    /// </summary>
    Capture,

    /// <summary>
    /// Ask back and run a user-defined command only on a confirming yes.
    /// </summary>
    RunCommand,

    /// <summary>
    /// Send the keystroke for a spoken media command when the app allows it.
    /// </summary>
    AppPack,

    /// <summary>
    /// Swallow the take on a pack-idle player without typing it anywhere: the words mean
    /// something, just not to an editor.
    /// </summary>
    PackSurface,

    /// <summary>
    /// Write the sentence into what the user is working in.
    /// </summary>
    Insert
}
