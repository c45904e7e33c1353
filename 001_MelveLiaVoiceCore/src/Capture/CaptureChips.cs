/*
 * Builds the read-only chip list for a capture draft and supplies the label formatters behind it.
 * For visits the draft's fields in a fixed order and adds a chip only when that field's formatter
 * returns a non-empty label, so default and unparseable values leave no chip. Dates and day names
 * are formatted with a fixed en-US culture, so labels don't follow the machine's locale.
 */
using System.Globalization;

namespace MelveLia.Voice.Core.Capture;

/// <summary>
/// Read-only chips mirroring what would be sent to MelveLia for a capture — non-default fields only.
/// Port of "Capture.Chips" in voice-spike/voice.mjs: due/repeat/priority/reminder/tags/list.
/// </summary>
public sealed record CaptureChip(string Field, string Label, bool Emphasis = false);

public static class CaptureChips
{
    public static IReadOnlyList<CaptureChip> For(CaptureDraft d)
    {
        var chips = new List<CaptureChip>();
        if (!string.IsNullOrEmpty(d.ListTitle))
            chips.Add(new CaptureChip("list", d.ListTitle));
        var due = DueLabel(d.DueDate);
        if (due is not null)
            chips.Add(new CaptureChip("due", due));
        var deadline = DeadlineLabel(d.Deadline);
        if (deadline is not null)
            chips.Add(new CaptureChip("deadline", deadline));
        if (d.Repeat is { } repeat)
        {
            var rep = RepeatLabel(repeat);
            if (!string.IsNullOrEmpty(rep))
                chips.Add(new CaptureChip("repeat", rep));
        }

        // A null or out-of-range priority gets no chip, and only 3 (High) is emphasized.
        if (d.Priority is >= 1 and <= 3)
            chips.Add(new CaptureChip("priority", PriorityLabel(d.Priority.Value) + " priority",
                Emphasis: d.Priority.Value == 3));
        var reminders = CaptureEdits.Reminders(d);
        if (reminders.Count > 0)
            chips.Add(new CaptureChip("reminders",
                string.Join(", ", reminders.Select(ReminderLabel))));
        if (d.TagTitles.Count > 0)
            chips.Add(new CaptureChip("tags", string.Join(", ", d.TagTitles)));
        return chips;
    }

