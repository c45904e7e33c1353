using System.Text.RegularExpressions;

namespace MelveLia.Voice.Core.Capture;

/// <summary>
/// The normalized text, and whether a "remind me to" lead-in was spoken.
/// </summary>
public sealed record SpokenNormalizeResult(string Text, bool RemindOnTime);

/// <summary>
/// Normalizes SPOKEN task text into typed text before the task parser commits
/// it: spoken number names become digits, "2 30" becomes "2:30", "p.m." the
/// typed "pm", a bare "at N" gets a meridiem, lead-ins such as "i need to",
/// "add a task to", "to do" and "remind me to" are stripped, "the 5th" becomes
/// a month and day, and spoken tags and lists become their typed tokens.
/// </summary>
public static partial class SpokenTaskNormalizer
{
    /// <summary>
    /// The steps run in a fixed order, and later ones rely on earlier output. Number words become
    /// digits, dotted meridiems become "am"/"pm", then clock pairs are joined, then bare "at N"
    /// hours get a meridiem. For example, "at six thirty p.m." becomes "at 6 30 pm", then "at 6:30
    /// pm", and BareAtHour then skips it because a meridiem follows.
    /// </summary>
    public static SpokenNormalizeResult Apply(string raw, DateTime now,
        IReadOnlyList<MelveLiaListRow>? lists = null)
    {
        // A null input is treated as empty text and yields an empty result, never an exception.
        var spoken = raw ?? "";

        // Spoken number names (whole words, one to fifty-nine) to their digits.
        spoken = NumberWords().Replace(spoken, m =>
        {
            // Hyphenated compounds are looked up in their spaced form. The map holds both forms.
            var word = m.Value.ToLowerInvariant().Replace('-', ' ');
            return Numbers.TryGetValue(word, out var n)
                ? n.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : m.Value;
        });

        // "p.m." / "a.m." to the typed "pm"/"am", anywhere in the raw text.
        spoken = AmPmDots().Replace(spoken, m => m.Groups[1].Value.ToLowerInvariant() + "m");

        // A comma before "when done" is dictation's blank comma: the phrase is
        // the explicit no-date keyword, never data.
        spoken = PausedWhenDone().Replace(spoken, " $1");

        // The same for "deadline": punctuation after it, before a date or
        // time word or a digit, is a pause, not part of the title.
        spoken = PausedDeadline().Replace(spoken, m => m.Groups[1].Value + " ");

        // "6 30" to "6:30".
        spoken = ClockPhrase().Replace(spoken, m =>
        {
            // The regex already requires two minute digits, so PadLeft only guards the format.
            var hour = m.Groups[1].Value;
            var minute = m.Groups[2].Value;
            return hour + ":" + minute.PadLeft(2, '0');
        });

        // "at N" or "at N:MM" with no meridiem gets one. Only "at" qualifies:
        // a bare digit elsewhere is title text ("book 2 flights today").
        spoken = BareAtHour().Replace(spoken, m =>
        {
            // The regex allows any one or two digits. Hours 0 and 13 to 99 fall through to the
            // last return unchanged.
            if (!int.TryParse(m.Groups[2].Value, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var hour))
            {
                return m.Value;
            }
            var prefix = m.Groups[1].Value;
            var clock = m.Groups[3].Success ? ":" + m.Groups[3].Value : "";

            // A bare "at 12" is noon.
            if (hour == 12 && !m.Groups[3].Success) return prefix + "noon";
            // "at 12:30" is past noon.
            if (hour == 12) return prefix + "12" + clock + "pm";
            // 1-11: the day part cue in the sentence names it, else the
            // per-hour default.
            if (hour is >= 1 and <= 11) return prefix + hour + clock + BareHourMeridiem(spoken, hour);
            // Hour 0 or an hour above 12 is left exactly as spoken.
            return m.Value;
        });

        // Lead-in at the start of the text: "i need to get eggs", "add a task
        // to get eggs", "to do call the vet", "task wash the car". "remind me
        // to" is stripped as well and flags the on-time reminder.
        bool remindOnTime = false;
        // The regex is anchored at the start, so at most one lead-in is removed and any later
        // lead-in words stay as title text.
        var stripped = LeadIn().Replace(spoken, m =>
        {
            if (m.Groups["remind"].Success) remindOnTime = true;
            return "";
        });
        // Regex.Replace returns the same instance when nothing matched, so text with no lead-in is
        // not trimmed here.
        if (!ReferenceEquals(stripped, spoken)) spoken = stripped.TrimStart();

        // Ordinal day ("the 5th", "on the 5th"): the next occurrence of that
        // day of the month, written as month and day.
        spoken = OrdinalDay().Replace(spoken, m =>
        {
            // Days 0 and 32 to 99 match the regex but are left as spoken.
            if (!int.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var day) ||
                day is < 1 or > 31)
            {
                return m.Value;
            }
            // Worked case: with now on Jan 31 and day 30, Jan 30 has passed. Feb has no 30th, so
            // the result is Feb 28, or Feb 29 in a leap year.
            return NextDayOfMonth(now, day).ToString("MMMM d", System.Globalization.CultureInfo.InvariantCulture);
        });

