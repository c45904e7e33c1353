/*
 * Provides fixed time-of-day chips and day presets, parses typed times into a TimeSpan, and
 * formats a TimeSpan in a culture's short-time pattern. Read returns null for any text it cannot
 * shape into a valid hour and minute.
 */
using System.Globalization;

namespace MelveLia.Voice.Core.Capture;

public static class CaptureTime
{
    public static readonly IReadOnlyList<(string Name, TimeSpan Time)> Chips =
    [
        ("Morning", new(8, 0, 0)),
        ("Noon", new(12, 0, 0)),
        ("Afternoon", new(15, 0, 0)),
        ("Evening", new(18, 0, 0)),
        ("Night", new(21, 0, 0))
    ];

    /// <summary>
    /// Each preset sits at midnight of its day, whatever time today carries; "Next week" is exactly
    /// seven days on, not a particular weekday.
    /// </summary>
    public static IReadOnlyList<(string Name, DateTime Day)> DayPresets(DateTime today)
    {
        return
        [
            ("Today", today.Date),
            ("Tomorrow", today.Date.AddDays(1)),
            ("Next week", today.Date.AddDays(7))
        ];
    }

    // "9", "2345", "945", "9:45", "3:45 PM". A colon or a dot fixes the split; without
    // one, three or four digits end in the minutes, so "945" reads 9:45, and one or two
    // digits are the hour. Hours past 23 without an am/pm are rejected.
    public static TimeSpan? Read(string text)
    {
        // Spaces are dropped and dotted a.m./p.m. become am/pm, so "3:45 P.M." becomes "3:45pm".
        var compact = (text ?? "").Trim().ToLowerInvariant().Replace(" ", "", StringComparison.Ordinal)
            .Replace("a.m.", "am", StringComparison.Ordinal).Replace("p.m.", "pm", StringComparison.Ordinal);
        bool? pm = null;
        // A lone "a" or "p" also counts as the suffix, so "9p" reads as 21:00.
        foreach (var (word, isPm) in new[] { ("am", false), ("pm", true), ("a", false), ("p", true) })
        {
            if (!compact.EndsWith(word, StringComparison.Ordinal)) continue;
            pm = isPm;
            compact = compact[..^word.Length];
            break;
        }
        // The first colon or dot splits the text. A second separator leaves the tail longer than
        // two characters, so the check below rejects it.
        var colon = compact.IndexOfAny([':', '.']);
        int hour, minute;
        if (colon >= 0)
        {
            var head = compact[..colon];
            var tail = compact[(colon + 1)..];
            // "06:05" is a real time; only the shape is checked here.
            if (head.Length is < 1 or > 2 || tail.Length != 2 || !AllDigits(head) || !AllDigits(tail))
                return null;
            hour = int.Parse(head, CultureInfo.InvariantCulture);
            minute = int.Parse(tail, CultureInfo.InvariantCulture);
        }
        else
        {
            if (compact.Length is < 1 or > 4 || !AllDigits(compact)) return null;
            // "2345" gives hour 23 and minute 45, "945" gives 9 and 45, and "12" gives 12 and 0.
            hour = int.Parse(compact.Length > 2 ? compact[..^2] : compact, CultureInfo.InvariantCulture);
            minute = compact.Length <= 2 ? 0 : int.Parse(compact[^2..], CultureInfo.InvariantCulture);
        }
        // "960" would give minute 60, so it is rejected here.
        if (minute > 59) return null;
        if (pm is { } evening)
        {
            if (hour is < 1 or > 12) return null;
            // Twelve wraps through the modulo: "12am" is 0:00, "12pm" is 12:00 and "3pm" is 15:00.
            hour = hour % 12 + (evening ? 12 : 0);
        }
        else if (hour > 23) return null;
        return new TimeSpan(hour, minute, 0);
    }

    public static string Show(TimeSpan time, CultureInfo culture)
    {
        return DateTime.Today.Add(time).ToString(culture.DateTimeFormat.ShortTimePattern, culture);
    }

    /// <summary>
    /// Only ASCII 0 to 9 count, so digits from other scripts are rejected.
    /// </summary>
    private static bool AllDigits(string s) => s.Length > 0 && s.All(char.IsAsciiDigit);
}
