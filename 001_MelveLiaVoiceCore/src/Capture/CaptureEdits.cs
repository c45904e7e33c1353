using System.Linq;
using System.Text.Json;

namespace MelveLia.Voice.Core.Capture;

// The pure field edits driven by the Add Task card. A Reject capture
// may be missing ANY field and fixing it means opening the task's
// own row — completion is `slots that were missing`, asked as of the Reject; a later edit only ever
// ADDS. So list, date, deadline, repeat, priority, reminders and tags all need a way to be set, and
// none of that logic should depend on Blazor so it's unit-testable.
public static class CaptureEdits
{
    // The saved row's limits.
    public const int ReminderMax = 5;

    public static readonly IReadOnlyList<TaskReminder> TimedPresets = new[]
    {
        new TaskReminder("offset", 0, 0, ""), new TaskReminder("offset", 10, 0, ""), new TaskReminder("offset", 30, 0, ""),
        new TaskReminder("offset", 60, 0, ""), new TaskReminder("offset", 120, 0, ""), new TaskReminder("offset", 1440, 0, ""),
        new TaskReminder("offset", 2880, 0, ""), new TaskReminder("offset", 10080, 0, ""),
    };
    public static readonly IReadOnlyList<TaskReminder> AllDayPresets = new[]
    {
        new TaskReminder("day", 0, 0, "09:00"), new TaskReminder("day", 0, 1, "09:00"),
        new TaskReminder("day", 0, 2, "09:00"), new TaskReminder("day", 0, 7, "09:00"),
    };

    // The `ReminderNote` the sub-day branch of SetDue leaves on the draft.
    public const string SubDayNote = "Sub-day reminders need a time";

    // Why the card can't open yet; null when it can.
    public static string? CatalogProblem(Voice.Core.OAuth.MelveLiaSignInState state, int listCount)
    {
        if (state != Voice.Core.OAuth.MelveLiaSignInState.Connected)
        {
            return "Connect MelveLia to choose lists and tags.";
        }
        // Connected with no lists still blocks the card, because there would be nothing to choose.
        return listCount > 0 ? null : "Voice couldn't load your MelveLia lists and tags.";
    }

    // A null list is a real choice, not an error. Any earlier list
    // warning is cleared along with the choice.
    public static void SetList(CaptureDraft d, MelveLiaListRow? list)
    {
        d.ListId = list?.Id;
        d.ListTitle = list?.Title ?? "";
        d.ListWarning = null;
    }

    // Reminders are rebuilt only when the date changes between timed
    // and all-day (or is set for the first time). Clearing a REPEATING task's date is the one time its
    // deadline is taken along.
    public static void SetDue(CaptureDraft d, string? date, string? time, bool remindAtDue = false)
    {
        var previous = d.DueDate;
        d.DueDate = string.IsNullOrEmpty(date) ? null : string.IsNullOrEmpty(time) ? date : $"{date}T{time}";
        if (d.DueDate == null)
        {
            d.RemindersJson = "";
            d.ReminderNote = null;
            // Clearing the date also drops reminders, and a repeating task loses its deadline too,
            // since otherwise DateFromDeadline would put the date straight back.
            if (d.Repeat != null)
            {
                d.Deadline = null;
            }
            return;
        }
        // Timed to timed, or all-day to all-day, keeps the reminders already chosen; a first date
        // or a switch of kind rebuilds them from the minutes said.
        if (previous != null && IsTimed(previous) == IsTimed(d.DueDate))
        {
            return;
        }
        // The at-due reminder is added only on a first date and never twice, since 0 is checked
        // before it is inserted.
        if (previous == null && remindAtDue && !d.ReminderMinutes.Contains(0))
        {
            d.ReminderMinutes.Insert(0, 0);
        }
        d.RemindersJson = TaskPhraseParser.SerializeReminders(TaskPhraseParser.RemindersForDue(d.ReminderMinutes, d.DueDate));
        // The note appears only for an all-day date when some minute count is not a whole day; 30
        // minutes gives 30 % 1440 = 30, so the note shows, while 2880 (two days) does not.
        d.ReminderNote = IsTimed(d.DueDate) || !d.ReminderMinutes.Any(m => m % 1440 != 0) ? null : SubDayNote;
    }

    // Null (or an interval below 1) clears the rule. A repeat-from-
    // completion rule carries no days even if one was said.
    public static void SetRepeat(CaptureDraft d, TaskRepeat? repeat)
    {
        // A rule with no type is treated like a missing one and cleared.
        d.Repeat = repeat == null || repeat.Interval < 1 || string.IsNullOrEmpty(repeat.Type)
            ? null : repeat.FromCompletion ? repeat with { Days = "" } : repeat;
        DateFromDeadline(d);
    }

