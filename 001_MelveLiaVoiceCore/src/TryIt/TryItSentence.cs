namespace MelveLia.Voice.Core.TryIt;

/// <summary>A sentence to read aloud, and what it tests ("names", "code"), shown above it.</summary>
public sealed record TryItSentence(string Text, string Tests);
