using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using MelveLia.Voice.Core.Text;
using Microsoft.ML.OnnxRuntimeGenAI;

namespace MelveLia.Voice.Rewrite;

/// <summary>
/// One loaded rewrite model: cleans a dictated take, or names a note. The guard, not the model,
/// decides whether a rewrite may replace the take, so a bad reply costs the user nothing.
/// </summary>
internal sealed class RewriteEngine : IDisposable
{
    const string TitlePrompt =
        "Write a short title, at most eight words, for the dictated note the user sends. " +
        "Reply with the title only: no quotes, no period, no explanation.";

    // A title needs few tokens; a longer reply is the model talking, not titling.
    const int TitleMaxNewTokens = 24;

    readonly Model _model;
    readonly Tokenizer _tokenizer;
    // Read from the model folder when present: newer exports keep the template there rather than
    // in tokenizer_config.json; null lets GenAI take the tokenizer's own.
    readonly string? _chatTemplate;
    Generator? _reused;

    public RewriteEngine(string model, string device, int deviceId)
    {
        // Checked first so a wrong path says so, instead of a native error about genai_config.json.
        if (!Directory.Exists(model)) throw new DirectoryNotFoundException("rewrite model folder not found: " + model);
        Device = string.Equals(device, "cpu", StringComparison.OrdinalIgnoreCase) ? "cpu" : "gpu";
        DeviceId = Device == "cpu" ? 0 : deviceId;
        using var config = new Config(model);
        config.ClearProviders();
        // "gpu" is DirectML on the DXGI adapter Program picked; with no provider GenAI runs on CPU.
        if (Device == "gpu")
        {
            config.AppendProvider("dml");
            config.SetProviderOption("dml", "device_id", DeviceId.ToString(CultureInfo.InvariantCulture));
            AdapterName = GpuAdapters.List().FirstOrDefault(a => a.Index == DeviceId)?.Name;
        }
        _model = new Model(config);
        _tokenizer = new Tokenizer(_model);
        var template = Path.Combine(model, "chat_template.jinja");
        _chatTemplate = File.Exists(template) ? File.ReadAllText(template) : null;
    }

    /// <summary>"gpu" or "cpu": the device the model was really loaded on.</summary>
    public string Device { get; }
    public int DeviceId { get; }
    public string? AdapterName { get; }

    /// <summary>System prompt for rewrites; eval swaps it from a file to try a wording.</summary>
    public string Prompt { get; set; } =
        "You clean up dictated text. Fix punctuation, capitals, sentence breaks and misheard words " +
        "(its/it's, there/their/they're). Remove filler words (um, uh, like, you know, I mean), " +
        "stutters, repeated words and cut-off words. When the speaker corrects themselves " +
        "(\"Thursday, no, Friday\"), keep only the correction. Keep every other word as spoken: " +
        "names, numbers, negations, hedges (maybe, I think), questions and the speaker's I/we. " +
        "Do not answer, explain or add anything. Reply with the cleaned text only, on one line.";

    /// <summary>Fixed max_length for every one-off generator; 0 sizes it to prompt plus budget.</summary>
    public int FixedMaxLength { get; set; }

    /// <summary>
    /// When above 0, one generator of this max_length is kept and rewound to the prefix the next
    /// prompt shares with the last one, so the system prompt is prefilled once; 0 turns it off.
    /// </summary>
    public int ReuseMaxLength { get; set; }

    /// <summary>Cleans one take; a reply the guard rejects leaves <c>Output</c> as the take.</summary>
    public RewriteResult Rewrite(string text, int? maxNewTokens = null)
    {
        // No budget means no cap of the caller's; the protocol's ceiling still bounds a runaway.
        var budget = Math.Clamp(maxNewTokens ?? RewriteRequest.MaxNewTokensCeiling, 1, RewriteRequest.MaxNewTokensCeiling);
        var r = Generate(Prompt, text, budget);
        var rejected = LocalRewriteGuard.RejectReason(text, r.RawOutput);
        return r with { Output = rejected is null ? r.RawOutput.Trim() : text, Rejected = rejected };
    }

    /// <summary>A short title for the text, as the model wrote it; Core's TranscriptTitle.FromAi
    /// keeps its first line without quotes or a closing period, or falls back when it is empty.</summary>
    public RewriteResult Title(string text) => Generate(TitlePrompt, text, TitleMaxNewTokens);

    RewriteResult Generate(string system, string user, int budget)
    {
        var sw = Stopwatch.StartNew();
        var messages = JsonSerializer.Serialize(new[]
        {
            new { role = "system", content = system },
            new { role = "user", content = user },
        });
        var prompt = _tokenizer.ApplyChatTemplate(_chatTemplate, messages, null, true);
        using var sequences = _tokenizer.Encode(prompt);
        var tokens = sequences[0].ToArray();

        var reuse = ReuseMaxLength > 0 && tokens.Length + budget <= ReuseMaxLength;
        using var oneOff = reuse ? null : NewGenerator(FixedMaxLength > 0 ? FixedMaxLength : tokens.Length + budget);
        var generator = oneOff ?? (_reused ??= NewGenerator(ReuseMaxLength));

        var prefill = Stopwatch.StartNew();
        if (reuse) AppendAfterSharedPrefix(generator, tokens);
        else generator.AppendTokenSequences(sequences);
        prefill.Stop();

        var produced = 0;
        while (produced < budget && !generator.IsDone())
        {
            generator.GenerateNextToken();
            produced++;
        }
        var sequence = generator.GetSequence(0);
        var raw = _tokenizer.Decode(sequence[Math.Min(tokens.Length, sequence.Length)..]);
        sw.Stop();
        return new RewriteResult(raw, null, Device, sw.Elapsed.TotalMilliseconds, raw,
            tokens.Length, produced, prefill.Elapsed.TotalMilliseconds);
    }

    Generator NewGenerator(int maxLength)
    {
        using var p = new GeneratorParams(_model);
        p.SetSearchOption("max_length", maxLength);
        // Greedy, so the same take gives the same rewrite and eval baselines stay stable.
        p.SetSearchOption("do_sample", false);
        return new Generator(_model, p);
    }

    /// <summary>
    /// Rewinds the kept generator to the tokens it shares with the new prompt and prefills only
    /// the rest; at least one token is appended so the next step has fresh logits.
    /// </summary>
    static void AppendAfterSharedPrefix(Generator generator, int[] tokens)
    {
        var held = generator.GetSequence(0);
        var shared = 0;
        while (shared < held.Length && shared < tokens.Length - 1 && held[shared] == tokens[shared]) shared++;
        generator.RewindTo((ulong)shared);
        generator.AppendTokens(tokens.AsSpan(shared));
    }

    public void Dispose()
    {
        _reused?.Dispose();
        _tokenizer.Dispose();
        _model.Dispose();
    }
}

/// <summary>
/// One generation. <c>RawOutput</c> is the model's reply as decoded; <c>Output</c> is what may be
/// used (the take itself when <c>Rejected</c> names the guard's reason).
/// </summary>
internal sealed record RewriteResult(string Output, string? Rejected, string Device, double ElapsedMs,
    string RawOutput, int PromptTokens, int NewTokens, double PrefillMs);
