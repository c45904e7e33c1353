using System.Text.Json.Serialization;

namespace MelveLia.Voice.Core.Transcribe;

/// <summary>
/// The on-disk job list, separate from the recorder's <c>recordings.json</c>: two processes
/// write these, and sharing one file would mean sharing one writer.
/// </summary>
internal sealed class TranscribeJobList
{
    /// <summary>
    /// Order is kept on disk, which is what lets Restore put a job back at its old index.
    /// </summary>
    [JsonPropertyName("jobs")]
    public List<TranscribeJob> Jobs { get; set; } = [];
}
