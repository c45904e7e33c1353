namespace MelveLia.Voice.Core.Capture;

/// <summary>
/// One capture taking shape across the chip strip (<c>Capture.draft</c> + its per-field
/// state in voice.mjs). <see cref="ClientId"/> is stamped on what MelveLia receives, so
/// redelivery can't double-create a task on MelveLia's side.
/// </summary>
public sealed class CaptureDraft
{
    public string Title { get; set; } = "";
    public string Raw { get; set; } = "";
    public string? DueDate { get; set; }
    public string? Deadline { get; set; }
    public int? Priority { get; set; }
    public TaskRepeat? Repeat { get; set; }
    public int? ListId { get; set; }
    public List<string> TagNames { get; set; } = new();
    public List<int> TagIds { get; set; } = new();
    public List<string> TagTitles { get; set; } = new();

    /// <summary>Spoken reminder deltas before the due time, e.g. «30 minutes before». Empty = none.</summary>
    public List<int> ReminderMinutes { get; set; } = new();

    /// <summary>Serialized reminder list (<c>{"type":"due","minutes":30}</c>) to re-apply to a saved task.</summary>
    public string RemindersJson { get; set; } = "";

    /// <summary>
    /// ListTitle defaults to an empty string rather than null. Either value means no list chip is
    /// shown.
    /// </summary>
    public string? ListTitle { get; set; } = "";
    /// <summary>
    /// This should stay the same for the draft's lifetime. A new value on redelivery would let the
    /// same task be created twice.
    /// </summary>
    public string ClientId { get; set; } = "";

    /// <summary>
    /// These warnings and connection flags describe the draft's state for the UI and are not turned
    /// into chips.
    /// </summary>
    public string? ListWarning { get; set; }
    public string? TagWarning { get; set; }
    public string? ReminderNote { get; set; }
    public bool NotConnected { get; set; }
    public bool ReconnectNeeded { get; set; }
}
