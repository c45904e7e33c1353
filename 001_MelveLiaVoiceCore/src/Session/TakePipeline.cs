using MelveLia.Voice.Core.Packs;
using MelveLia.Voice.Core.Text;

namespace MelveLia.Voice.Core.Session;

/// <summary>
/// What a transcribed take becomes. Resolved once where the take leaves the
/// engine; every later step reads the route, so the decision is testable
/// without a window or an engine.
/// </summary>
public enum TakeRouteKind
{
    /// <summary>Plain dictation: insert the text, optionally press Enter.</summary>
    Dictate = 4,

    /// <summary>Task-capture hotkey: prefix already stripped, send to MelveLia.</summary>
    Capture = 0,

    /// <summary>A saved run command matched the whole take.</summary>
    Run = 1,

    /// <summary>Dictation aimed at a pack-owned surface: forwarded verbatim.</summary>
    PackForward = 3,

    /// <summary>An app pack matched the take: the pack handler runs it.</summary>
    AppPack = 2,
}

/// <summary>Where a take goes once transcribed.</summary>
public readonly record struct TakeRoute(
    TakeRouteKind Kind,
    string Text,
    RunCommandEntry? Run = null,
    AppPackMatch? Pack = null,
    string? PackApp = null);
