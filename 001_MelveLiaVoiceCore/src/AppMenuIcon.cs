/*
 * Holds each menu action's icon name as a compile-time string constant, so menu code refers to an
 * icon by one shared name instead of repeating the literal.
 */
namespace MelveLia.Voice.Core;

// Segoe Fluent Icons glyph names for menu items.
public static class AppMenuIcon
{
    public const string Open = "Home";
    public const string Settings = "Settings";
    public const string Copy = "Copy";
    public const string Transcribe = "AudioFile";
    public const string Overlay = "Reveal";
    public const string Pause = "Pause";
    public const string FreeMemory = "Memory";
    /// <summary>
    /// Same value as FreeMemory, so both memory items show an identical glyph.
    /// </summary>
    public const string LeanMemory = "Memory";
    public const string RestartToUpdate = "Update";
    public const string Exit = "Power";
    public const string Check = "Check";
    public const string Edit = "Edit";
    public const string Enhance = "Enhance";
    public const string SendToMelveLia = "Send";
    public const string AddAlias = "Dictionary";
    public const string Delete = "Delete";
}
