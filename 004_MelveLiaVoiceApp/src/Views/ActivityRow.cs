/*
 * An immutable row model for an activity list. The init-only fields are set once per row. The
 * computed properties turn them into the Visibility values and labels that the row template binds
 * to, and most of these collapse their element while Editing is true. SameContent compares every
 * stored field, so a caller can tell whether a rebuilt row differs from the one already shown.
 */
using Microsoft.UI.Xaml;

namespace MelveLia.Voice.App.Views;

public sealed class ActivityRow
{
    public string Snippet { get; init; } = "";

    public string Meta { get; init; } = "";

    public DateTimeOffset Timestamp { get; init; }

    public bool Editing { get; init; }

    public bool Enhancing { get; init; }

    public bool ShowOriginal { get; init; }

    public string OriginalText { get; init; } = "";

    public string EnhancedLabel { get; init; } = "";

    public string EnhancedTip { get; init; } = "";

    public string SuggestFrom { get; init; } = "";

    public string SuggestTo { get; init; } = "";

    public string CaptureLabel { get; init; } = "";

    public string RawText { get; init; } = "";

    public bool AliasForm { get; init; }

    public string AliasFrom { get; init; } = "";

    public string AliasTo { get; init; } = "";

    public string DetailsText { get; init; } = "";

    public bool DetailsOpen { get; init; }

    /// <summary>
    /// The toggle needs non-empty DetailsText and no edit mode, so the empty default keeps it
    /// hidden.
    /// </summary>
    public Visibility DetailsToggleVisibility => DetailsText.Length > 0 && !Editing ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// All three conditions must hold. DetailsOpen set to true with empty DetailsText still
    /// collapses the panel.
    /// </summary>
    public Visibility DetailsVisibility => DetailsOpen && DetailsText.Length > 0 && !Editing ? Visibility.Visible : Visibility.Collapsed;

    public string DetailsToggleLabel => DetailsOpen ? "Hide details" : "Details";

    public Visibility AliasFormVisibility => AliasForm ? Visibility.Visible : Visibility.Collapsed;

    public Visibility CaptureVisibility => CaptureLabel.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// DisplayVisibility and EditorVisibility are complements, so exactly one of the two is visible
    /// at any time.
    /// </summary>
    public Visibility DisplayVisibility => Editing ? Visibility.Collapsed : Visibility.Visible;

    public Visibility EditorVisibility => Editing ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Outside edit mode exactly one of the enhance button and the enhancing indicator shows,
    /// chosen by Enhancing. While editing both are collapsed.
    /// </summary>
    public Visibility EnhanceButtonVisibility => !Editing && !Enhancing ? Visibility.Visible : Visibility.Collapsed;

    public Visibility EnhancingVisibility => Enhancing && !Editing ? Visibility.Visible : Visibility.Collapsed;

    public Visibility EnhancedVisibility => !Editing && EnhancedLabel.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Unlike the other display parts this ignores Editing, so the original text can stay visible
    /// in edit mode.
    /// </summary>
    public Visibility OriginalVisibility => ShowOriginal && OriginalText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Both sides must be non-empty. With SuggestFrom "a" and SuggestTo "" the prompt is hidden,
    /// even though SuggestLabel would still format "Remember a → ?".
    /// </summary>
    public Visibility SuggestVisibility => SuggestFrom.Length > 0 && SuggestTo.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    public string SuggestLabel => $"Remember {SuggestFrom} → {SuggestTo}?";

    /// <summary>
    /// Compares all eighteen init properties, using ordinal string equality. The computed
    /// properties derive only from these, so they need no check. Timestamp uses DateTimeOffset
    /// equality, which compares UTC instants, so the same moment at different offsets counts as
    /// equal.
    /// </summary>
    public bool SameContent(ActivityRow other) =>
        Snippet == other.Snippet &&
        Meta == other.Meta &&
        Timestamp == other.Timestamp &&
        Editing == other.Editing &&
        Enhancing == other.Enhancing &&
        ShowOriginal == other.ShowOriginal &&
        OriginalText == other.OriginalText &&
        EnhancedLabel == other.EnhancedLabel &&
        EnhancedTip == other.EnhancedTip &&
        SuggestFrom == other.SuggestFrom &&
        SuggestTo == other.SuggestTo &&
        CaptureLabel == other.CaptureLabel &&
        RawText == other.RawText &&
        AliasForm == other.AliasForm &&
        AliasFrom == other.AliasFrom &&
        AliasTo == other.AliasTo &&
        DetailsText == other.DetailsText &&
        DetailsOpen == other.DetailsOpen;
}
