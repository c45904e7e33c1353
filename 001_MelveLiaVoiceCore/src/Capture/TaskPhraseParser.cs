/*
 * Turns a task phrase into a structured task: a title plus an optional list, tags, reminder leads,
 * a repeat rule, a priority, a deadline, a due date and a due time, each with the span of text it
 * came from. Parse wraps ParseImpl, which runs one recogniser after another over a working copy of
 * the text. Every hit is recorded as a token on the original text and then blanked out of the
 * copy, so a later recogniser never reads it again. Date phrases are resolved against the caller's
 * 'now'. StripTokens rebuilds the title from the text between tokens, and RemindersForDue,
 * CanonicalReminders and SerializeReminders turn reminder leads into ordered, deduplicated
 * reminder specs and a JSON string.
 */
namespace MelveLia.Voice.Core.Capture
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;

    // =====================================================================
    // Voice-to-task parsing helpers
    //
    // TASK-phrase parsing: which list to drop the task in ('>list'), '#tag's,
    // a 'priority <level>' phrase, a 'deadline <date>' marker, a
    // 'remind me ...' phrase, the 'repeat ...' phrase, and due date/time
    // (spoken date/time, weekdays). Each recognised phrase is masked out
    // before the next recogniser runs, so the order of the steps in
    // ParseImpl matters.
    // =====================================================================
    
    public static partial class TaskPhraseParser
    {
        /// <summary>
        /// Upper bound on a list name's length in characters; FindList skips a longer name and
        /// tries the next '&gt;' match instead.
        /// </summary>
        public const int MaxListNameLen = 100;
        const string Rwd = @"(?:sun(?:day)?|mon(?:day)?|tue(?:s(?:day)?)?|wed(?:s|nesday)?|thu(?:r(?:s(?:day)?)?)?|fri(?:day)?|sat(?:urday)?)s?";

        /// <summary>
        /// Weekday numbers follow DayOfWeek (Sunday = 0), so they compare directly with today's
        /// DayOfWeek in SoonestDow and ResolveWeekday; callers look them up by the first three
        /// letters of a spoken name.
        /// </summary>
        static readonly Dictionary<string, int> Wd = new(StringComparer.OrdinalIgnoreCase)
        {
            ["sun"] = 0, ["mon"] = 1, ["tue"] = 2, ["wed"] = 3,
            ["thu"] = 4, ["fri"] = 5, ["sat"] = 6,
        };
    
        /// <summary>
        /// Zero-based month indexes keyed by three-letter prefix; MakeDate adds 1 when it builds
        /// the DateTime.
        /// </summary>
        static readonly Dictionary<string, int> Months = new(StringComparer.OrdinalIgnoreCase)
        {
            ["jan"] = 0, ["feb"] = 1, ["mar"] = 2, ["apr"] = 3, ["may"] = 4, ["jun"] = 5,
            ["jul"] = 6, ["aug"] = 7, ["sep"] = 8, ["oct"] = 9, ["nov"] = 10, ["dec"] = 11,
        };
    
        /// <summary>
        /// Never throws on input: a null text is read as empty, and any exception raised while
        /// parsing (for instance a numeral too large for int.Parse) returns the fallback result
        /// instead.
        /// </summary>
        public static ParsedTask Parse(string text, DateTime now)
        {
            string t = text ?? "";
            try
            {
                return ParseImpl(t, now);
            }
            catch
            {
                return Fallback(t);
            }
        }
    
        /// <summary>
        /// Result used when parsing fails: the title is the whole input and every other field is
        /// null or empty.
        /// </summary>
        static ParsedTask Fallback(string text) => new(
            text, null, null, null, Array.Empty<int>(), null, null, Array.Empty<string>(),
            null, Array.Empty<TaskToken>(), null);
    
        /// <summary>
        /// Zero-pads to two invariant digits, so 7 gives "07"; used for due times and dates.
        /// </summary>
        static string Pad2(int n) => n.ToString("00", CultureInfo.InvariantCulture);
        /// <summary>
        /// StartOfDay and AddDays drop the time of day, so every date built from them is midnight
        /// and comparisons against today are whole-day comparisons.
        /// </summary>
        static DateTime StartOfDay(DateTime now) => new(now.Year, now.Month, now.Day);
        static DateTime AddDays(DateTime d, int n) => new DateTime(d.Year, d.Month, d.Day).AddDays(n);
        /// <summary>
        /// Produces the yyyy-MM-dd form used for dueDate and deadline.
        /// </summary>
        static string FmtDate(DateTime d) => $"{d.Year:D4}-{Pad2(d.Month)}-{Pad2(d.Day)}";
        /// <summary>
        /// Builds a date from a zero-based month and returns null instead of throwing; the catch
        /// also turns a day past the month's end, such as the 30th of February, or an out-of-range
        /// year into null.
        /// </summary>
        static DateTime? MakeDate(int y, int mIdx, int day)
        {
            if (mIdx < 0 || mIdx > 11 || day < 1 || day > 31) return null;
            try
            {
                var d = new DateTime(y, mIdx + 1, day);
                if (d.Year != y || d.Month != mIdx + 1 || d.Day != day) return null;
                return d;
            }
            catch { return null; }
        }
        /// <summary>
        /// Replaces the span with as many spaces as it had characters, so every index in the masked
        /// string still points at the same character of the original text; that is why ParseImpl
        /// can slice 'text' with spans found in 's'. Spaces rather than deletion also keep the
        /// words on either side apart, so they cannot fuse into a new match.
        /// </summary>
        static string MaskSpan(string s, int start, int end) =>
            s[..start] + new string(' ', end - start) + s[end..];
    
        /// <summary>
        /// A list hit: Start is the '&gt;' (after any leading whitespace), End is exclusive and
        /// includes closing quotes, and Name is the cleaned list name.
        /// </summary>
        readonly record struct SpanName(int Start, int End, string Name);
    
        static ParsedTask ParseImpl(string text, DateTime now)
        {
            var tokens = new List<TaskToken>();
            // 's' is the working copy that each step masks; 'text' stays untouched and supplies
            // each token's text.
            string s = text;
    
            // ---- 1. List: ">name" / >"quoted name" ---- the first valid one
            var list = FindList(text);
            string? listName = null;
            if (list is SpanName l)
            {
                tokens.Add(new TaskToken("list", l.Start, l.End, text[l.Start..l.End]));
                s = MaskSpan(s, l.Start, l.End);
                listName = l.Name;
            }
    
            // ---- 2. Tag(s): "#tag" — zero or more ----
            var tag = FindTags(s);
            // Every tag occurrence is masked, including repeats whose name was deduplicated, so
            // none of them reaches the title.
            foreach (var (start, end) in tag.Spans)
            {
                tokens.Add(new TaskToken("tag", start, end, text[start..end]));
                s = MaskSpan(s, start, end);
            }
    
            // ---- 3. 'remind me' trigger + leading duration(s) ----
            var rem = FindReminder(s);
            var remArr = Array.Empty<int>();
            // A trigger with no lead term makes FindReminder return null, so a word like 'remind'
            // then stays in the title.
            if (rem != null)
            {
                tokens.Add(new TaskToken("reminder", rem.Start, rem.End, text[rem.Start..rem.End]));
                s = MaskSpan(s, rem.Start, rem.End);
                // Leads are deduplicated, range-checked and capped here; an 'on time' lead
                // survives as 0.
                remArr = DedupeMinutes(rem.Minutes);
            }
            // ---- 3b. 'repeat ...' ----
            var rep = FindRepeat(s);
            TaskRepeat? repeat = null;
            if (rep != null)
            {
                tokens.Add(new TaskToken("repeat", rep.Start, rep.End, text[rep.Start..rep.End]));
                s = MaskSpan(s, rep.Start, rep.End);
                repeat = new TaskRepeat(rep.Type, rep.Interval, rep.DaysCsv, rep.FromCompletion);
            }
    
            // ---- 3c. 'priority <level>' ----
            var pri = FindPriority(s);
            int? priority = null;
            if (pri is PriHit p)
            {
                tokens.Add(new TaskToken("priority", p.Start, p.End, text[p.Start..p.End]));
                s = MaskSpan(s, p.Start, p.End);
                priority = p.Priority;
            }
    
            // ---- 3d. 'deadline <when>' ----
            var dl = FindDeadline(s, now);
            // Deadline runs before time and date, so its date phrase is masked before FindDate
            // looks for a due date. It is resolved with no time info, so a deadline naming today's
            // weekday lands a week ahead.
            string? deadline = null;
            if (dl != null)
            {
                tokens.Add(new TaskToken("deadline", dl.Value.Start, dl.Value.End, text[dl.Value.Start..dl.Value.End]));
                s = MaskSpan(s, dl.Value.Start, dl.Value.End);
                deadline = FmtDate(dl.Value.Date);
            }
    
            // ---- 4. Due time ----
            var tm = FindTime(s);
            // Time is found before the date so that FindDate can use it: a bare weekday that
            // matches today counts as today only when this time is still ahead.
            string? dueTime = null;
            TimeInfo? timeInfo = null;
            if (tm != null)
            {
                dueTime = Pad2(tm.Value.H) + ":" + Pad2(tm.Value.Min);
                timeInfo = new TimeInfo(tm.Value.H, tm.Value.Min);
                tokens.Add(new TaskToken("time", tm.Value.Start, tm.Value.End, text[tm.Value.Start..tm.Value.End]));
                s = MaskSpan(s, tm.Value.Start, tm.Value.End);
            }
    
            // ---- 5. Due date ----
            var dt = FindDate(s, now, timeInfo);
            // The date is not masked, being the last recogniser. The due date comes from an
            // explicit date phrase, else from the soonest weekday of a weekday repeat, else, when
            // only a time was found, from today or tomorrow.
            string? dueDate = null;
            if (dt != null)
            {
                dueDate = FmtDate(dt.Value.Date);
                tokens.Add(new TaskToken("date", dt.Value.Start, dt.Value.End, text[dt.Value.Start..dt.Value.End]));
            }
            else if (rep is RepHit { Dows.Count: > 0 } r)
                dueDate = FmtDate(SoonestDow(r.Dows, now, timeInfo));
            else if (tm != null)
            {
                // Example: at 15:00, 'at 9am' gives 540 minutes, not more than 900, so tomorrow;
                // 'at 5pm' gives 1020, more than 900, so today. An equal minute also goes to
                // tomorrow.
                int nowMinutes = now.Hour * 60 + now.Minute;
                var today = StartOfDay(now);
                dueDate = FmtDate((tm.Value.H * 60 + tm.Value.Min) > nowMinutes ? today : AddDays(today, 1));
            }
    
            // A repeating task with no other due date takes its start from
            // the deadline.
            if (deadline != null && dueDate == null && repeat != null)
                dueDate = deadline;
    
            // Tokens were appended recogniser by recogniser; sorting by Start puts them in text
            // order for the result and for StripTokens.
            tokens.Sort((a, b) => a.Start.CompareTo(b.Start));
    
            // dueAt is the date alone, or date, 'T' and time (yyyy-MM-ddTHH:mm). A time never
            // appears without a date, because each branch above sets a due date whenever a time
            // was found.
            string? dueAt = dueDate == null ? null : dueTime == null ? dueDate : dueDate + "T" + dueTime;
            string title = StripTokens(text, tokens,
                new[] { "date", "time", "reminder", "priority", "repeat", "tag", "list", "deadline" });
            // If stripping leaves nothing, as with the phrase 'tomorrow at 5pm', the original text
            // is kept as the title.
            if (string.IsNullOrEmpty(title)) title = text;
    
            return new ParsedTask(title, dueDate, dueTime, dueAt, remArr, priority, repeat,
                tag.Names, listName, tokens, deadline);
        }
    
        // 'deadline <when>' anywhere in the phrase (an optional leading
        // 'with a' is consumed too) — date only, time ignored. Picks the
        // longest date candidate that starts right after the marker.
        readonly record struct DateHit(int Start, int End, DateTime Date);

        static DateHit? FindDeadline(string s, DateTime now)
        {
            // Date candidates are computed once, at the first marker, and reused for any later
            // markers.
            IReadOnlyList<DateHit>? candidates = null;
            foreach (Match dm in DeadlineRe().Matches(s))
            {
                // The marker pattern ends in required whitespace, so the anchor is the first
                // character of the next word; only a date phrase starting exactly there counts.
                int anchor = dm.Index + dm.Length;
                candidates ??= DateCandidates(s, now, null);
                DateHit? best = null;
                foreach (var c in candidates)
                    if (c.Start == anchor && (best == null || c.End > best.Value.End)) best = c;
                if (best != null)
                    return new DateHit(dm.Index, best.Value.End, best.Value.Date);
            }
            return null;
        }

        /// <summary>
        /// Accepts forms such as 'deadline friday', 'deadline: friday', 'deadline is friday' and
        /// 'with a deadline of friday'.
        /// </summary>
        [GeneratedRegex(@"\b(?:with\s+a\s+)?deadline(?:\s+(?:is|of|on))?\s*:?\s+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
        private static partial Regex DeadlineRe();

        static SpanName? FindList(string text)
        {
            foreach (Match m in ListRe().Matches(text))
            {
                // Group 2 is a quoted name and group 3 a bare name; group 1 is the start of text
                // or the whitespace before '>', so a '>' inside a word never starts a list.
                bool quoted = m.Groups[2].Success;
                string raw = quoted ? m.Groups[2].Value : m.Groups[3].Value;
                // A quoted name is trimmed; a bare name loses trailing '-' and '_', so '>work--'
                // gives 'work'.
                string name = quoted ? raw.Trim() : TrailingNameJunk().Replace(raw, "");
                // A name that is empty after cleaning, too long, or without any letter (such as
                // '>42') is skipped and the next match tried, so only the first valid list is
                // used.
                if (string.IsNullOrEmpty(name) || name.Length > MaxListNameLen || !LetterRe().IsMatch(name)) continue;
                // Start skips the whitespace captured by group 1; the span keeps the quotes or
                // trailing dashes, so they leave the title along with the name.
                return new SpanName(m.Index + m.Groups[1].Length, m.Index + m.Length, name);
            }
            return null;
        }
    
        // All '#tag' occurrences with a regex name ([\p{L}\p{N}_-]+), names
        // deduped case-insensitively; every occurrence keeps its span so the
        // whole '#tag' is stripped from the title.
        readonly record struct TagHit(List<(int Start, int End)> Spans, List<string> Names);

        static TagHit FindTags(string text)
        {
            var spans = new List<(int Start, int End)>();
            var names = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match m in TagRe().Matches(text))
            {
                string raw = m.Groups[2].Value;
                string name = TrailingNameJunk().Replace(raw, "");
                // Same filters as for lists but with MaxTagNameLen: '#123' has no letter, is not
                // recorded, and stays in the title.
                if (string.IsNullOrEmpty(name) || name.Length > MaxTagNameLen || !LetterRe().IsMatch(name)) continue;
                int start = m.Index + m.Groups[1].Length;
                // The span is '#' plus the raw match, so trailing dashes are stripped from the
                // title even though the name drops them: '#urgent--' spans 9 characters and names
                // 'urgent'.
                spans.Add((start, start + 1 + raw.Length));
                // Names are kept once, in first-seen spelling: '#Work ... #work' records two spans
                // and the single name 'Work'.
                if (seen.Add(name)) names.Add(name);
            }
            return new TagHit(spans, names);
        }
    
        /// <summary>
        /// Converts a count and unit to minutes by the unit's first letter: m is 1, h is 60, d is
        /// 1440, and anything else (the week units) is 10080. 'a' or 'an' counts as 1, so 'an hour'
        /// is 60 and '2 days' is 2880.
        /// </summary>
        static int TermMinutes(string numStr, string unit)
        {
            int n = AnRe().IsMatch(numStr) ? 1 : int.Parse(numStr, CultureInfo.InvariantCulture);
            char u = char.ToLowerInvariant(unit[0]);
            int mult = u == 'm' ? 1 : u == 'h' ? 60 : u == 'd' ? 1440 : 10080;
            return n * mult;
        }
    
        /// <summary>
        /// Start is the trigger word; End is the end of the last lead term or trailing word;
        /// Minutes keeps the leads in spoken order before deduplication.
        /// </summary>
        sealed record RemHit(int Start, int End, List<int> Minutes);

        /// Find the 'remind me' trigger followed by one or more lead terms
        /// (a duration, or 'on time' for a 0 offset) joined by commas, '&'
        /// or 'and', plus an optional trailing 'before' / 'prior' / 'ahead' /
        /// 'early' / 'in advance' / 'ahead of time' word. Returns null when
        /// no term follows the trigger. The returned extent is stripped; the
        /// minutes feed the reminder list.
        static RemHit? FindReminder(string text)
        {
            // Only the first trigger in the text is examined; if no lead term follows it, no later
            // trigger is tried.
            var trig = TrigRe().Match(text);
            if (!trig.Success) return null;
            int termStart = trig.Index + trig.Length;
            // Lead terms are matched against the text after the trigger with anchored patterns, so
            // the first term must follow with only whitespace between: 'remind me to call' finds
            // no term and returns null.
            string tail = text[termStart..];
            var term = TermRe().Match(tail);
            if (!term.Success || term.Index != 0)
            {
                term = Regex.Match(tail,
                    @"^\s*(?:(\d+|an\b|a\b)\s*(minutes|minute|mins|min|hours|hour|hrs|hr|days|day|weeks|week|wks|wk|m|h|d|w)\b|on[\s-]?time\b)",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                if (!term.Success) return null;
            }
            var minutes = new List<int>();
            // 'on time' has no count group and adds 0.
            PushMinutes(minutes, term);
            int end = term.Length;
            // Separators (commas, '&', 'and') between terms are consumed, so
            // ', 15 minutes' continues the run.
            while (true)
            {
                string rest = tail[end..];
                // One or more separators in a row are consumed together, so ', and 15 min'
                // continues the run. If no term follows, 'end' is not advanced and the separator
                // stays in the text.
                var sep = Regex.Match(rest, @"^\s*(?:(?:,|&|and\b)\s*)+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                int sepLen = sep.Success ? sep.Length : 0;
                var more = Regex.Match(rest[sepLen..],
                    @"^\s*(?:(\d+|an\b|a\b)\s*(minutes|minute|mins|min|hours|hour|hrs|hr|days|day|weeks|week|wks|wk|m|h|d|w)\b|on[\s-]?time\b)",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                if (!more.Success) break;
                PushMinutes(minutes, more);
                // Example: 'remind me 1 hour, 15 min before' gives minutes [60, 15], and the span
                // runs through 'before'.
                end += sepLen + more.Length;
            }
            var trailingWord = Regex.Match(tail[end..],
                @"^\s*(?:before|prior|ahead(?:\s+of\s+time)?|early|in\s+advance)\b",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // Converts the tail-relative end back to a position in the whole string.
            int totalEnd = termStart + end;
            if (trailingWord.Success) totalEnd += trailingWord.Length;
            return new RemHit(trig.Index, totalEnd, minutes);
        }

        /// <summary>
        /// Adds one lead in minutes: a counted term goes through TermMinutes, while 'on time' adds
        /// 0.
        /// </summary>
        static void PushMinutes(List<int> minutes, Match m)
        {
            int v = m.Groups[1].Success ? TermMinutes(m.Groups[1].Value, m.Groups[2].Value) : 0;
            if (m.Groups[1].Success && v == 0) return; // an explicit zero-length lead is dropped
            minutes.Add(v);
        }

        /// <summary>
        /// Keeps the first occurrence of each lead within 0..MaxOffsetMinutes, in spoken order, and
        /// stops at ReminderMax: [60, 15, 60] gives [60, 15].
        /// </summary>
        static int[] DedupeMinutes(List<int> mins)
        {
            var seen = new HashSet<int>();
            var kept = new List<int>();
            foreach (int n in mins)
                if (n >= 0 && n <= MaxOffsetMinutes && seen.Add(n))
                {
                    kept.Add(n);
                    if (kept.Count == ReminderMax) break;
                }
            return kept.ToArray();
        }
    
        /// <summary>
        /// Maps a unit word to a repeat type by prefix: 'mo', 'mos' and 'month' give months, and
        /// unmatched words such as 'yr' or 'years' fall through to years.
        /// </summary>
        static string RepeatUnitType(string u)
        {
            string l = u.ToLowerInvariant();
            if (l.StartsWith("min", StringComparison.Ordinal)) return "minutes";
            if (l.StartsWith('h')) return "hours";
            if (l.StartsWith('d')) return "days";
            if (l.StartsWith('w')) return "weeks";
            if (l.StartsWith("mo", StringComparison.Ordinal)) return "months";
            return "years";
        }

        static int? RepeatInterval(string? numStr)
        {
            // A missing count means every 1, and 'other' means 2, as in 'every other week'.
            if (string.IsNullOrEmpty(numStr)) return 1;
            if (Regex.IsMatch(numStr, @"^other$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return 2;
            // Unparsable or out-of-range numerals (outside 1..999) give no interval.
            if (!int.TryParse(numStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) return null;
            return n >= 1 && n <= 999 ? n : null;
        }
    
        /// <summary>
        /// Reads weekday words by their first three letters ('thurs' is thu, 'tues' is tue);
        /// joiners such as 'and' are not in Wd and are skipped. The SortedSet dedupes and orders,
        /// so 'fri and mon and fri' gives [1, 5].
        /// </summary>
        static List<int> ListDows(string list)
        {
            var set = new SortedSet<int>();
            foreach (Match m in Regex.Matches(list, @"[a-z]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                string key = m.Value.Length >= 3 ? m.Value[..3].ToLowerInvariant() : m.Value.ToLowerInvariant();
                if (Wd.TryGetValue(key, out int d)) set.Add(d);
            }
            return set.ToList();
        }
    
        /// <summary>
        /// Type is the unit and Interval its count; DaysCsv holds the weekday numbers joined by
        /// commas (empty when none) and Dows the same as a list; FromCompletion marks 'when done'.
        /// </summary>
        sealed record RepHit(int Start, int End, string Type, int Interval, string DaysCsv, List<int> Dows,
            bool FromCompletion = false);

        static RepHit? FindRepeat(string text)
        {
            // Candidates are collected from every repeat form and the leftmost, longest one is
            // picked.
            var found = new List<RepHit>();
            // One or more weekday names joined by commas, '&' or 'and'.
            const string dowList = @"(?:sun(?:day)?|mon(?:day)?|tue(?:s(?:day)?)?|wed(?:s|nesday)?|thu(?:r(?:s(?:day)?)?)?|fri(?:day)?|sat(?:urday)?)s?(?:\s*(?:,|&|and)\s*(?:sun(?:day)?|mon(?:day)?|tue(?:s(?:day)?)?|wed(?:s|nesday)?|thu(?:r(?:s(?:day)?)?)?|fri(?:day)?|sat(?:urday)?)s?)*";
            // An optional 'repeat', 'repeats' or 'repeating' prefix, which is included in the
            // span.
            const string lead = @"(?:repeat(?:s|ing)?\s+)?";
            const string num = @"(?:(\d+|other)\s+)?";

            // Form 'every [N|other] week(s) on days': 'every other week on mon and thu' gives
            // weeks, interval 2, days "1,4". An interval outside 1..999 or no recognised weekday
            // skips the match.
            foreach (Match m in Regex.Matches(text, $@"\b{lead}every\s+{num}(?:weeks?|wks?)\s+on\s+({dowList})\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                int? iv = RepeatInterval(m.Groups[1].Success ? m.Groups[1].Value : null);
                var dows = ListDows(m.Groups[2].Value);
                if (iv == null || dows.Count == 0) continue;
                found.Add(new RepHit(m.Index, m.Index + m.Length, "weeks", iv.Value, string.Join(",", dows), dows));
            }
            // 'every <days>' repeats weekly on those days.
            foreach (Match m in Regex.Matches(text, $@"\b{lead}every\s+({dowList})\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                var dows = ListDows(m.Groups[1].Value);
                if (dows.Count == 0) continue;
                found.Add(new RepHit(m.Index, m.Index + m.Length, "weeks", 1, string.Join(",", dows), dows));
            }
            // 'every weekday' means Monday to Friday.
            foreach (Match m in Regex.Matches(text, $@"\b{lead}every\s+weekdays?\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                found.Add(new RepHit(m.Index, m.Index + m.Length, "weeks", 1, "1,2,3,4,5", [1, 2, 3, 4, 5]));
            // 'every [N|other] unit' or 'everyday'; 'everyday' has no count group, so interval 1
            // and type days. 'every 2 weeks on mon' also matches here as the shorter 'every 2
            // weeks' at the same start, and the tie-break below lets the weekday form win.
            foreach (Match m in Regex.Matches(text, $@"\b{lead}(?:every\s+{num}(min(?:ute)?s?|hrs?|hours?|days?|w(?:ee)?ks?|mo(?:nth)?s?|y(?:ea)?rs?)\b|(everyday)\b)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                int? iv = RepeatInterval(m.Groups[1].Success ? m.Groups[1].Value : null);
                if (iv == null) continue;
                string type = m.Groups[3].Success ? "days" : RepeatUnitType(m.Groups[2].Value);
                found.Add(new RepHit(m.Index, m.Index + m.Length, type, iv.Value, "", new List<int>()));
            }
            var aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            { ["hourly"] = "hours", ["daily"] = "days", ["weekly"] = "weeks",
              ["monthly"] = "months", ["yearly"] = "years", ["annually"] = "years" };
            // These adverb forms need the 'repeat' word: 'repeat monthly' matches and a bare
            // 'monthly' does not.
            foreach (Match m in Regex.Matches(text, @"\brepeat(?:s|ing)?\s+(hourly|daily|weekly|monthly|yearly|annually)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                found.Add(new RepHit(m.Index, m.Index + m.Length, aliases[m.Groups[1].Value], 1, "", new List<int>()));

            if (found.Count == 0) return null;
            // Earliest start first; at an equal start, the longer span first.
            found.Sort((a, b) => a.Start == b.Start ? (b.End - b.Start).CompareTo(a.End - a.Start) : a.Start.CompareTo(b.Start));
            var pick = found[0];
            // A repeat without a weekday list may be followed directly by
            // 'when done', which makes it repeat from completion.
            if (pick.DaysCsv.Length == 0)
            {
                // \G anchors the match at pick.End, so 'when done' must follow the repeat phrase
                // with only whitespace between; it is not looked for after weekday repeats.
                var wd = WhenDoneRe().Match(text, pick.End);
                if (wd.Success) pick = pick with { End = pick.End + wd.Length, FromCompletion = true };
            }
            return pick;
        }

        [GeneratedRegex(@"\G\s+when\s+done\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
        private static partial Regex WhenDoneRe();

        /// <summary>
        /// low gives 1, med or medium gives 2, and every other level the patterns admit (high,
        /// highest, top) gives 3.
        /// </summary>
        static int PriorityValue(string word)
        {
            string l = word.ToLowerInvariant();
            return l == "low" ? 1 : l == "med" || l == "medium" ? 2 : 3;
        }

        readonly record struct PriHit(int Start, int End, int Priority);

        /// <summary>
        /// Accepts 'level priority' (optionally after 'with', joined by space or hyphen, as in
        /// 'high-priority') and 'priority level' or 'priority:level'; the leftmost hit wins, the
        /// longer first at the same start.
        /// </summary>
        static PriHit? FindPriority(string text)
        {
            var found = new List<PriHit>();
            foreach (Match m in Regex.Matches(text, @"\b(?:with\s+)?(high(?:est)?|top|med(?:ium)?|low)[\s-]+priority\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                found.Add(new PriHit(m.Index, m.Index + m.Length, PriorityValue(m.Groups[1].Value)));
            foreach (Match m in Regex.Matches(text, @"\bpriority[:\s]\s*(high(?:est)?|top|med(?:ium)?|low)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                found.Add(new PriHit(m.Index, m.Index + m.Length, PriorityValue(m.Groups[1].Value)));
            if (found.Count == 0) return null;
            found.Sort((a, b) => a.Start == b.Start ? (b.End - b.Start).CompareTo(a.End - a.Start) : a.Start.CompareTo(b.Start));
            return found[0];
        }

        /// <summary>
        /// Hour (0..23) and minute of the found due time, handed on to date resolution.
        /// </summary>
        readonly record struct TimeInfo(int H, int Min);

        // ---------- Due time ----------

        readonly record struct TimeHit(int Start, int End, int H, int Min);

        static TimeHit? FindTime(string s)
        {
            var cands = new List<TimeHit>();
    
            // noon and midday give 12:00, and midnight gives 00:00.
            foreach (Match m in Regex.Matches(s, @"\b(noon|midday|midnight)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                bool isMidnight = m.Groups[1].Value.Equals("midnight", StringComparison.OrdinalIgnoreCase);
    
                cands.Add(new TimeHit(m.Index, m.Index + m.Length, isMidnight ? 0 : 12, 0));
            }
    
            // Group 1 is an optional '@' or 'at' prefix and group 2 the hour. Group 3 holds
            // minutes after a colon or, only right after a prefix, glued on ('at 1030' is 10:30).
            // Group 4 is am/pm with optional dots and must not be followed by a letter or digit,
            // so '7 amazing' is not 7am.
            var reTime = new Regex(@"(?:(@|\bat)[ \t]*)?\b(\d{1,2})(?:(?::|(?<=(?:@|\bat)[ \t]*\d{1,2}))(\d{2}))?(?:[ \t]*(a\.?m\.?|p\.?m\.?)(?![\p{L}\p{N}]))?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            foreach (Match m in reTime.Matches(s))
            {
                string? pre = m.Groups[1].Success ? m.Groups[1].Value : null;
                int h = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                bool hasMin = m.Groups[3].Success;
                int mi = hasMin ? int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) : 0;
                string? ampm = null;

                if (m.Groups[4].Success) ampm = m.Groups[4].Value.Replace(".", "", StringComparison.Ordinal).ToLowerInvariant();
                // A bare number with no prefix, minutes or am/pm is not a time, so 'buy 3 apples'
                // is ignored while '3:30', 'at 3' and '3pm' qualify.
                if (pre == null && ampm == null && !hasMin) continue;
                if (mi > 59) continue;
                // With am/pm the hour must be 1..12: 12am gives 0, 12pm gives 12, and 7pm gives
                // 19. Without it the hour is read on a 24-hour clock, 0..23.
                if (ampm != null) { if (h < 1 || h > 12) continue; h = ampm == "am" ? (h == 12 ? 0 : h) : (h == 12 ? 12 : h + 12); }
                else if (h > 23) continue;

                cands.Add(new TimeHit(m.Index, m.Index + m.Length, h, mi));
            }

            if (cands.Count == 0) return null;
            // The earliest time in the text wins; any later time is neither masked nor tokenised
            // and stays in the title.
            cands.Sort((a, b) => a.Start.CompareTo(b.Start));
            return cands[0];
        }

        // ---------- Due date ----------

        static DateTime SoonestDow(IReadOnlyList<int> dows, DateTime now, TimeInfo? timeInfo)
        {
            var today = StartOfDay(now);
            int todayDow = (int)today.DayOfWeek;
            int? best = null;
            foreach (int dow in dows)
            {
                // Days ahead to each weekday, 0..6: on Wednesday (3), [1, 5] gives deltas 5 and 2,
                // so Friday wins.
                int delta = ((dow - todayDow) + 7) % 7;
                if (delta == 0)
                {
                    // Today counts only when a due time was given and is later than now's minute
                    // of the day; otherwise the same weekday a week on is used.
                    bool futureToday = timeInfo is TimeInfo t && ((t.H * 60 + t.Min) > (now.Hour * 60 + now.Minute));
                    if (!futureToday) delta = 7; // never the past
                }
                if (best == null || delta < best) best = delta;
            }
            // An empty list leaves best null and returns today.
            return AddDays(today, best ?? 0);
        }
    
        /// <summary>
        /// 'next X' means X in the week starting at the coming Sunday: toNextWeek counts days to
        /// that Sunday (7 when today is Sunday), then the weekday number is added. On Monday, 'next
        /// fri' is 6 + 5 = 11 days out, while a bare 'fri' is 4 days out.
        /// </summary>
        static DateTime ResolveWeekday(string? prefix, int dow, DateTime now, TimeInfo? timeInfo)
        {
            var today = StartOfDay(now);
            if (!string.IsNullOrEmpty(prefix) && prefix.Equals("next", StringComparison.OrdinalIgnoreCase))
            {
                int toNextWeek = (7 - (int)today.DayOfWeek) % 7;
                if (toNextWeek == 0) toNextWeek = 7;
                return AddDays(AddDays(today, toNextWeek), dow);
            }
            return SoonestDow(new[] { dow }, now, timeInfo); // 'this X' / bare X
        }

        static DateHit? FindDate(string s, DateTime now, TimeInfo? timeInfo)
        {
            var cands = DateCandidates(s, now, timeInfo);
            if (cands.Count == 0) return null;

            // The leftmost candidate wins, and at the same start the longest.
            cands.Sort((a, b) => a.Start == b.Start ? (b.End - b.Start).CompareTo(a.End - a.Start) : a.Start.CompareTo(b.Start));
            return cands[0];
        }
    
        // Appends ALL recognised date phrases (today / tomorrow / next week /
        // weekday / 'in N unit(s)' / month+day / m/d/yy / ISO). Callers choose
        // how to reconcile them (FindDate: leftmost-longest-first;
        // FindDeadline: longest span at the 'deadline' anchor).
        static List<DateHit> DateCandidates(string s, DateTime now, TimeInfo? timeInfo)
        {
            var today = StartOfDay(now);
            var cands = new List<DateHit>();
    
            // 'tod' means today, and 'tmr' or 'tmrw' tomorrow.
            foreach (Match m in Regex.Matches(s, @"\b(today|tod|tomorrow|tmrw|tmr)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                string w = m.Groups[1].Value.ToLowerInvariant();
                var d = (w == "today" || w == "tod") ? today : AddDays(today, 1);

                cands.Add(new DateHit(m.Index, m.Index + m.Length, d));
            }
    
            foreach (Match m in Regex.Matches(s, @"\bnext\s+week\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                // 'next week' resolves to the Monday after the coming Sunday: from Friday that is
                // 2 + 1 = 3 days out, and on Sunday 7 + 1 = 8.
                int toNextWeek = (7 - (int)today.DayOfWeek) % 7;
                if (toNextWeek == 0) toNextWeek = 7;

                cands.Add(new DateHit(m.Index, m.Index + m.Length, AddDays(AddDays(today, toNextWeek), 1)));
            }
    
            foreach (Match m in Regex.Matches(s, @"\b(?:(next|this)\s+)?(sun(?:day)?|mon(?:day)?|tue(?:s(?:day)?)?|wed(?:s|nesday)?|thu(?:r(?:s(?:day)?)?)?|fri(?:day)?|sat(?:urday)?)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                // The first three letters select the weekday; a 'this' prefix is resolved the same
                // way as a bare weekday.
                string key = m.Groups[2].Value[..3].ToLowerInvariant();
                if (!Wd.TryGetValue(key, out int dow)) continue;

                string? prefix = m.Groups[1].Success ? m.Groups[1].Value : null;
                cands.Add(new DateHit(m.Index, m.Index + m.Length, ResolveWeekday(prefix, dow, now, timeInfo)));
            }

            foreach (Match m in Regex.Matches(s, @"\bin\s+(\d+|an|a)\s+(days?|weeks?|months?)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                // 'in a week' is 7 days; months use DateTime.AddMonths, which clamps to the last
                // day of a shorter month, so from the 31st 'in a month' can land on the 28th, 29th
                // or 30th.
                int n = AnRe().IsMatch(m.Groups[1].Value) ? 1 : int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                char u = char.ToLowerInvariant(m.Groups[2].Value[0]);
                DateTime d;
                if (u == 'd') d = AddDays(today, n);
                else if (u == 'w') d = AddDays(today, 7 * n);
                else d = today.AddMonths(n);

                cands.Add(new DateHit(m.Index, m.Index + m.Length, d));
            }
    
            foreach (Match m in Regex.Matches(s, @"\b(jan(?:uary)?|feb(?:ruary)?|mar(?:ch)?|apr(?:il)?|may|jun(?:e)?|jul(?:y)?|aug(?:ust)?|sep(?:t(?:ember)?)?|oct(?:ober)?|nov(?:ember)?|dec(?:ember)?)\s+(\d{1,2})(?:st|nd|rd|th)?(?:,?\s+(\d{4}))?\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                // Month names are looked up by their first three letters, so 'sept' is sep.
                int mo = Months[m.Groups[1].Value[..3].ToLowerInvariant()];
                int day = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                int year = m.Groups[3].Success ? int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) : today.Year;
                DateTime? d = MakeDate(year, mo, day);
                if (d == null) continue;
                // With no year given, a month and day earlier than today rolls to next year; an
                // explicit year is kept even if past.
                if (!m.Groups[3].Success && d < today) { d = MakeDate(year + 1, mo, day); if (d == null) continue; }

                cands.Add(new DateHit(m.Index, m.Index + m.Length, d.Value));
            }
    
            // Month comes first (m/d); a two-digit year y becomes 2000 + y, and impossible values
            // such as month 13 are dropped by MakeDate.
            foreach (Match m in Regex.Matches(s, @"\b(\d{1,2})/(\d{1,2})(?:/(\d{2}|\d{4}))?\b"))
            {
                int mo = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) - 1, day = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                int year = m.Groups[3].Success ? (m.Groups[3].Value.Length == 2 ? 2000 + int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) : int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture)) : today.Year;
                DateTime? d = MakeDate(year, mo, day);
                if (d == null) continue;
                if (!m.Groups[3].Success && d < today) { d = MakeDate(year + 1, mo, day); if (d == null) continue; }

                cands.Add(new DateHit(m.Index, m.Index + m.Length, d.Value));
            }
    
            // Year-month-day with one- or two-digit month and day; never rolled forward.
            foreach (Match m in Regex.Matches(s, @"\b(\d{4})-(\d{1,2})-(\d{1,2})\b"))
            {
                var d = MakeDate(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) - 1, int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture));
                if (d != null) cands.Add(new DateHit(m.Index, m.Index + m.Length, d.Value));
            }

            return cands;
        }
    
        /// <summary>
        /// Collapses whitespace, then removes edge junk until nothing changes, because one removal
        /// can expose another: 'Dinner - at' becomes 'Dinner -' and then 'Dinner'. With
        /// endedOnDate, a trailing 'for' or 'by' is also removed each round.
        /// </summary>
        static string CleanTitle(string? s, bool endedOnDate = false)
        {
            string t = ExtraSpace().Replace(s ?? "", " ").Trim();
            string? p = null;
            while (t != p)
            {
                p = t;
                t = EdgeJunk().Replace(t, "").Trim();
                if (endedOnDate) t = DateLeadIn().Replace(t, "").Trim();
            }
            return t;
        }
    
        /// <summary>
        /// A segment that opens with a comma; Emit pulls it back against the previous word.
        /// </summary>
        [GeneratedRegex(@"^\s*,")] private static partial Regex LeadingComma();
        /// <summary>
        /// A tail of only whitespace and . ! ?; an empty tail matches too.
        /// </summary>
        [GeneratedRegex(@"^[\s.!?]*$")] private static partial Regex OnlyTerminators();
        /// <summary>
        /// A trailing 'for' or 'by' left behind once a date or time at the end is removed.
        /// </summary>
        [GeneratedRegex(@"\s+(?:for|by)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
        private static partial Regex DateLeadIn();
    
        /// <summary>
        /// The bare name may contain dots between segments, as in '&gt;work.reports'; a quoted name
        /// cannot span lines.
        /// </summary>
        [GeneratedRegex(@"(^|\s)>(?:""([^""\n]*)""|([\p{L}\p{N}_-]+(?:\.[\p{L}\p{N}_-]+)*))")]
        private static partial Regex ListRe();
        [GeneratedRegex(@"(^|\s)#([\p{L}\p{N}_-]+)")] private static partial Regex TagRe();
        [GeneratedRegex(@"[-_]+$")] private static partial Regex TrailingNameJunk();
        [GeneratedRegex(@"\p{L}")] private static partial Regex LetterRe();
        /// <summary>
        /// Trigger words: remind (me), reminder(s), notify (me) and alert (me).
        /// </summary>
        [GeneratedRegex(@"\b(?:remind(?:\s+me)?|reminders?|notify(?:\s+me)?|alert(?:\s+me)?)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
        private static partial Regex TrigRe();
        [GeneratedRegex(@"^\s*(?:(\d+|an\b|a\b)\s*(minutes|minute|mins|min|hours|hour|hrs|hr|days|day|weeks|week|wks|wk|m|h|d|w)\b|on[\s-]?time\b)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
        private static partial Regex TermRe();
        [GeneratedRegex(@"^an?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)] private static partial Regex AnRe();
        [GeneratedRegex(@"\s+")] private static partial Regex ExtraSpace();
        /// <summary>
        /// Strips leading or trailing runs of - , @ : and a standalone 'at' or 'on' at either edge.
        /// </summary>
        [GeneratedRegex(@"^(?:[-,@:]+|(?:at|on)\b)\s*|\s*(?:[-,@:]+|\b(?:at|on))$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
        private static partial Regex EdgeJunk();
        /// <summary>
        /// MaxOffsetMinutes is 365 × 1440; ReminderMax caps both the parsed lead list and the built
        /// reminder list.
        /// </summary>
        const int MaxTagNameLen = 60, MaxOffsetMinutes = 525600, ReminderMax = 5;

        /// <summary>
        /// Title reconstruction: remove recognised token ranges from
        /// <paramref name="text"/>, bridging each removed span with a space,
        /// dropping leading commas, and — when only terminators follow the
        /// last removed token — deleting that tail (and, if that token is a
        /// date/time/deadline token, a dangling 'for'/'by' before it).
        /// </summary>
        public static string StripTokens(string text, IReadOnlyList<TaskToken> tokens,
            IEnumerable<string> omitKinds)
        {
            var kinds = new HashSet<string>(omitKinds, StringComparer.Ordinal);
            // Only tokens of the requested kinds are removed; the text of any other token stays in
            // the title.
            var sorted = tokens.Where(t => kinds.Contains(t.Kind)).OrderBy(t => t.Start).ToList();

            var sb = new StringBuilder();
            int cursor = 0;
            // When the next segment opens with a comma, trailing whitespace already in the builder
            // is cut and the segment's leading space trimmed, so 'Buy milk tomorrow, then go'
            // becomes 'Buy milk, then go' instead of 'Buy milk , then go'.
            string Emit(string seg)
            {
                if (LeadingComma().IsMatch(seg))
                {
                    int j = sb.Length;
                    while (j > 0 && char.IsWhiteSpace(sb[j - 1])) j--;
                    sb.Length = j;
                    seg = seg.TrimStart();
                }
                return seg;
            }
            foreach (var t in sorted)
            {
                sb.Append(Emit(text[cursor..t.Start]));
                // Each removed token is bridged by one space so the words around it stay apart;
                // CleanTitle later collapses doubled spaces.
                sb.Append(' ');
                cursor = t.End;
            }

            string tail = text[cursor..];
            var last = sorted.Count > 0 ? sorted[^1] : null;
            // A tail of only whitespace and terminators after the last removed token is dropped;
            // an empty tail also counts.
            bool endedOnDate = last is not null && OnlyTerminators().IsMatch(tail);
            if (endedOnDate) tail = "";
            sb.Append(Emit(tail));
            string cleaned = sb.ToString();
            // Only when that last token is a date, time or deadline is a dangling lead-in removed:
            // 'Pay rent by friday.' becomes 'Pay rent'.
            return CleanTitle(cleaned, endedOnDate && last!.Kind is "date" or "time" or "deadline");
        }

        /// <summary>
        /// Fixed reminder specs for the given lead minutes and a due value: a
        /// datetime due (contains 'T') gives offset reminders; a date-only due
        /// keeps only whole-day leads, as day reminders at 09:00. Leads outside
        /// 0..525600 are dropped; the result is deduped and capped at 5, and
        /// empty when there is no due value or no lead.
        /// </summary>
        public static IReadOnlyList<TaskReminder> RemindersForDue(
            IReadOnlyList<int> reminderMinutes, string? dueDate)
        {
            if (string.IsNullOrEmpty(dueDate) || reminderMinutes.Count == 0) return Array.Empty<TaskReminder>();
            // In ParseImpl's dueAt, a 'T' appears only when a due time was found.
            bool dateTime = dueDate.Contains('T', StringComparison.Ordinal);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var kept = new List<TaskReminder>();
            foreach (int n in reminderMinutes)
            {
                if (n < 0 || n > MaxOffsetMinutes) continue;
                TaskReminder r;
                if (dateTime)
                    r = new TaskReminder("offset", n, 0, "");
                else
                {
                    if (n % 1440 != 0) continue; // partial-day leads dropped for date-only dues
                    // Example: with a date-only due, leads [60, 1440, 2880] give day entries with
                    // Days 1 and 2 at 09:00, and the 60-minute lead is dropped.
                    r = new TaskReminder("day", 0, n / 1440, "09:00");
                }
                // Keys differ by kind, so an offset entry and a day entry never collide.
                string key = r.Type == "day" ? $"d{r.Days}@{r.Time}" : $"m{r.Minutes}";
                if (seen.Add(key))
                {
                    kept.Add(r);
                    if (kept.Count == ReminderMax) break;
                }
            }
            return kept;
        }

        /// <summary>Serialize reminder specs as a JSON array in canonical
        /// order (see <see cref="CanonicalReminders"/>). Empty list = no
        /// reminders ("").</summary>
        public static string SerializeReminders(IEnumerable<TaskReminder> arr)
        {
            // Because entries pass through CanonicalReminders first, the same day and offset
            // entries in any order or with repeats serialize to the same string.
            var capped = CanonicalReminders(arr);
            if (capped.Count == 0) return "";
            // Day entries carry days and time, offset entries only minutes; the JSON is built by
            // string formatting.
            var items = capped.Select(r => r.Type == "day"
                ? $"{{\"type\":\"day\",\"days\":{r.Days},\"time\":\"{r.Time}\"}}"
                : $"{{\"type\":\"offset\",\"minutes\":{r.Minutes}}}");
            return "[" + string.Join(",", items) + "]";
        }

        /// <summary>Canonical reminder form: deduped, offset entries sort
        /// BEFORE day entries; offset entries ascend by minutes, day entries
        /// ascend by days, then by time descending ('09:00' before
        /// '08:00').</summary>
        public static List<TaskReminder> CanonicalReminders(IEnumerable<TaskReminder> arr)
        {
            var list = new List<TaskReminder>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var r in arr)
            {
                string key = r.Type == "day" ? $"d{r.Days}@{r.Time}" : $"m{r.Minutes}";
                // The first occurrence of each key is kept.
                if (seen.Add(key)) list.Add(r);
            }
            // Deduplication removes every pair of day or offset entries this comparer would rank
            // equal, so the unstable List.Sort gives one order whatever the input order.
            list.Sort((a, b) =>
            {
                if (a.Type != b.Type) return a.Type == "offset" ? -1 : 1;
                if (a.Type == "offset") return a.Minutes.CompareTo(b.Minutes);
                int c = a.Days.CompareTo(b.Days);
                return c != 0 ? c : string.CompareOrdinal(b.Time, a.Time);
            });
            return list;
        }
    }
}
