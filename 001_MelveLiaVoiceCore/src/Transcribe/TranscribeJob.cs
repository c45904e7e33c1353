using System.Text.Json.Serialization;

namespace MelveLia.Voice.Core.Transcribe;

/// <summary>
/// One queued recording as stored in the job list; the store hands out copies, so changing an
/// instance does not change the list until it goes through Update.
/// </summary>
public sealed class TranscribeJob
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("path")]
    public string Path { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("added_at")]
    public DateTimeOffset AddedAt { get; set; }

    [JsonPropertyName("recorded_at")]
    public DateTimeOffset RecordedAt { get; set; }

    [JsonPropertyName("recorded_at_source")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public RecordedAtSource RecordedAtSource { get; set; }

    [JsonPropertyName("time_unknown")]
    public bool TimeUnknown { get; set; }

    [JsonPropertyName("state")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public TranscribeState State { get; set; }

    [JsonPropertyName("failure")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public TranscribeFailure Failure { get; set; }

    /// <summary>
    /// Length of the recording in seconds.
    /// </summary>
    [JsonPropertyName("duration")]
    public double DurationSeconds { get; set; }

    /// <summary>
    /// Null when the size is not known; the null is then left out of the saved file.
    /// </summary>
    [JsonPropertyName("size_bytes")]
    public long? SizeBytes { get; set; }

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    /// <summary>
    /// A title that is empty or only whitespace falls back to the file name.
    /// </summary>
    [JsonIgnore]
    public string DisplayTitle => !string.IsNullOrWhiteSpace(Title) ? Title : Name;

    [JsonPropertyName("note_id")]
    public long? NoteId { get; set; }

    [JsonPropertyName("note_state")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public NoteState NoteState { get; set; }

    [JsonPropertyName("note_client_id")]
    public string? NoteClientId { get; set; }

    [JsonPropertyName("note_sent_by_hand")]
    public bool NoteSentByHand { get; set; }

    /// <summary>Who the note was created under — the app shows the avatar it belongs to.</summary>
    [JsonPropertyName("note_account")]
    public OAuth.AccountStamp? NoteAccount { get; set; }

    /// <summary>The note's recorded-at line as last sent.</summary>
    [JsonPropertyName("note_recorded_line")]
    public string? NoteRecordedLine { get; set; }

    /// <summary>The note's date now differs from the recording — the row offers to push it.</summary>
    [JsonPropertyName("note_date_pending")]
    public bool NoteDatePending { get; set; }

    /// <summary>The note's title now differs from what was sent — the row offers to push it as it is.</summary>
    [JsonPropertyName("note_title_pending")]
    public bool NoteTitlePending { get; set; }

    /// <summary>Finished transcribing but not yet looked at — drives the attention marker until the app opens its transcript.</summary>
    [JsonPropertyName("is_new")]
    public bool IsNew { get; set; }

    /// <summary>
    /// A failure marked Unsupported cannot be retried, so only the other failures offer a retry.
    /// </summary>
    [JsonIgnore]
    public bool CanRetry => State == TranscribeState.Failed && Failure != TranscribeFailure.Unsupported;

    /// <summary>
    /// Shallow copy: NoteAccount is shared with the original, not duplicated.
    /// </summary>
    public TranscribeJob Copy() => (TranscribeJob)MemberwiseClone();
}
