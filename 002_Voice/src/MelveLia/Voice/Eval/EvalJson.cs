using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelveLia.Voice.Eval;

// Types for tools/eval-rewrite, the rewriter correctness gate. A run writes
// one EvalResult per line (jsonl); the committed testdata/rewriter/cases.jsonl
// baseline pins the expected verdict per case and the gate fails on any row
// that disagrees. Why a baseline at all: the gate is "behaviour did not get
// worse", so a failure that predates a change must never block that change.

/// <summary>One eval case: a raw transcript and what the rewrite must do to it.</summary>
internal sealed class EvalCase
{
    /// <summary>
    /// Defaults to "" so a case missing "id" deserializes to an empty string, never null.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    /// <summary>invariant, regress, edit, quote, filler, none, or platform_drift. Reported per category, never pooled; platform_drift cases never block and are excluded from the baseline.</summary>
    [JsonPropertyName("category")]
    public string Category { get; set; } = "";

    /// <summary>Phone-style input: lowercase, unpunctuated.</summary>
    [JsonPropertyName("input")]
    public string Input { get; set; } = "";

    /// <summary>Full pipeline (agent-settings preset) or local-rewrite only (noto-settings preset). Default full.</summary>
    [JsonPropertyName("mode")]
    public string Mode { get; set; }

    /// <summary>Exact output (pipeline cases).</summary>
    [JsonPropertyName("expect")]
    public string Expect { get; set; }

    /// <summary>Case-sensitive character match required for a pipeline "expect" pass. Default false (case-insensitive + whitespace-collapsed): the agent LLM's well-paragraphed output includes caps the post-edit's outputTokens<inputTokens rule rightly rejects, which is not a regression worth blocking on; <expect> and set-helper content still carry their own exactness contracts.</summary>
    [JsonPropertyName("exact")]
    public bool Exact { get; set; }

    /// <summary>Character-match substrings (local cases).</summary>
    [JsonPropertyName("must")]
    public List<string> Must { get; set; }

    /// <summary>Character-match substrings that must not appear (local cases).</summary>
    [JsonPropertyName("must_not")]
    public List<string> MustNot { get; set; }

    /// <summary>The post-edits must leave the text alone: no growth at all and the sentinel preserved.</summary>
    [JsonPropertyName("unchanged")]
    public bool Unchanged { get; set; }

    /// <summary>Post-edit growth ceiling, as fraction of input size.</summary>
    [JsonPropertyName("max_growth")]
    public double? MaxGrowth { get; set; }

    /// <summary>Pipeline case only: override the phone-side settings the harness applies to the pipeline-owned key set (local_llm, postedit, filter list, safety switches) for THIS case; nulls or absent keys mean the preset value, so a case changes nothing else. Lets the baseline exercise exactly the flags under eval instead of whatever podman captured.</summary>
    [JsonPropertyName("settings")]
    public Dictionary<string, JsonElement> Settings { get; set; }

    [JsonPropertyName("note")]
    public string Note { get; set; }

    /// <summary>
    /// Marked JsonIgnore, so it is never read from or written to the jsonl. Whoever loads the case
    /// must fill it, and it stays "" if they don't.
    /// </summary>
    [JsonIgnore]
    public string File { get; set; } = "";

    /// <summary>
    /// Also excluded from JSON, so it stays 0 unless the loader sets it. Nothing here distinguishes
    /// "unset" from a real value.
    /// </summary>
    [JsonIgnore]
    public int Line { get; set; }
}

/// <summary>One row of the --melvelia pipeline dump (testdata/pipeline.jsonl).</summary>
internal sealed class PipelineRow
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("local")]
    public bool Local { get; set; }

    [JsonPropertyName("output")]
    public string Output { get; set; } = "";
}

/// <summary>One line of a run: the case, what the phone produced, and whether it passed.</summary>
internal sealed class EvalResult
{
    /// <summary>
    /// Same "" default as the case id. A result without an id is never null.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("category")]
    public string Category { get; set; } = "";

