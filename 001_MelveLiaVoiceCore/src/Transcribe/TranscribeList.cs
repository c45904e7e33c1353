using System.Globalization;

namespace MelveLia.Voice.Core.Transcribe;

/// <summary>
/// How the transcript list behaves: its queue order, which rows its filter
/// shows, what its line says, where its focus goes, and what each navigation
/// key asks of the row it stands on.
/// </summary>
public static class TranscribeList
{
    // The queue place of work that is neither in hand nor waiting.
    private const int Settled = 2;

    /// <summary>
    /// The queue in the order the list shows it: work in hand and queued above
    /// what has already been heard, which goes newest recording first, and
    /// newest added among recordings made at the same time.
    /// </summary>
    public static List<TranscribeJob> Ordered(IEnumerable<TranscribeJob> jobs) =>
        jobs.OrderBy(QueuePlace)
            .ThenByDescending(j => QueuePlace(j) >= Settled ? j.RecordedAt.UtcTicks : 0)
            .ThenByDescending(j => QueuePlace(j) >= Settled ? j.AddedAt.UtcTicks : 0)
            .ToList();

    /// <summary>Whether the filter shows a job.</summary>
    public static bool Passes(TranscribeJob job, TranscribeFilter filter) => filter switch
    {
        TranscribeFilter.New => job.State == TranscribeState.Done && job.IsNew,
        TranscribeFilter.NotSent => job is { State: TranscribeState.Done, NoteId: null, Title: not null },
        _ => true,
    };

    /// <summary>
    /// What the line over the list says: the recordings it holds, or that it
    /// holds none.
    /// </summary>
    public static string ResultsLine(int count, string emptyLine) => count switch
    {
        > 1 => count.ToString("N0", CultureInfo.CurrentCulture) + " recordings",
        1 => "1 recording",
        _ => emptyLine,
    };

    /// <summary>
    /// Where the focus goes when the rows change, given the row that stood in
    /// it and the ids after the change. null where there are no rows to focus;
    /// the row by id where it is still there, because a search cleared or a
    /// filter toggled off brings the same rows back and the row that stood in
    /// it was the same row, and where a new row comes to the top of a queue
    /// (top) the focus goes with it.
    /// </summary>
    public static int? FocusAfterChange(string id, int index, IReadOnlyList<string> ids, bool top)
    {
        ArgumentNullException.ThrowIfNull(ids);
        if (ids.Count == 0) return null;
        if (top) return 0;
        for (int i = 0; i < ids.Count; i++)
        {
            if (string.Equals(ids[i], id, StringComparison.Ordinal)) return i;
        }
        // Where the row is gone, the focus stays at the same place, pulled in to the last row if
        // the list got shorter.
        return Math.Clamp(index, 0, ids.Count - 1);
    }

    /// <summary>
    /// Where the selection goes for a navigation key as it stands on a
    /// <paramref name="current"/> row of <paramref name="count"/>: one step
    /// back up or down, one <paramref name="page"/> back up or down, the top
    /// and the bottom. null where nothing moves: there are no rows, or the row
    /// is already the end the key reaches to.
    /// </summary>
    public static int? KeyTarget(ListKey key, int current, int count, int page)
    {
        if (count <= 0) return null;
        // A current row out of range is first brought into it, so Up from -1 is the same as Up
        // from row 0.
        current = Math.Clamp(current, 0, count - 1);
        // A page of zero or less still moves one row.
        page = Math.Max(1, page);
        int target = key switch
        {
            ListKey.Up => current - 1,
            ListKey.Down => current + 1,
            ListKey.PageUp => current - page,
            ListKey.PageDown => current + page,
            ListKey.Home => 0,
            ListKey.End => count - 1,
            _ => current,
        };
        target = Math.Clamp(target, 0, count - 1);
        return target != current ? target : null;
    }

    // Where a recording lines up for its turn: the work in hand, then the
    // work waiting, then what has been heard.
    private static int QueuePlace(TranscribeJob job) => job.State switch
    {
        TranscribeState.Transcribing => 0,
        TranscribeState.Waiting => 1,
        _ => Settled,
    };
}
