namespace MelveLia.Voice.Core.Text;

/// <summary>
/// The trigger a history correction is fed back to.
///
/// It is the selected text when there is a selection. Where nothing is selected, the whole
/// snippet is the honest reading of what was pasted. When both are empty there is no trigger.
/// </summary>
public static class HistoryAlias
{
    public static string? Trigger(string? snippet, string? selected)
    {
        // A non-blank selection wins even when the snippet is empty. Whitespace-only input counts
        // as none.
        var sel = (selected ?? "").Trim();
        if (sel.Length > 0)
        {
            return sel;
        }

        var text = (snippet ?? "").Trim();
        return text.Length == 0 ? null : text;
    }
}