        // "tag family" / "hashtag family" to "#family".
        spoken = TagPhrase().Replace(spoken, m => "#" + m.Groups[1].Value);
        // The pattern is anchored at the end of the text, so only a trailing list phrase is
        // rewritten.
        spoken = ListPhrase().Replace(spoken, m =>
        {
            // Three shapes at the end of the text: "on/in/to (my/the) X list"
            // (group 1), "list X" (group 2), and the bare "in/on X" (group 3).
            // The first two name a list explicitly; the bare form only counts
            // when X is one of the owner's live lists and not a date word.
            var compound = m.Groups[1].Success && m.Groups[1].Length > 0
                ? m.Groups[1].Value : null;
            var connector = m.Groups[2].Success && m.Groups[2].Length > 0
                ? m.Groups[2].Value : null;
            var tail = m.Groups[3].Value;
            var namedList = compound is not null || connector is not null;
            var name = (compound is not null
                    ? compound
                    : connector is not null
                        ? connector
                        : tail)
                .Trim();

            // An explicit "list" phrase always becomes a list token. A bare "in/on X" does so only
            // when X is a live list and not a date word, so "on friday" stays a date.
            if (!namedList && (IsListDateToken(name) || !MatchesLiveList(lists, name)))
            {
                return m.Value;
            }

            // A spaced name needs the quotes to commit as one name.
            return name.Contains(' ', StringComparison.Ordinal) ? ">\"" + name + "\"" : ">" + name;
        });

