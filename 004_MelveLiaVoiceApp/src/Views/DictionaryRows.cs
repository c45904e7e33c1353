/*
 * Init-only row models for a dictionary view, where a word row carries its alias rows and state
 * flags. Computed properties turn those flags into Visibility values, an icon name and an expand
 * or collapse label for binding.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;

namespace MelveLia.Voice.App.Views;

public sealed class DictionaryAliasRow
{
    public string From { get; init; } = "";
    public string To { get; init; } = "";
    public bool Editing { get; init; }

    /// <summary>
    /// Display and editor visibility are always opposite, so exactly one is visible for any Editing
    /// value.
    /// </summary>
    public Visibility DisplayVisibility => Editing ? Visibility.Collapsed : Visibility.Visible;
    public Visibility EditorVisibility => Editing ? Visibility.Visible : Visibility.Collapsed;
}

public sealed class DictionaryReviewRow
{
    public string From { get; init; } = "";
    public string To { get; init; } = "";
    public string Label => $"{From} → {To}";
}

public sealed class DictionaryWordRow
{
    public string To { get; init; } = "";
    public string Aliases { get; init; } = "";
    public string Category { get; init; } = "";
    public IReadOnlyList<DictionaryAliasRow> Items { get; init; } = Array.Empty<DictionaryAliasRow>();
    public bool Expanded { get; init; }
    public bool Adding { get; init; }
    public string AddDraft { get; init; } = "";

    public Visibility CategoryVisibility => string.IsNullOrEmpty(Category) ? Visibility.Collapsed : Visibility.Visible;
    public Visibility DetailVisibility => Expanded ? Visibility.Visible : Visibility.Collapsed;
    public Visibility AddFormVisibility => Adding ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Expanded true with Adding true hides the button while AddFormVisibility shows the form.
    /// </summary>
    public Visibility AddButtonVisibility => Expanded && !Adding ? Visibility.Visible : Visibility.Collapsed;
    public string ChevronIcon => Expanded ? "ChevronDown" : "ChevronRight";
    /// <summary>
    /// For To "cat" with Expanded false this yields "Expand cat".
    /// </summary>
    public string ExpandName => (Expanded ? "Collapse " : "Expand ") + To;
}
