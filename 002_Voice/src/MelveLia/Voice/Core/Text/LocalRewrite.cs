/*
 * Defines the JSON shapes of a rewrite exchange: a request with an op, text and optional token
 * budget, and a response with result or rejected text, device, adapter, error, elapsed
 * milliseconds and a timeout flag. JsonPropertyName pins each JSON key, so renaming a C# property
 * leaves the wire format unchanged.
 */
using System.Text.Json;
using Microsoft.ML.OnnxRuntimeGenAI;

namespace MelveLia.Voice.Core.Text;

public sealed class RewriteRequest
{
    public const int InsertMaxNewTokens = 96;
    public const int MaxNewTokensCeiling = 512;
    /// <summary>
    /// InsertBudget multiplies in long so a large wait cannot overflow int: 3000 ms gives 60,
    /// raised to 96; 10000 ms gives 200; 40000 ms gives 800, capped at 512.
    /// </summary>
    public const int InsertTokensPerSecond = 20;

    // budget = 20 tok/s of measured wait, floor 96, ceiling 512
    public static int InsertBudget(int waitMs) => Math.Clamp(
        (int)(waitMs * (long)InsertTokensPerSecond / 1000), InsertMaxNewTokens, MaxNewTokensCeiling);

    [System.Text.Json.Serialization.JsonPropertyName("op")]
    public string Op { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("text")]
    public string? Text { get; set; }

    // per-request generation budget override
    [System.Text.Json.Serialization.JsonPropertyName("max_new_tokens")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public int? MaxNewTokens { get; set; }
}

public sealed class RewriteResponse
{
    [System.Text.Json.Serialization.JsonPropertyName("op")]
    public string Op { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("text")]
    public string? Text { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("rejected")]
    public string? Rejected { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("device")]
    public string? Device { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("adapter")]
    public string? Adapter { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("error")]
    public string? Error { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("ms")]
    public int Ms { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("timedOut")]
    public bool TimedOut { get; set; }
}
