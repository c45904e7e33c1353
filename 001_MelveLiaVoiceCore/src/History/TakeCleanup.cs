using System.Text.Json.Serialization;
using MelveLia.Voice.Core.Text;

namespace MelveLia.Voice.Core.History;

/// <summary>
/// One count per kind of local fix, so the take's detail can say what the cleanup
/// actually did.
/// </summary>
public sealed class TakeCleanup
{
    /// <summary>Fillers removed by the local cleanup.</summary>
    [JsonPropertyName("fillers")]
    public int Fillers { get; set; }

    /// <summary>Hits applied by the local polish.</summary>
    [JsonPropertyName("polish")]
    public int Polish { get; set; }

    /// <summary>False starts removed by the local cleanup.</summary>
    [JsonPropertyName("false_starts")]
    public int FalseStarts { get; set; }

    /// <summary>Counts from a finished cleanup pass.</summary>
    public static TakeCleanup From(PostprocessResult post) => new()
    {
        Fillers = post.FillersRemoved,
        Polish = post.LocalPolishHits,
        FalseStarts = post.FalseStarts,
    };
}
