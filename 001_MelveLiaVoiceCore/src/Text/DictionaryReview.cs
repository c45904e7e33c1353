using System.Text.Json;
using System.Text.Json.Serialization;
using MelveLia.Voice.Core.Config;


namespace MelveLia.Voice.Core.Text;

/// <summary>One candidate substitution: a misheard spelling and the known word it may
/// stand for. Hits counts how often it was seen.</summary>
public sealed class DictionaryReviewItem
{
    /// <summary>
    /// These JSON names are the stored file format. Renaming them would orphan the entries already
    /// saved.
    /// </summary>
    [JsonPropertyName("from")]
    public string From { get; set; } = "";
    [JsonPropertyName("to")]
    public string To { get; set; } = "";
    [JsonPropertyName("hits")]
    public int Hits { get; set; } = 1;
}

/// <summary>Pending candidates and the ones the user dismissed.</summary>
public sealed class DictionaryReviewFile
{
    [JsonPropertyName("items")]
    public List<DictionaryReviewItem> Items { get; set; } = [];
    /// <summary>
    /// Dismissed pairs are kept as a separate list from the pending items.
    /// </summary>
    [JsonPropertyName("dismissed")]
    public List<DictionaryReviewItem> Dismissed { get; set; } = [];
}
