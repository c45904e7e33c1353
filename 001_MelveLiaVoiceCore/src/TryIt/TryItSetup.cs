using System.Globalization;
using MelveLia.Voice.Core.Asr;
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.Insert;

namespace MelveLia.Voice.Core.TryIt;

/// <summary>
/// One dictation configuration as the trial sees it: which model listens, which cleanup stages run,
/// how text lands, and whether the AI rewrite pass is allowed. Each knob can be compared, copied
/// and named on its own, so a chip names the setting that changed.
/// </summary>
public sealed record TryItSetup(
    string ModelId,
    bool RemoveFillers,
    bool AutoPunctuate,
    bool LocalPolish,
    bool SpokenCommands,
    TryItRewrite Rewrite,
    string ModeId)
{
    /// <summary>The model a setup names, resolved the way settings are: a known id passes through, unknown falls back.</summary>
    public static TryItSetup FromConfig(VoiceConfig cfg)
    {
        ArgumentNullException.ThrowIfNull(cfg);
        // The model id and mode are normalised on the way in, so comparing this setup with one
        // built from other sources treats an unknown id as the fallback model.
        return new TryItSetup(
            AsrModels.Resolve(cfg.ModelId).Id,
            cfg.RemoveFillers,
            cfg.AutoPunctuate,
            cfg.LocalPolish,
            cfg.SpokenCommands,
            cfg.LocalAiRewrite ? (cfg.LocalAiRewriteForceCpu ? TryItRewrite.Cpu : TryItRewrite.Gpu) : TryItRewrite.Off,
            ContextMode.Normalize(cfg.InsertMode));
    }

    /// <summary>The model this setup names.</summary>
    public AsrModel Model => AsrModels.Resolve(ModelId);

    /// <summary>The insert mode this setup names.</summary>
    public ContextMode Mode => ContextMode.Named(ModeId);

    /// <summary>Writes this setup into <paramref name="cfg"/>, insert mode included, and returns it.</summary>
    public VoiceConfig ApplyTo(VoiceConfig cfg)
    {
        ArgumentNullException.ThrowIfNull(cfg);
        Settle(cfg);
        // The mode is written only here, not in Settle, so a switch that applies just the
        // applicable knobs leaves the user's insert mode alone.
        cfg.InsertMode = ContextMode.Normalize(ModeId);
        return cfg;
    }

    /// <summary>
    /// Writes the settings this setup names into <paramref name="cfg"/>, all but the insert mode.
    /// The CPU choice is only touched when the AI rewrite is on.
    /// </summary>
    public void Settle(VoiceConfig cfg)
    {
        ArgumentNullException.ThrowIfNull(cfg);
        cfg.ModelId = ModelId;
        cfg.RemoveFillers = RemoveFillers;
        cfg.AutoPunctuate = AutoPunctuate;
        cfg.LocalPolish = LocalPolish;
        cfg.SpokenCommands = SpokenCommands;
        // The CPU flag is left as it was when the rewrite is off, so switching off and on again
        // keeps the user's CPU choice.
        cfg.LocalAiRewrite = Rewrite != TryItRewrite.Off;
        if (Rewrite != TryItRewrite.Off)
            cfg.LocalAiRewriteForceCpu = Rewrite == TryItRewrite.Cpu;
    }

    /// <summary>
    /// <paramref name="current"/> with one change that <paramref name="rows"/> has not tried yet: another
    /// ready model, the AI rewrite toggled when it is installed, a cleanup stage toggled, or the mode
    /// switched between code and default. <paramref name="current"/> itself once every candidate is tried.
    /// </summary>
    public static TryItSetup Fresh(
        TryItSetup current, IReadOnlyList<TryItSetup> rows,
        IReadOnlyList<string> readyModels, bool rewriteInstalled)
    {
        ArgumentNullException.ThrowIfNull(current);
        // The current model is skipped case-insensitively, so a ready list holding the same id in
        // another case offers no empty change.
        var candidates = readyModels
            .Where(id => !string.Equals(id, current.ModelId, StringComparison.OrdinalIgnoreCase))
            .Select(id => current with { ModelId = id })
            .ToList();
        if (rewriteInstalled)
            candidates.Add(current with { Rewrite = current.Rewrite == TryItRewrite.Off ? TryItRewrite.Gpu : TryItRewrite.Off });
        candidates.Add(current with { RemoveFillers = !current.RemoveFillers });
        candidates.Add(current with { AutoPunctuate = !current.AutoPunctuate });
        candidates.Add(current with { LocalPolish = !current.LocalPolish });
        // Anything that does not normalise to "code" switches to code, so a setup in any other
        // mode is offered code, and one in code is offered default.
        candidates.Add(current with { ModeId = ContextMode.Normalize(current.ModeId) == "code" ? "default" : "code" });
        // Candidates are tried in a fixed order: ready models, then rewrite, fillers, punctuation,
        // polish and mode. Record equality matches all seven fields exactly, so a model id
        // differing only in case from a tried row still counts as new. Spoken commands are never
        // varied here.
        return candidates.FirstOrDefault(c => !rows.Contains(c)) ?? current;
    }

    /// <summary>
    /// True when the AI rewrite is off, so a probe transcribes straight away instead of
    /// waiting on the rewrite model to load.
    /// </summary>
    public bool RunsAtOnce => Rewrite == TryItRewrite.Off;

    /// <summary>Every knob whose value here differs from <paramref name="current"/>, for the next-round prompt.</summary>
    public IReadOnlyList<TryItKnob> Changes(TryItSetup current)
    {
        ArgumentNullException.ThrowIfNull(current);
        // Knobs are reported in declaration order, so chips and notices always list settings in
        // the same order whatever changed.
        return Knobs.Where(k => !Same(k, current)).ToList();
    }

    /// <summary>
    /// The knobs of this change that land in Settings. The mode is this trial's alone, so it is in the
    /// prompt but not in what a switch applies.
    /// </summary>
    public IReadOnlyList<TryItKnob> Applicable(TryItSetup current) =>
        Changes(current).Where(k => k != TryItKnob.Mode).ToList();

    /// <summary>Whether this setup and <paramref name="other"/> hold the same value for one knob.</summary>
    public bool Same(TryItKnob knob, TryItSetup other) => knob switch
    {
        TryItKnob.Model => string.Equals(ModelId, other.ModelId, StringComparison.OrdinalIgnoreCase),
        TryItKnob.RemoveFillers => RemoveFillers == other.RemoveFillers,
        TryItKnob.AutoPunctuate => AutoPunctuate == other.AutoPunctuate,
        TryItKnob.LocalPolish => LocalPolish == other.LocalPolish,
        TryItKnob.SpokenCommands => SpokenCommands == other.SpokenCommands,
        TryItKnob.Rewrite => Rewrite == other.Rewrite,
        _ => ContextMode.Normalize(ModeId) == ContextMode.Normalize(other.ModeId),
    };

    /// <summary>This setup with one knob taken from <paramref name="from"/>.</summary>
    public TryItSetup With(TryItKnob knob, TryItSetup from) => knob switch
    {
        TryItKnob.Model => this with { ModelId = from.ModelId },
        TryItKnob.RemoveFillers => this with { RemoveFillers = from.RemoveFillers },
        TryItKnob.AutoPunctuate => this with { AutoPunctuate = from.AutoPunctuate },
        TryItKnob.LocalPolish => this with { LocalPolish = from.LocalPolish },
        TryItKnob.SpokenCommands => this with { SpokenCommands = from.SpokenCommands },
        TryItKnob.Rewrite => this with { Rewrite = from.Rewrite },
        _ => this with { ModeId = from.ModeId },
    };

    /// <summary>The settings that changed, named and valued, as chips.</summary>
    public IReadOnlyList<TryItChip> Chips(TryItSetup current) =>
        Changes(current).Select(k => new TryItChip(k, KnobLabel(k), ValueLabel(k))).ToList();

    /// <summary>
    /// Every chosen fact, named — model, cleanup, AI rewrite and, when not the default, mode — so a
    /// screen reader can announce the candidate.
    /// </summary>
    public string Summary =>
        $"{ModelName(Model)} · {(RemoveFillers || AutoPunctuate || LocalPolish ? "Cleanup on" : "Cleanup off")} · {RewriteSummary(Rewrite)}" +
        (ContextMode.Normalize(ModeId) == "default" ? "" : $" · {ModeName(Mode)} mode");

    /// <summary>A knob's name, for the choose-changes list and the chip's caption.</summary>
    public static string KnobLabel(TryItKnob knob) => knob switch
    {
        TryItKnob.Model => "Model",
        TryItKnob.RemoveFillers => "Remove fillers",
        TryItKnob.AutoPunctuate => "Auto punctuation",
        TryItKnob.LocalPolish => "On-device polish",
        TryItKnob.SpokenCommands => "Spoken commands",
        TryItKnob.Rewrite => "AI rewrite",
        _ => "Mode",
    };

    /// <summary>What a knob holds here, named: model, mode or rewrite; otherwise On or Off.</summary>
    public string ValueLabel(TryItKnob knob) => knob switch
    {
        TryItKnob.Model => ModelName(Model),
        TryItKnob.RemoveFillers => OnOff(RemoveFillers),
        TryItKnob.AutoPunctuate => OnOff(AutoPunctuate),
        TryItKnob.LocalPolish => OnOff(LocalPolish),
        TryItKnob.SpokenCommands => OnOff(SpokenCommands),
        TryItKnob.Rewrite => RewriteName(Rewrite),
        _ => ModeName(Mode),
    };

    /// <summary>A model's name: its title up to the first " (".</summary>
    public static string ModelName(AsrModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        // A title with no " (" or one starting with it is kept whole, since a cut at index 0 would
        // leave an empty name.
        var details = model.Title.IndexOf(" (", StringComparison.Ordinal);
        return details > 0 ? model.Title[..details] : model.Title;
    }

    /// <summary>A mode's name: its label up to the first " /".</summary>
    public static string ModeName(ContextMode mode)
    {
        ArgumentNullException.ThrowIfNull(mode);
        // As with model titles, a label beginning with " /" is kept whole rather than cut to
        // nothing.
        var slash = mode.Label.IndexOf(" /", StringComparison.Ordinal);
        return slash > 0 ? mode.Label[..slash] : mode.Label;
    }

    /// <summary>One AI rewrite setting, named as Settings names it.</summary>
    public static string RewriteName(TryItRewrite rewrite) => rewrite switch
    {
        TryItRewrite.Gpu => "GPU",
        TryItRewrite.Cpu => "CPU",
        _ => "Off",
    };

    /// <summary>"AI rewrite off" / "AI rewrite GPU" — never a bare "GPU", which would read as a second model.</summary>
    private static string RewriteSummary(TryItRewrite rewrite) =>
        rewrite == TryItRewrite.Off ? "AI rewrite off" : $"AI rewrite {RewriteName(rewrite)}";

    /// <summary>On/Off, capitalised.</summary>
    private static string OnOff(bool on) => on ? "On" : "Off";

    /// <summary>
    /// What the trial just wrote into Settings, named, or "" when no applicable knob changed — so
    /// the screen reader does not claim a Settings change that did not happen.
    /// </summary>
    public string AppliedNotice(TryItSetup before)
    {
        // Each kind of knob is worded differently: a model by name alone, the rewrite as "AI
        // rewrite on GPU" or "AI rewrite off", the rest as "Remove fillers on". Three changes read
        // "A, B and C".
        var parts = Applicable(before).Select(k => k switch
        {
            TryItKnob.Model => ModelName(Model),
            TryItKnob.Rewrite => Rewrite == TryItRewrite.Off ? "AI rewrite off" : $"AI rewrite on {RewriteName(Rewrite)}",
            _ => $"{KnobLabel(k)} {OnOff(ValueOn(k)).ToLowerInvariant()}",
        }).ToList();
        // Mode never appears here because Applicable leaves it out, so a mode-only change gives
        // "".
        return parts.Count == 0 ? "" : $"Settings now use {JoinAnd(parts)}";
    }

    /// <summary>The label for an unnamed candidate by its zero-based index: "Variant 1" for the first.</summary>
    public static string VariantLabel(int index) => $"Variant {(index + 1).ToString(CultureInfo.InvariantCulture)}";

    /// <summary>"Section removed", for the tidy-away toast — the section name leads so the screen reader leads with what went.</summary>
    public static string RemovedNotice(string label) => $"{label} removed";

    /// <summary>Whether a cleanup or spoken-commands knob is on here; false for the others.</summary>
    private bool ValueOn(TryItKnob knob) => knob switch
    {
        TryItKnob.RemoveFillers => RemoveFillers,
        TryItKnob.AutoPunctuate => AutoPunctuate,
        TryItKnob.LocalPolish => LocalPolish,
        TryItKnob.SpokenCommands => SpokenCommands,
        _ => false,
    };

    /// <summary>One "Setting" or several joined as "A and B" (or "A, B and C") for the toast.</summary>
    internal static string JoinAnd(IReadOnlyList<string> parts) => parts.Count switch
    {
        0 => "",
        1 => parts[0],
        2 => $"{parts[0]} and {parts[1]}",
        _ => $"{string.Join(", ", parts.Take(parts.Count - 1))} and {parts[^1]}",
    };

    /// <summary>Every knob, in declaration order.</summary>
    public static IReadOnlyList<TryItKnob> Knobs { get; } = Enum.GetValues<TryItKnob>();
}
