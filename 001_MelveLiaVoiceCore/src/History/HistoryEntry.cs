using System.Text.Json.Serialization;

namespace MelveLia.Voice.Core.History;

/// <summary>
/// One take in <c>history.json</c>: what was typed, what was heard, where it went and what the
/// cleanup, rewrite and capture did with it.
/// </summary>
public sealed class HistoryEntry
{
    [JsonPropertyName("text")] public string Text { get; set; } = "";
    /// <summary>The transcript before cleanup; on a captured take not yet enhanced it is what History shows.</summary>
    [JsonPropertyName("raw_text")] public string? RawText { get; set; }
    [JsonPropertyName("word_count")] public int WordCount { get; set; }
    [JsonPropertyName("duration_seconds")] public double DurationSeconds { get; set; }
    [JsonPropertyName("transcription_ms")] public int TranscriptionMs { get; set; }
    [JsonPropertyName("model")] public string? Model { get; set; }
    [JsonPropertyName("dictionary_hits")] public List<string> DictionaryHits { get; set; } = [];
    /// <summary>Process name of the app the take went to.</summary>
    [JsonPropertyName("application_id")] public string? ApplicationId { get; set; }
    [JsonPropertyName("application_name")] public string? ApplicationName { get; set; }
    [JsonPropertyName("timestamp")] public DateTimeOffset Timestamp { get; set; }
    [JsonPropertyName("enhanced_at")] public DateTimeOffset? EnhancedAt { get; set; }
    [JsonPropertyName("enhance_engine")] public string? EnhanceEngine { get; set; }
    [JsonPropertyName("capture_status")] public string? CaptureStatus { get; set; }
    [JsonPropertyName("capture_list")] public string? CaptureList { get; set; }
    [JsonPropertyName("capture_item_id")] public int? CaptureItemId { get; set; }
    [JsonPropertyName("capture_reason")] public string? CaptureReason { get; set; }
    /// <summary>"transcription_failed" or "not_inserted" when the take never reached the app.</summary>
    [JsonPropertyName("insert_status")] public string? InsertStatus { get; set; }
    [JsonPropertyName("insert_reason")] public string? InsertReason { get; set; }
    [JsonPropertyName("mode")] public string? Mode { get; set; }
    /// <summary>What the local rewrite did: one of the <see cref="TakeRewrite"/> values.</summary>
    [JsonPropertyName("rewrite")] public string? Rewrite { get; set; }
    [JsonPropertyName("rewrite_ms")] public int? RewriteMs { get; set; }
    [JsonPropertyName("rewrite_device")] public string? RewriteDevice { get; set; }
    [JsonPropertyName("cleanup")] public TakeCleanup? Cleanup { get; set; }
}
