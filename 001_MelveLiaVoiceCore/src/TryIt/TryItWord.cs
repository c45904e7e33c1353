namespace MelveLia.Voice.Core.TryIt;

/// <summary>
/// One word of a diff: its text, and whether it changed.
/// </summary>
public readonly record struct TryItWord(string Text, bool Changed);
