using System.Globalization;
using System.Text.Json.Serialization;

namespace MelveLia.Voice.Core.Transcribe;

/// <summary>
/// One line of a finished transcript: a spoken turn or a pause.
/// </summary>
public sealed partial record TranscriptLine
{
    /// <summary>Seconds from the start of the recording.</summary>
    [JsonPropertyName("at")]
    public double At { get; init; }

    /// <summary>
    /// Raw speaker number counting from 0; null when no speaker is known.
    /// </summary>
    [JsonPropertyName("speaker")]
    public int? Speaker { get; init; }

    [JsonPropertyName("text")]
    public string Text { get; init; } = "";

    /// <summary>Set only on a pause line.</summary>
    [JsonPropertyName("gap")]
    public double? GapSeconds { get; init; }

    /// <summary>A pause line: only a pause carries its length.</summary>
    [JsonIgnore]
    public bool IsGap => GapSeconds is not null;
}

/// <summary>
/// One finished transcript, stored as its own file named after the job id.
/// </summary>
public sealed class Transcript
{
    [JsonPropertyName("lines")]
    public List<TranscriptLine> Lines { get; set; } = [];

    [JsonPropertyName("duration")]
    public double DurationSeconds { get; set; }

    /// <summary>Keyed by the raw speaker number.</summary>
    [JsonPropertyName("speaker_names")]
    public Dictionary<int, string> SpeakerNames { get; set; } = [];

    /// <summary>Distinct voices heard.</summary>
    [JsonIgnore]
    public int SpeakerCount => Lines.Where(l => l.Speaker is not null).Select(l => l.Speaker!.Value).Distinct().Count();

    /// <summary>Falls back to Speaker 1, 2 where no name is set.</summary>
    public string SpeakerName(int speaker) =>
        SpeakerNames.TryGetValue(speaker, out var name) && !string.IsNullOrWhiteSpace(name)
            ? name
            : $"Speaker {(speaker + 1).ToString(CultureInfo.InvariantCulture)}";

    /// <summary>
    /// What is actually said, pauses left out, for length checks.
    /// </summary>
    [JsonIgnore]
    public string SpokenText => string.Join("\n\n", Lines.Where(l => !l.IsGap && l.Text.Length > 0).Select(l => l.Text));

    /// <summary>
    /// True when there are no lines, only pauses, or only lines with empty text.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty => SpokenText.Length == 0;

    /// <summary>
    /// Whether this line's turn header shows a speaker: only when it differs from the previous
    /// spoken line's.
    /// </summary>
    public bool ShowsSpeaker(int index)
    {
        // An out-of-range index or a line with no speaker never shows one.
        if (index < 0 || index >= Lines.Count || Lines[index].Speaker is not { } speaker) return false;
        for (var i = index - 1; i >= 0; i--)
            if (!Lines[i].IsGap) return Lines[i].Speaker != speaker;
        // The first spoken line always shows its speaker.
        return true;
    }
}
