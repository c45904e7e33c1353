using MelveLia.Voice.Core.Packs;
using MelveLia.Voice.Core.Text;

namespace MelveLia.Voice.Core.Session;

/// <summary>
/// The lookups a take's route is decided by.
/// </summary>
public interface ITakeMatchers
{
    /// <summary>
    /// Each lookup returns null when the text matches nothing.
    /// </summary>
    RunCommandEntry? MatchRun(string text);
    AppPackMatch? MatchPack(string text);
    /// <summary>
    /// The process argument is the name of the foreground process.
    /// </summary>
    bool IsPackSurface(string process);
}
