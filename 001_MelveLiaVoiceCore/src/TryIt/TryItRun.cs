namespace MelveLia.Voice.Core.TryIt;

/// <summary>
/// Off is first, so rewriting is off by default.
/// </summary>
public enum TryItRewrite { Off, Gpu, Cpu }

// The settings the Try it flyout lets the user change.
public enum TryItKnob
{
    /// <summary>
    /// Each knob names one setting the flyout can change.
    /// </summary>
    Model,
    RemoveFillers,
    AutoPunctuate,
    LocalPolish,
    SpokenCommands,
    Rewrite,
    Mode
}
