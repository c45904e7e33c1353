/*
 * Holds a transcript's final text with a list of hits and several counters, all set once through
 * init accessors.
 */
using System;
using System.Collections.Generic;

namespace MelveLia.Voice.Core.Text;

public sealed class PostprocessResult
{
    public required string Text { get; init; }
    /// <summary>
    /// Defaults to an empty array when an initializer leaves it unset, rather than null.
    /// </summary>
    public IReadOnlyList<string> Hits { get; init; } = Array.Empty<string>();
    public int FillersRemoved { get; init; }
    public int DictionaryHits { get; init; }
    public int RepeatedTokensCollapsed { get; init; }
    public int GlueSplits { get; init; }
    public int FalseStarts { get; init; }
    public int SnippetHits { get; init; }
    public int LocalPolishHits { get; init; }
    public int CommandHits { get; init; }
    public bool SendEnter { get; init; }
}
