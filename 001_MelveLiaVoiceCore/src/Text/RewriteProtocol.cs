using System.Text.Json.Serialization;

namespace MelveLia.Voice.Core.Text;

/// <summary>
/// Wire format for the emit-daemon that also runs the on-device rewrite.
///
/// These shapes must stay in lockstep with voice-emit-daemon/server.py. A
/// reply carries two committed-text fields on purpose: the daemon can silently
/// substitute the input when an answer is rejected, so the caller has to be
/// able to tell "gate refused" (<see cref="Rejected"/>) apart from a crash
/// (<see cref="Error"/>) without guessing from equality of strings.
/// </summary>
public sealed class RewriteRequest
{
    /// <summary>Smallest token budget given to a dictation step.</summary>
    public const int InsertMaxNewTokens = 96;

    /// <summary>Largest token budget given to a dictation step.</summary>
    public const int MaxNewTokensCeiling = 512;

    /// <summary>Tokens a dictation step is assumed to produce per second of wait.</summary>
    public const int InsertTokensPerSecond = 20;

    /// <summary>
    /// Token budget that fits in <paramref name="waitMs"/>, kept between
    /// <see cref="InsertMaxNewTokens"/> and <see cref="MaxNewTokensCeiling"/>.
    /// </summary>
    public static int InsertBudget(int waitMs) =>
        Math.Clamp((int)((long)waitMs * InsertTokensPerSecond / 1000), InsertMaxNewTokens, MaxNewTokensCeiling);

    /// <summary>
    /// Operation name read by the daemon; the values must match those it accepts.
    /// </summary>
    [JsonPropertyName("op")] public string Op { get; set; } = "";
    [JsonPropertyName("text")] public string? Text { get; set; }

    /// <summary>
    /// Per-request token budget. Null means the daemon's own default applies.
    /// </summary>
    [JsonPropertyName("max_new_tokens")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? MaxNewTokens { get; set; }
}

/// <summary>
/// Daemon reply. Text is the committed text whether the answer was accepted or rejected; Rejected
/// and Error say which case applies.
/// </summary>
public sealed class RewriteResponse
{
    [JsonPropertyName("op")] public string Op { get; set; } = "";

    /// <summary>Committed text.</summary>
    [JsonPropertyName("text")] public string? Text { get; set; }

    /// <summary>
    /// Present when the gate rejected the model's answer and <see cref="Text"/>
    /// holds the unmodified input. Null when the answer was accepted.
    /// </summary>
    [JsonPropertyName("rejected")] public string? Rejected { get; set; }

    [JsonPropertyName("device")] public string? Device { get; set; }
    [JsonPropertyName("adapter")] public string? Adapter { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
    /// <summary>
    /// Elapsed time in milliseconds as reported by the daemon.
    /// </summary>
    [JsonPropertyName("ms")] public int Ms { get; set; }
    [JsonPropertyName("timedOut")] public bool TimedOut { get; set; }
}