    public static void SetDeadline(CaptureDraft d, string? date)
    {
        d.Deadline = string.IsNullOrEmpty(date) ? null : date;
        DateFromDeadline(d);
    }

    // A repeat needs a date, so when the card sets a deadline on
    // one with no date the deadline IS the date — that is what makes a repeat fixable from its card.
    private static void DateFromDeadline(CaptureDraft d)
    {
        // Runs after both SetRepeat and SetDeadline, so the order the two are set in doesn't
        // matter; an existing date is never overwritten.
        if (d.Repeat != null && d.Deadline != null && string.IsNullOrEmpty(d.DueDate))
        {
            SetDue(d, d.Deadline, null);
        }
    }

    // A priority the card can't show normalises to none, not fails.
    public static void SetPriority(CaptureDraft d, int? priority)
        => d.Priority = priority is >= 1 and <= 3 ? priority : null;

    // The reminders the draft would save — those stored on the draft
    // when there are any, otherwise those built from the minutes said, and only the ones matching the
    // date's kind (offsets for a timed date, days for an all-day one). Empty with no date.
    public static IReadOnlyList<TaskReminder> Reminders(CaptureDraft d)
    {
        if (string.IsNullOrEmpty(d.DueDate))
        {
            return Array.Empty<TaskReminder>();
        }
        return !string.IsNullOrEmpty(d.RemindersJson)
            ? TaskPhraseParser.CanonicalReminders(Parse(d.RemindersJson).Where(r => IsTimed(d.DueDate) == (r.Type == "offset")))
            : TaskPhraseParser.CanonicalReminders(TaskPhraseParser.RemindersForDue(d.ReminderMinutes, d.DueDate));
    }

    // Removal is just a reminder that isn't there any more.
    public static void SetReminders(CaptureDraft d, IEnumerable<TaskReminder> reminders)
    {
        // Only those with a date — a sub-day reminder stored against
        // an all-day date is rewritten to 09:00 by the save, which would silently turn "30 minutes
        // before" into "9am that day".
        var timed = IsTimed(d.DueDate);
        // Canonicalised before the cap, so at most ReminderMax survive; with no date nothing is
        // stored whatever was passed.
        var saved = string.IsNullOrEmpty(d.DueDate) ? new List<TaskReminder>() : TaskPhraseParser.CanonicalReminders(reminders.Where(r => timed == (r.Type == "offset"))).Take(ReminderMax).ToList();
        d.RemindersJson = TaskPhraseParser.SerializeReminders(saved);
        // Day reminders go back to minutes so a later SetDue can rebuild them: 1 day before at
        // 09:00 becomes 1440, and the time of day is not kept.
        d.ReminderMinutes = saved.Select(r => r.Type == "day" ? r.Days * 1440 : r.Minutes).ToList();
        d.ReminderNote = null;
    }

    // The presets the picker offers — the shape's own presets not
    // already set; empty when the five are all there. Timed presets are minutes BEFORE-offsets, so a
    // timed task reads as what it does ("10 minutes before", "1 day before").
    public static IReadOnlyList<TaskReminder> PresetsToAdd(CaptureDraft d)
    {
        if (string.IsNullOrEmpty(d.DueDate))
        {
            return Array.Empty<TaskReminder>();
        }
        var current = Reminders(d);
        if (current.Count >= ReminderMax)
        {
            return Array.Empty<TaskReminder>();
        }
        var keys = current.Select(Key).ToHashSet(StringComparer.Ordinal);
        var offered = new List<TaskReminder>();
        // Presets are matched by Key, so an all-day preset at a different time of day counts as
        // not yet set.
        offered.AddRange((IsTimed(d.DueDate) ? TimedPresets : AllDayPresets).Where(r => !keys.Contains(Key(r))));
        return offered.AsReadOnly();
    }

    // Tags keep their first place; a repeated id is kept once.
    public static void SetTags(CaptureDraft d, IEnumerable<MelveLiaTagRow> tags)
    {
        // GroupBy keeps the groups in first-seen order, so the first row with an id wins its name
        // and place.
        var named = tags.GroupBy(t => t.Id).Select(g => g.First()).ToList();
        d.TagIds = named.Select(t => t.Id).ToList();
        d.TagTitles = named.Select(t => t.Name).ToList();
        d.TagWarning = null;
    }

