/*
 * Flattens an app-mode list entry into the process name, mode id and mode label that the page's
 * mode lists bind to.
 */
using MelveLia.Voice.Core.Insert;

namespace MelveLia.Voice.App.Views;

public sealed class ModeRow
{
    public string Process { get; init; } = "";
    public string ModeId { get; init; } = "";
    public string ModeLabel { get; init; } = "";

    public static ModeRow From(AppModeList.Entry entry)
        => new()
        {
            Process = entry.Process,
            ModeId = entry.Mode.Id,
            ModeLabel = entry.Mode.Label,
        };
}