        return new SpokenNormalizeResult(spoken.Trim(), remindOnTime);
    }

    /// <summary>
    /// The on-time reminder is put first and the existing offsets are kept in their order. It is
    /// added only once.
    /// </summary>
    public static ParsedTask WithOnTime(ParsedTask parsed, bool remindOnTime)
    {
        // "remind me to call the vet at 3": once a due date is set, add a
        // reminder at the due time itself (offset 0) unless one is already
        // there. Without a due date nothing changes.
        if (!remindOnTime || string.IsNullOrEmpty(parsed.DueDate))
        {
            return parsed;
        }
        // An offset of 0 already present means nothing is added, so a second call changes nothing.
        if (parsed.ReminderMinutes.Contains(0))
        {
            return parsed;
        }
        var minutes = parsed.ReminderMinutes.ToList();
        minutes.Insert(0, 0);
        return parsed with { ReminderMinutes = minutes };
    }

    /// <summary>
    /// The next calendar day that is the given day of the month: this month
    /// if that day exists and is today or later, otherwise next month, clamped
    /// to that month's last day when it is shorter.
    /// </summary>
    private static DateTime NextDayOfMonth(DateTime now, int day)
    {
        // Time of day is dropped, so a day equal to today counts as upcoming.
        var today = new DateTime(now.Year, now.Month, now.Day);
        DateTime? thisMonth = null;
        try
        {
            // This throws for days the month lacks, such as the 31st in April. The handler below
            // turns that into a roll to next month.
            thisMonth = new DateTime(now.Year, now.Month, day);
        }
        catch (ArgumentOutOfRangeException)
        {
            // No such day this month: roll to next month with a clamp.
        }
        if (thisMonth is { } candidate && candidate >= today)
        {
            return candidate;
        }

        // AddMonths from today clamps its own day, for example Jan 31 to Feb 28. Only the year and
        // month of the result are used.
        var next = today.AddMonths(1);
        try
        {
            return new DateTime(next.Year, next.Month, day);
        }
        catch (ArgumentOutOfRangeException)
        {
            // The target day is past the end of next month, so the month's last day is used.
            return new DateTime(next.Year, next.Month,
                DateTime.DaysInMonth(next.Year, next.Month));
        }
    }

    /// <summary>
    /// Whether the name matches one of the owner's live lists exactly
    /// (case-insensitive, archived lists excluded).
    /// </summary>
    private static bool MatchesLiveList(IReadOnlyList<MelveLiaListRow>? lists, string name)
    {
        // With no lists, or an empty name, no bare "in/on X" phrase is ever taken as a list.
        if (lists is null || lists.Count == 0 || name.Length == 0) return false;
        foreach (var l in lists)
        {
            if (!l.Archived && l.Title.Equals(name, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// The meridiem for a bare hour 1-11: 1-6 are pm. For 7-11 an evening cue
    /// in the sentence gives pm and a morning cue gives am; with no cue 9-11
    /// are am and 7-8 pm.
    /// </summary>
    private static string BareHourMeridiem(string text, int hour)
    {
        if (hour is >= 1 and <= 6)
        {
            return "pm";
        }
        if (hour is >= 7 and <= 11)
        {
            if (EveningCue().IsMatch(text))
            {
                return "pm";
            }
            if (MorningCue().IsMatch(text))
            {
                return "am";
            }
            // With no cue, 9 to 11 are morning and 7 to 8 are evening.
            return hour > 8 ? "am" : "pm";
        }
        return "pm";
    }

    /// <summary>
    /// Whether the name is a day or month word (or its abbreviation), which
    /// a bare "in/on X" must not turn into a list.
    /// </summary>
    private static bool IsListDateToken(string name)
        => name.Trim().Length > 0 && ListDateTokens.Contains(name.Trim());

    /// <summary>
    /// The map covers 1 to 59, the range NumberWords can match. Each compound is stored both spaced
    /// and hyphenated.
    /// </summary>
    private static Dictionary<string, int> BuildNumbers()
    {
        string[] units = ["", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine"];
        string[] teens = ["ten", "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen"];
        string[] tens = ["", "", "twenty", "thirty", "forty", "fifty"];
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var u = 1; u <= 9; u++)
        {
            map[units[u]] = u;
        }
        for (var t = 0; t < teens.Length; t++)
        {
            map[teens[t]] = 10 + t;
        }
        for (var tenv = 2; tenv <= 5; tenv++)
        {
            map[tens[tenv]] = tenv * 10;
            for (var u = 1; u <= 9; u++)
            {
                map[tens[tenv] + " " + units[u]] = tenv * 10 + u;
                map[tens[tenv] + "-" + units[u]] = tenv * 10 + u;
            }
        }
        return map;
    }

    /// <summary>
    /// Spoken number names from one to fifty-nine, compound tens first so
    /// "twenty one" matches as a whole.
    /// </summary>
    [GeneratedRegex(@"\b(?:(?:fifty|forty|thirty|twenty)[\s-]+(?:one|two|three|four|five|six|seven|eight|nine)\b|fifty|forty|thirty|twenty|nineteen|eighteen|seventeen|sixteen|fifteen|fourteen|thirteen|twelve|eleven|ten|nine|eight|seven|six|five|four|three|two|one)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex NumberWords();

    /// <summary>
    /// Dictation's blank comma before the explicit no-date keyword; leaving
    /// it would strand a ", when done" fragment inside the task title.
    /// </summary>
    [GeneratedRegex(@"\s*,\s*(when\s+done\b)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PausedWhenDone();

    /// <summary>
    /// The lookahead only checks what follows. The pause punctuation is consumed and replaced by
    /// one space, while the date or time word itself is kept.
    /// </summary>
    [GeneratedRegex(@"\b(deadline)\s*[.,;]\s*(?=(?:today|tomorrow|tonight|next|this|on|(?:sun|mon|tues?|wed(?:nes)?|thu(?:rs)?|fri|sat(?:ur)?)(?:day)?|jan(?:uary)?|feb(?:ruary)?|mar(?:ch)?|apr(?:il)?|may|june?|july?|aug(?:ust)?|sept?(?:ember)?|oct(?:ober)?|nov(?:ember)?|dec(?:ember)?)\b|\d)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PausedDeadline();

    /// <summary>
    /// Dots and the space between the letter and the m are optional, so "p.m.", "p m" and "pm" all
    /// normalize.
    /// </summary>
    [GeneratedRegex(@"\b(a|p)\.?\s*m\.?\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AmPmDots();

    /// <summary>
    /// An hour 1-12 and a minute 00-59 separated by whitespace, unless a
    /// further word follows that is not a meridiem, date, priority or
    /// reminder keyword (then the digits are title text).
    /// </summary>
    [GeneratedRegex(@"\b(1[0-2]|0?[1-9])\s+([0-5]\d)\b(?!\s+(?!(?:[ap]m|today|tonight|tomorrow|tmrw|on|at|in|by|next|this|every|and|with|remind|high|low|med|medium|top|priority|repeat|(?:sun|mon|tue|wed|thu|fri|sat)[a-z]*)\b)\p{L})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ClockPhrase();

    /// <summary>
    /// "at N" or "at N:MM" with no meridiem after it.
    /// </summary>
    [GeneratedRegex(@"\b(at\s+)(\d{1,2})(?::(\d{2}))?(?![\d:])(?!\s*[ap]\.?\s*m\b)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex BareAtHour();

    /// <summary>
    /// Evening cues push an ambiguous 7 to 11 to pm. They are checked before morning cues, so a
    /// sentence with both gives pm.
    /// </summary>
    [GeneratedRegex(@"\b(?:dinner|supper|movie|film|tonight|evening|theater|theatre)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex EveningCue();

    [GeneratedRegex(@"\b(?:stand[\s-]?up|breakfast|morning|brunch)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex MorningCue();

    /// <summary>
    /// Lead-in forms at the start of the text, each with the whitespace after
    /// it. The "remind me to" form is captured as the "remind" group.
    /// </summary>
    [GeneratedRegex(@"^(?:(?<remind>remind\s+me\s+to)|i\s+need\s+to|add(?:\s+a)?\s+task(?:\s+to)?|to\s+do|task)\s+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LeadIn();

    /// <summary>
    /// The optional "on" is consumed together with the ordinal, so "on the 5th" becomes just the
    /// month and day.
    /// </summary>
    [GeneratedRegex(@"\b(?:on\s+)?the\s+(\d{1,2})(?:st|nd|rd|th)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex OrdinalDay();

    /// <summary>
    /// The tag must start with a letter, so "tag 5" stays as spoken.
    /// </summary>
    [GeneratedRegex(@"\b(?:tag(?:ged)?|hashtag)\s+([A-Za-z][\w-]*)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex TagPhrase();

    /// <summary>
    /// Group 1 is lazy, so a multi-word name stops at the final "list". The bare form (group 3)
    /// takes only one word.
    /// </summary>
    [GeneratedRegex(@"\b(?:(?:on|in|to)\s+(?:(?:my|the)\s+)?((?:(?!\b(?:on|in|to)\s).)+?)\s+list|list\s+([A-Za-z][\w-]*)|(?:in|on)\s+([A-Za-z][\w-]*))\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ListPhrase();

    private static readonly Dictionary<string, int> Numbers = BuildNumbers();

    /// <summary>
    /// Day and month words, and their short forms, that a bare "in/on X" must never turn into a
    /// list.
    /// </summary>
    private static readonly HashSet<string> ListDateTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "today", "tod", "tomorrow", "tmrw", "tmr", "tonight",
        "sunday", "monday", "tuesday", "wednesday", "thursday", "friday", "saturday",
        "sun", "mon", "tue", "tues", "wed", "weds", "thu", "thur", "thurs", "fri", "sat",
        "january", "february", "march", "april", "may", "june", "july", "august",
        "september", "october", "november", "december",
        "jan", "feb", "mar", "apr", "jun", "jul", "aug", "sep", "sept", "oct", "nov", "dec",
    };
}