    // Clears one card's field; an unknown field name is refused.
    public static void Clear(CaptureDraft d, string field)
    {
        switch (field)
        {
            case "list": SetList(d, null); break;
            case "due": SetDue(d, null, null); break;
            case "deadline": SetDeadline(d, null); break;
            case "repeat": SetRepeat(d, null); break;
            case "priority": SetPriority(d, null); break;
            case "reminders": SetReminders(d, Array.Empty<TaskReminder>()); break;
            case "tags": SetTags(d, Array.Empty<MelveLiaTagRow>()); break;
            // Only the names in Fields are accepted; any other throws, unlike IsSet, which treats
            // it as unset.
            default: throw new ArgumentOutOfRangeException(nameof(field), field, "not a card field");
        }
    }

    // Whether a card's field holds a value; unknown fields are unset.
    public static bool IsSet(CaptureDraft d, string field) => field switch
    {
        "list" => !string.IsNullOrEmpty(d.ListTitle),
        "due" => CaptureChips.DueLabel(d.DueDate) != null,
        "deadline" => CaptureChips.DeadlineLabel(d.Deadline) != null,
        "repeat" => d.Repeat is { } r && CaptureChips.RepeatLabel(r).Length > 0,
        "priority" => d.Priority is >= 1 and <= 3,
        "reminders" => Reminders(d).Count > 0,
        "tags" => d.TagTitles.Count > 0,
        _ => false,
    };

    // The orange Add row's cards that are still unset.
    public static IReadOnlyList<string> Unset(CaptureDraft d)
    {
        var unset = new List<string>();
        unset.AddRange(Fields.Where(f => !IsSet(d, f)));
        return unset.AsReadOnly();
    }

    // The card's fields in the order the row reads them.
    public static readonly IReadOnlyList<string> Fields = new[] { "list", "due", "deadline", "repeat", "priority", "reminders", "tags" };

    public static readonly IReadOnlyDictionary<string, string> FieldNames = new Dictionary<string, string>
    {
        ["list"] = "List", ["due"] = "Date", ["deadline"] = "Deadline", ["repeat"] = "Repeat",
        ["priority"] = "Priority", ["reminders"] = "Reminders", ["tags"] = "Tags",
    };
    // The same Fluent names the CHIPS use (Calendar, Tag, Repeat,
    // Priority, Bell, List, Deadline) — the orange Add row's icons say which card each chip opens, so
    // the two must never drift apart.
    public static readonly IReadOnlyDictionary<string, string> FieldIcons = new Dictionary<string, string>
    {
        ["list"] = "List", ["due"] = "Calendar", ["deadline"] = "Deadline", ["repeat"] = "Repeat",
        ["priority"] = "Priority", ["reminders"] = "Bell", ["tags"] = "Tag",
    };

    // Splits a DueTimeText into the two pickers' values.
    public static (string? Date, string? Clock) SplitDue(string? due)
    {
        if (string.IsNullOrEmpty(due))
        {
            return (null, null);
        }
        var parts = due.Split('T', 2);
        // The clock is cut to its first five characters, so "2024-05-01T09:30:00" gives "09:30"; a
        // time shorter than that gives null.
        return (parts[0], parts.Length == 2 && parts[1].Length >= 5 ? parts[1][..5] : null);
    }

    public static string Hhmm(TimeSpan t) => t.ToString(@"hh\:mm", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// A null or empty date counts as all-day.
    /// </summary>
    public static bool IsTimed(string? due) => due?.Contains('T') ?? false;

    /// <summary>
    /// Day reminders are keyed by days and time, offsets by minutes alone, e.g. "d1@09:00" and
    /// "m30".
    /// </summary>
    private static string Key(TaskReminder r) => r.Type == "day" ? $"d{r.Days}@{r.Time}" : $"m{r.Minutes}";

    // Defensive about the stored run — anything that isn't a known reminder is skipped, and
    // malformed JSON yields what was read so far.
    private static List<TaskReminder> Parse(string json)
    {
        var list = new List<TaskReminder>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
            {
                return list;
            }
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty("type", out var type))
                {
                    continue;
                }
                if (type.GetString() == "day")
                {
                    // A missing or non-integer count reads as 0, so a bad entry becomes a same-day
                    // reminder rather than being dropped.
                    list.Add(new TaskReminder("day", 0, Int(el, "days"), el.TryGetProperty("time", out var t) ? t.GetString() ?? "" : ""));
                }
                else if (type.GetString() == "offset")
                {
                    list.Add(new TaskReminder("offset", Int(el, "minutes"), 0, ""));
                }
            }
        }
        catch (JsonException)
        {
        }
        return list;
    }

    private static int Int(JsonElement el, string name)
        => el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 0;
}
