namespace MelveLia.Voice.Core.TryIt;

/// <summary>One changed setting: which knob, its name and its value here.</summary>
public sealed record TryItChip(TryItKnob Knob, string Label, string Value);