    /// <summary>Parse "2026-06-28" or "2026-06-28T08:00" into a friendlier "Sun, Jun 28 · 8:00 AM" label.</summary>
    public static string? DueLabel(string? due)
    {
        if (string.IsNullOrEmpty(due)) return null;
        // Splitting at the first 'T' separates date from time. A bad date drops the whole label,
        // while a bad time drops only the time part.
        var parts = due.Split('T', 2);
        if (!DateTime.TryParseExact(parts[0], "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var date))
            return null;
        var label = date.ToString("ddd, MMM d", EnUs);
        if (parts.Length == 2)
        {
            var time = TimeOfDay(parts[1]);
            if (time is not null) label += " · " + time;
        }

        return label;
    }

    /// <summary>
    /// Only a bare yyyy-MM-dd value parses, so a value with a time part yields no deadline chip.
    /// </summary>
    public static string? DeadlineLabel(string? deadline)
        => !string.IsNullOrEmpty(deadline)
           && DateTime.TryParseExact(deadline, "yyyy-MM-dd", CultureInfo.InvariantCulture,
               DateTimeStyles.None, out var date)
            ? "Deadline " + date.ToString("ddd, MMM d", EnUs)
            : null;

    /// <summary>Chip label for a non-default repeat — "Every 2 weeks", "Every Mon, Wed", or "Every day when done".</summary>
    public static string RepeatLabel(TaskRepeat r)
    {
        if (string.IsNullOrEmpty(r.Type) || r.Interval <= 0) return "";
        // A when-done repeat takes precedence over a weekday list. With days set, the interval is
        // left out, so interval 2 with days "1,3" still reads "Every Mon, Wed".
        if (r.FromCompletion) return Every(r) + " when done";
        if (r.Type == "weeks" && !string.IsNullOrEmpty(r.Days))
            return "Every " + string.Join(", ", DayList(r.Days));
        return Every(r);
    }

    /// <summary>Confirm modal's Repeat summary — "Every week on Mon, Wed", "Every 2 months", "Never".</summary>
    public static string RepeatSummary(TaskRepeat? r)
    {
        if (r is null || string.IsNullOrEmpty(r.Type) || r.Interval <= 0) return "Never";
        if (r.FromCompletion) return Every(r) + " when done";
        // Unlike RepeatLabel, this keeps the interval, so interval 2 with type "weeks" and days
        // "1,3" gives "Every 2 weeks on Mon, Wed".
        if (r.Type == "weeks" && !string.IsNullOrEmpty(r.Days))
            return Every(r) + " on " + string.Join(", ", DayList(r.Days));
        return Every(r);
    }

    private static string Every(TaskRepeat r)
    {
        var unit = Unit(r.Type);
        // An interval of 3 with type "days" gives "Every 3 days". An unknown type is used as-is
        // with "s" appended.
        return r.Interval != 1 ? $"Every {r.Interval} {unit}s" : "Every " + unit;
    }

    public static string RepeatUnitWord(string type, double n)
    {
        var unit = Unit(type);
        return n == 1d ? unit : unit + "s";
    }

    private static string Unit(string type) => type switch
    {
        "minutes" => "minute",
        "hours" => "hour",
        "days" => "day",
        "weeks" => "week",
        "months" => "month",
        "years" => "year",
        _ => type,
    };

    private static IEnumerable<string> DayList(string days)
        => days.Split(',').Select(s => int.TryParse(s.Trim(), out var d) && d is >= 0 and <= 6 ? DayNames[d] : "");

    public static string ReminderLabel(TaskReminder r)
    {
        if (r.Type == "day")
        {
            // Falls back to the raw Time text when it isn't a valid HH:mm.
            var time = TimeOfDay(r.Time) ?? r.Time;
            return r.Days switch
            {
                0 => "On the day at " + time,
                1 => "1 day before at " + time,
                _ => $"{r.Days} days before at {time}",
            };
        }

        var m = r.Minutes;
        if (m == 0) return "At the task’s time";
        // Days are tested before hours, so 1440 reads "1 day before" rather than "24 hours
        // before". 120 gives "2 hours before", and 90 falls through to "90 minutes before".
        if (m % 1440 == 0) return m / 1440 == 1 ? "1 day before" : $"{m / 1440} days before";
        if (m % 60 == 0) return m / 60 == 1 ? "1 hour before" : $"{m / 60} hours before";
        return $"{m} minutes before";
    }

    private static string PriorityLabel(int p) => p switch { 3 => "High", 2 => "Medium", _ => "Low" };

    private static string? TimeOfDay(string hhmm)
    {
        var p = hhmm.Split(':');
        // NumberStyles.None rejects signs and spaces, and anything after the minutes is ignored,
        // so "08:00:30" gives "8:00 AM".
        if (p.Length < 2 || !int.TryParse(p[0], NumberStyles.None, CultureInfo.InvariantCulture, out var h)
            || !int.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out var mm)
            || h > 23 || mm > 59) return null;
        // Hours 0 and 12 both show as 12, so "00:15" gives "12:15 AM" and "12:05" gives "12:05
        // PM".
        var hour = h % 12 == 0 ? 12 : h % 12;
        return $"{hour}:{mm:00} {(h >= 12 ? "PM" : "AM")}";
    }

    private static readonly CultureInfo EnUs = CultureInfo.GetCultureInfo("en-US");
    /// <summary>
    /// Index 0 is Sunday, matching the 0–6 numbers DayList accepts.
    /// </summary>
    private static readonly string[] DayNames = { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };
}
