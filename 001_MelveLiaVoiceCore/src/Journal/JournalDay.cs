using System.Globalization;

namespace MelveLia.Voice.Core.Journal;

/// <summary>
/// Which note a sentence belongs in, and what its block is called there.
///
/// A journal is a journal of a day, so the day turns over with it. With the clock date a sentence spoken at
/// 00:30 used to begin a fresh note before anyone had been to bed.
/// </summary>
public static class JournalDay
{
    /// <summary>
    /// The folder of the daily note. A foreign tag here would split the journal: sentences spoken under another
    /// name start a second daily note instead of adding to this one.
    /// </summary>
    public const string Folder = "Journal";

    /// <summary>
    /// Where one day's journal stops being one day's. Four, not midnight: a sentence heard at 00:30
    /// is still that evening's.
    /// </summary>
    public const int DayStartsAtHour = 4;

    /// <summary>
    /// The journal's title for the day a sentence was spoken on, taken from that sentence's own moment:
    /// two entries spoken on either side of the day's turn at four write two notes.
    /// </summary>
    public static string Title(DateTimeOffset spokenAt)
    {
        // DateTime is the local clock time of the offset, so the day follows the wall clock where
        // the sentence was spoken.
        var t = spokenAt.DateTime;
        // Before 04:00 the sentence belongs to the day before; 2024-03-10 03:59 gives
        // "2024-03-09", and 04:00 gives "2024-03-10".
        var day = t.Hour < DayStartsAtHour ? t.Date.AddDays(-1) : t.Date;
        // Invariant culture keeps the title identical on every locale, so PickDay's exact match
        // still finds the note.
        return day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The block's heading, which is the time the words were said.
    ///
    /// The time is the part of the heading the words cannot supply themselves, which is exactly why they carry
    /// it. Without it every later sentence of the day was headed by whenever the note was next opened,
    /// not by when it was said.
    /// </summary>
    public static string Heading(DateTimeOffset spokenAt, CultureInfo? culture = null)
    {
        // The short time pattern follows the user's culture: "21:30" in one locale, "9:30 PM" in
        // another.
        return spokenAt.DateTime.ToString("t", culture ?? CultureInfo.CurrentCulture);
    }

    /// <summary>A block at the very start of the note, where no line is left for it to ride on.</summary>
    public static string FirstBlock(string heading, string text) => "## " + heading + "\n" + text + "\n";

    /// <summary>
    /// A block after something already said.
    ///
    /// The blank line before the heading matters: without it the back-to-back form reads as two
    /// adjacent sentences. This lead is a real cleared line, so it isn't.
    ///
    /// What it costs an existing journal: nothing rewrites what was said; it is newly said sentences
    /// only that gain the separation.
    /// </summary>
    public static string NextBlock(string heading, string text) => "\n" + FirstBlock(heading, text);
}
