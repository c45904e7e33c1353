/*
 * JSON shapes for the run-command list: a file holds a list of entries, and each entry names a
 * cue, a target path, arguments, a window mode and a hands-free flag.
 */
using System.Text.Json.Serialization;

namespace MelveLia.Voice.Core.Text;

public sealed class RunCommandEntry
{
    [JsonPropertyName("cue")] public string Cue { get; set; } = "";
    [JsonPropertyName("path")] public string Path { get; set; } = "";
    [JsonPropertyName("arguments")] public string Arguments { get; set; } = "";
    /// <summary>
    /// An entry that omits "window" deserializes as "interactive".
    /// </summary>
    [JsonPropertyName("window")] public string Window { get; set; } = "interactive";

    /// <summary>
    /// Whether this command may be run hands-free.
    /// </summary>
    [JsonPropertyName("hands_free")] public bool HandsFree { get; set; }
}

public sealed class RunCommandFile
{
    [JsonPropertyName("commands")] public List<RunCommandEntry> Commands { get; set; } = [];
}