    /// <summary>
    /// Nullable, so a row without it keeps null rather than "".
    /// </summary>
    [JsonPropertyName("pipeline")]
    public string Pipeline { get; set; }

    /// <summary>
    /// A row missing "pass" deserializes to false, so it counts as a failure.
    /// </summary>
    [JsonPropertyName("pass")]
    public bool Pass { get; set; }

    /// <summary>Only on platform_drift cases: the platform value-equality op produced the same verdict as the evaluator gate. The drift cases never enter the baseline (CalibratingSeeds), so this column is their standing parity evidence; false means the platform op has drifted and the drift cases' own verdicts name it.</summary>
    [JsonPropertyName("expect_match")]
    public bool? ExpectMatch { get; set; }

    /// <summary>
    /// Initialised to an empty list so a passing result serializes as [] rather than null. Readers
    /// can then iterate it without a null check.
    /// </summary>
    [JsonPropertyName("failures")]
    public List<string> Failures { get; set; } = new();

    [JsonPropertyName("input")]
    public string Input { get; set; } = "";

    /// <summary>
    /// Null when the case has no exact expected output, as with local cases checked by
    /// must/must_not.
    /// </summary>
    [JsonPropertyName("expect")]
    public string Expect { get; set; }

    /// <summary>
    /// Defaults to "" so a row without output compares as empty text rather than null.
    /// </summary>
    [JsonPropertyName("output")]
    public string Output { get; set; } = "";

    /// <summary>
    /// Nullable on purpose: null means the run did not report this, which is distinct from false
    /// (reported, did not run).
    /// </summary>
    [JsonPropertyName("rewrite_ran")]
    public bool? RewriteRan { get; set; }

    [JsonPropertyName("rejected")]
    public string Rejected { get; set; }

    /// <summary>
    /// Null when no timing was recorded, so a missing time never reads as a 0 ms run.
    /// </summary>
    [JsonPropertyName("ms")]
    public double? Ms { get; set; }

    // The model's raw, unfiltered reply, and the prompt/KV-prefill split:
    // local-rewrite cases only (null on --melvelia pipeline rows and on
    // pre-split runs). Carried in the jsonl so a failing run can be triaged
    // from the run file alone, without rebuilding (which guts the pod).
    [JsonPropertyName("raw")]
    public string Raw { get; set; }

    /// <summary>
    /// Null on rows that carry no prompt/prefill split, as described for raw above.
    /// </summary>
    [JsonPropertyName("prompt_tokens")]
    public int? PromptTokens { get; set; }

    /// <summary>
    /// Null under the same conditions as prompt_tokens. It is never defaulted to 0.
    /// </summary>
    [JsonPropertyName("new_tokens")]
    public int? NewTokens { get; set; }

    // KV prefill wall time: null on an all-cache-hit rewrite (the pre-prefill
    // path) so the column reads "cached" rather than a misleading 0.
    [JsonPropertyName("prefill_ms")]
    public double? PrefillMs { get; set; }
}

/// <summary>The committed regression baseline: a passing entry must keep passing, a failing entry just records an open known-failure.</summary>
internal sealed class EvalBaseline
{
    /// <summary>
    /// Defaults to an empty list, so a baseline file without this key loads as "no passing entries"
    /// rather than null.
    /// </summary>
    [JsonPropertyName("passing")]
    public List<string> Passing { get; set; } = new();

    /// <summary>
    /// Same default as passing. An absent key means no recorded known-failures.
    /// </summary>
    [JsonPropertyName("failing")]
    public List<string> Failing { get; set; } = new();

    [JsonPropertyName("target")]
    public string Target { get; set; } = "";
}

/// <summary>A run's verdicts against a baseline. New cases and known failures are recorded, never blocking.</summary>
internal sealed record EvalComparison(
    IReadOnlyList<string> Regressions,
    IReadOnlyList<string> Fixed,
    IReadOnlyList<string> NewFailing,
    IReadOnlyList<string> Removed);
