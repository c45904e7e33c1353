/*
 * Rewrites spoken numbers in recognized text as digits and leaves every other word as it was.
 * Apply splits the text on whitespace, and Parse folds runs of number words into Item objects. A
 * fixed sequence of passes then edits that one shared list in place: it merges decimals, clock
 * times, years and digit ids, sets rewrite flags, formats money and percent, and finally evens out
 * flags between neighbouring numbers. Merged composites become text items printed verbatim, while
 * number items print as digits only when flagged. When nothing was merged or flagged, the input
 * string is returned untouched.
 */
using System.Globalization;
using System.Text;

namespace MelveLia.Voice.Core.Text;

/// <summary>
/// Rewrites spoken numbers in recognized speech to digits: clock times, years, decimals, money,
/// percentages, digit-by-digit ids, and whole numbers of 13 and up that stand alone or close a
/// sentence. Paths and e-mail addresses are left unchanged.
/// </summary>
public static class SpokenNumber
{
    /// <summary>
    /// True when the token, once its surrounding punctuation is stripped, is a number word, a digit
    /// string of one to four digits, or "hundred"; "oh" counts here with no check of its
    /// neighbours.
    /// </summary>
    internal static bool IsNumberWord(string token)
    {
        SplitAffix(token, out _, out var core, out _);
        return TryParseCore(core, out _, out _, out _) || IsWord(core, "hundred");
    }

    public static string Apply(string text)
    {
        // Null or empty input comes back as given.
        if (string.IsNullOrEmpty(text))
            return text;
        // Text that SpokenPath or SpokenEmail recognizes returns before any tokenizing, so spoken
        // numbers inside it are not converted.
        if (SpokenPath.LooksLikePath(text) || SpokenEmail.LooksLikeEmail(text))
            return text;

        // A null separator array splits on any whitespace and empty entries are dropped, so
        // whitespace-only text gives no parts and is returned below.
        var parts = text.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return text;

        // Order matters because every pass reads the list the previous one left: clocks and years
        // merge before digit ids, so "two five pm" becomes "2:05 PM" rather than the id 25; ids
        // join before MarkRewrites so a joined id already carries Force; ConvertWholeNumbers runs
        // last so it sees every flag.
        var items = Parse(parts);
        MergeDecimals(items);
        MergeClockTimes(items);
        MergeSpokenClockAfterPreposition(items);
        MergeYears(items);
        ConcatenateDigitIds(items);
        MarkRewrites(items);
        MarkThroughPairs(items);
        FormatMoneyAndPercent(items);
        ConvertWholeNumbers(items);

        // The item count differs from the part count whenever a merge happened, and a flagged
        // number that is not already digits prints differently; with neither, the original string
        // keeps its exact spacing.
        if (!NeedsRender(items, parts.Length))
            return text;

        // Output joins items with single spaces, so tabs or repeated spaces in the input collapse
        // once anything changes.
        var pieces = new List<string>(items.Count);
        foreach (var it in items)
            pieces.Add(Render(it));
        return string.Join(" ", pieces);
    }

    // ── Parsing ─────────────────────────────────────────────────

    private static List<Item> Parse(string[] parts)
    {
        // Each position starts either a number item that may consume several parts (eaten) or one
        // text item, so every part lands in exactly one item.
        var items = new List<Item>(parts.Length);
        for (int i = 0; i < parts.Length; )
        {
            if (TryTakeNumber(parts, i, out var num, out var eaten))
            {
                items.Add(num!);
                i += eaten;
            }
            else
            {
                items.Add(Item.Text(parts[i]));
                i++;
            }
        }
        return items;
    }

    /// <summary>
    /// The default allows a "hundred" suffix; TryAttachHundred calls back with it off so the
    /// remainder cannot carry a second "hundred".
    /// </summary>
    private static bool TryTakeNumber(string[] parts, int i, out Item? num, out int eaten)
        => TryTakeNumber(parts, i, allowHundred: true, out num, out eaten);

    /// <summary>
    /// One spoken numeral, optionally with a trailing separated ones part ("twenty five") and an
    /// optional " hundred" suffix ("four hundred and seventeen").
    /// </summary>
    private static bool TryTakeNumber(string[] parts, int i, bool allowHundred, out Item? num, out int eaten)
    {
        num = null;
        eaten = 0;
        // Lead and trail hold wrap punctuation such as "(" or "," so it can be put back around the
        // digits when rendered.
        SplitAffix(parts[i], out var lead, out var core, out var trail);

        // "oh" is zero ("oh seven"), but alone it's the letter O, not 0.
        if (IsWord(core, "oh") && !IsOhBetweenDigits(parts, i))
            return false;

        // Force marks forms converted whatever the context (hyphenated or glued), and already
        // marks a token written in digits.
        if (!TryParseCore(core, out var value, out var force, out var already))
            return false;

        // Only a plain tens word with no punctuation after it, or a trailing "-", may take a
        // following ones word; the pair can still take "hundred", so "twenty five hundred" gives
        // 25 × 100 = 2500.
        if (!force && !already && Tens.ContainsKey(core) && CanAttachOnes(trail)
            && TryTakeTrailingOnes(parts, i, trail, lead, value, out num, out eaten))
        {
            TryAttachHundred(parts, i, allowHundred, ref num, ref eaten);
            return true;
        }

        // Any other numeral is a one-part item; a following "hundred" may still widen it, so "four
        // hundred" spans two parts with value 400.
        num = Item.Number(new[] { parts[i] }, value, force, already, lead, trail);
        eaten = 1;
        TryAttachHundred(parts, i, allowHundred, ref num, ref eaten);
        return true;
    }

    /// <summary>"number two oh seven", "point oh five" — zero after a numeral before another digit.</summary>
    private static bool IsOhBetweenDigits(string[] parts, int i)
    {
        // An "oh" at the start or end of the text lacks a neighbour on one side and stays a word.
        if (i == 0 || i + 1 >= parts.Length)
            return false;
        SplitAffix(parts[i], out var pl, out var core, out var pt);
        SplitAffix(parts[i - 1], out _, out var prev, out var prevTrail);
        SplitAffix(parts[i + 1], out var nl, out var next, out _);
        // Punctuation on the "oh", after the previous token or before the next one puts the digits
        // in separate phrases, so "oh" is kept as a word.
        if (pl.Length > 0 || pt.Length > 0 || prevTrail.Length > 0 || nl.Length > 0)
            return false;
        // In "two oh seven" the previous token parses and "seven" is a ones word, so "oh" becomes
        // 0; the next token may be another "oh", as in "one oh oh five".
        return TryParseCore(prev, out _, out _, out _)
            && (IsWord(next, "oh") || TryParseOnesPlace(next, out _));
    }

    private static void TryAttachHundred(string[] parts, int i, bool allowHundred, ref Item? num, ref int eaten)
    {
        if (!allowHundred)
            return;
        // j points at the part right after the numeral just taken, where "hundred" must stand.
        int j = i + eaten;
        if (j >= parts.Length || !IsWord(parts[j], "hundred"))
            return;
        j++;
        // Skip "and" after hundred: "four hundred and seventeen" → 417.
        int rest = j;
        // rest was taken just past "hundred", so an "and" with no number after it is given back as
        // text.
        if (j < parts.Length && IsWord(parts[j], "and"))
            j++;
        // Example "four hundred and seventeen": 4 × 100 = 400, "and" is skipped, seventeen adds 17
        // over four parts, giving 417.
        int value = num!.Value * 100;
        if (j < parts.Length && TryTakeNumber(parts, j, allowHundred: false, out var rest2, out var eaten2))
        {
            value += rest2!.Value;
            j += eaten2;
        }
        else
            j = rest; // no remainder: "and" stays as text
        // The trail comes from the last part consumed, so "seventeen," keeps its comma after the
        // digits.
        SplitAffix(parts[j - 1], out _, out _, out var trail);
        // The whole span is forced, so a "hundred" phrase is converted wherever it appears.
        num = Item.Number(parts[i..j], value, force: true, already: false, lead: num.Lead, trail: trail);
        eaten = j - i;
    }

    /// <summary>"twenty" + "five" → 25; a lone "-" token may sit between them.</summary>
    private static bool TryTakeTrailingOnes(string[] parts, int i, string trail, string lead, int tens,
        out Item? num, out int eaten)
    {
        num = null;
        eaten = 0;
        // A tens word at the end of the text has nothing to attach.
        if (i + 1 >= parts.Length)
            return false;
        int j = i + 1;
        // A standalone "-" token ("twenty - five") is skipped and kept among the item's tokens; a
        // part must follow it.
        if (IsHyphenToken(parts[j]))
        {
            if (i + 2 >= parts.Length)
                return false;
            j = i + 2;
        }
        else if (trail.Length > 0 && trail != "-")
            return false; // "twenty." stands alone
        // The ones word must be 1 to 9 with no leading punctuation, so "twenty zero" and "twenty
        // (five" stay apart.
        SplitAffix(parts[j], out var l2, out var core2, out var trail2);
        if (l2.Length > 0 || !TryParseOnesPlace(core2, out var ones))
            return false;
        // Tokens run from the tens word through the ones word, so "twenty" "-" "five" gives 20 + 5
        // = 25 over three parts and an unflagged render repeats the words.
        num = Item.Number(parts[i..(j + 1)], tens + ones, force: true, already: false, lead: lead, trail: trail2);
        eaten = j - i + 1;
        return true;
    }

    // ── Core token value ────────────────────────────────────────

    private static bool TryParseCore(string core, out int value, out bool force, out bool already)
    {
        value = 0;
        force = false;
        already = false;
        // An all-punctuation token leaves an empty core and is not a number.
        if (core.Length == 0)
            return false;

        // written hyphenation: "twenty-five", "ninety-nine"
        int dash = core.IndexOf('-');
        // Exactly one inner dash with text on both sides; SplitAffix has already removed dashes at
        // the ends, and a hyphenated word that is not tens plus ones 1–9 is rejected at once.
        if (dash > 0 && dash < core.Length - 1 && core.IndexOf('-', dash + 1) < 0)
        {
            var left = core[..dash];
            var right = core[(dash + 1)..];
            if (Tens.TryGetValue(left, out var tens) && TryParseOnesPlace(right, out var ones))
            {
                value = tens + ones;
                force = true; // "twenty-five" is never a sentence fragment worth keeping as words
                return true;
            }
            return false;
        }

        // ASR glue: "twenty5" → 25, "one3" → 13
        foreach (var word in TensLongest)
            if (core.Length == word.Length + 1 && core.StartsWith(word, StringComparison.OrdinalIgnoreCase)
                && TryParseOnesPlace(core[word.Length..], out var ones))
            {
                // A tens word plus one digit adds: "twenty5" → 20 + 5 = 25; the length test leaves
                // room for one character, and only a digit 1–9 can fill it.
                value = Tens[word] + ones;
                force = true;
                return true;
            }
        // OnesGlue leaves out "zero" and "oh", so "zero5" is not a number.
        foreach (var word in OnesGlue)
            if (core.Length == word.Length + 1 && core.StartsWith(word, StringComparison.OrdinalIgnoreCase)
                && TryParseOnesPlace(core[word.Length..], out var ones))
            {
                // A ones word plus a digit reads as two digits: "one3" → 1 × 10 + 3 = 13.
                value = Ones[word] * 10 + ones;
                force = true;
                return true;
            }

        // Lookups ignore case, so "Twenty" and "TWELVE" match.
        if (Tens.TryGetValue(core, out value) || Teens.TryGetValue(core, out value) || Ones.TryGetValue(core, out value))
            return true;

        // already digits, up to four
        if (core.Length is >= 1 and <= 4)
        {
            // Only strings of one to four ASCII digits reach here, so "12345" stays text.
            foreach (var c in core)
                if (!char.IsAsciiDigit(c))
                    return false;
            // A leading zero rejects the token, so "07" stays text while "0" parses.
            if (core.Length > 1 && core[0] == '0')
                return false;
            if (!int.TryParse(core, NumberStyles.None, CultureInfo.InvariantCulture, out value) || value is < 0 or > 9999)
                return false;
            // Digit tokens are flagged so Render prints them as typed rather than reformatted.
            already = true;
            return true;
        }

        return false;
    }

    private static bool TryParseOnesPlace(string core, out int ones)
    {
        ones = 0;
        // A single digit 1–9 or a ones word worth 1–9; zero and "oh" are excluded, so they cannot
        // fill the ones place after a tens word.
        if (core.Length == 1 && core[0] is >= '1' and <= '9')
        {
            ones = core[0] - '0';
            return true;
        }
        return Ones.TryGetValue(core, out ones) && ones is >= 1 and <= 9;
    }

    /// <summary>
    /// Nothing after the tens word, or only a dash as in "twenty-" before a separate "five".
    /// </summary>
    private static bool CanAttachOnes(string trail) => trail.Length == 0 || trail == "-";

    // ── Rewrite rules ───────────────────────────────────────────

    private static void MarkRewrites(List<Item> items)
    {
        // A bare number of 13 or more alone on a line is rewritten.
        if (items.Count == 1 && items[0].IsNumber && items[0].Value >= 13)
            items[0].Rewrite = true;

        // Besides forced items, a number of 13 or more qualifies when it closes or follows a
        // sentence and has no unbroken number neighbour.
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i].Force)
                items[i].Rewrite = true;

            // 13 and up when it closes or follows a sentence and stands apart from other numbers.
            if (items[i].IsNumber
                && items[i].Value >= 13
                && IsSentenceNumber(items, i)
                && !InNumberPair(items, i))
                items[i].Rewrite = true;
        }

        // A list of numbers joined by "and"/"or"/commas: convert it all when it holds a forced or
        // 13+ member, or when it is three or more numbers long.
        int i2 = 0;
        // A run starts at a number and grows while the text between numbers is an accepted
        // connector; scanning resumes after the run's last member, so each number is in one run.
        while (i2 < items.Count)
        {
            if (!items[i2].IsNumber) { i2++; continue; }
            var run = new List<int> { i2 };
            // After each accepted member the for increment moves j one past it, and the inner loop
            // skips text to the next number, leaving midStart..j as the gap.
            for (int j = i2 + 1; j < items.Count; j++)
            {
                int midStart = j;
                for (; j < items.Count && !items[j].IsNumber; j++) { }
                // Example "three, four and five": 3 carries ",", so 4 joins, "and" links 5, and
                // the three-member run is flagged.
                if (j >= items.Count || !IsListConnector(items[run[^1]], items, midStart, j, items[j]))
                    break;
                run.Add(j);
            }
            if (ShouldRewriteRun(items, run))
                foreach (int k in run) items[k].Rewrite = true;
            i2 = run[^1] + 1;
        }
    }

    /// <summary>
    /// Two adjacent numbers with no break mark between them form a pair, and a paired number is
    /// left to the list and neighbour rules.
    /// </summary>
    private static bool InNumberPair(List<Item> items, int i)
        => (i > 0 && items[i - 1].IsNumber && !BreaksRun(items[i - 1], items[i]))
           || (i + 1 < items.Count && items[i + 1].IsNumber && !BreaksRun(items[i], items[i + 1]));

    /// <summary>True when the number closes a sentence or follows one ("…, sixteen.", "Done. Sixteen").</summary>
    private static bool IsSentenceNumber(List<Item> items, int i)
    {
        // The number's own trail, as in "sixteen." or "sixteen?".
        if (HasSentenceStop(items[i].Trail))
            return true;
        // Otherwise the previous item must close a sentence, as in "Done. Sixteen".
        return i > 0 && ItemEndsSentence(items[i - 1]);
    }

    private static bool ItemEndsSentence(Item it)
    {
        if (HasSentenceStop(it.Trail))
            return true;
        // Text items keep punctuation inside Token and have an empty Trail, so their last
        // character is tested; "5:30 PM." from a clock merge also counts.
        if (it.IsNumber || string.IsNullOrEmpty(it.Token))
            return false;
        char last = it.Token[^1];
        return last is '.' or '!' or '?';
    }

    private static bool HasSentenceStop(string trail)
    {
        foreach (var c in trail)
            if (c is '.' or '!' or '?')
                return true;
        return false;
    }

    private static bool ShouldRewriteRun(List<Item> items, List<int> run)
    {
        // One number is no list; two or more qualify when any member is forced or 13 and up, and
        // otherwise only at three or more, so "one, two, three" becomes "1, 2, 3" but "one and
        // two" stays as words.
        if (run.Count < 2)
            return false;
        foreach (int k in run)
            if (items[k].Force || items[k].Value >= 13)
                return true;
        return run.Count >= 3;
    }

    private static bool IsListConnector(Item prev, List<Item> items, int midStart, int midEnd, Item next)
    {
        // Numbers directly next to each other link only through a comma or semicolon stuck to one
        // of them, as in "four, five".
        if (midStart == midEnd)
            return HasComma(prev.Trail) || HasComma(next.Lead);
        // Otherwise the gap must be one "and"/"or", one stand-alone comma token, or a comma token
        // then "and"/"or"; any other wording ends the list.
        if (midEnd - midStart == 1 && IsAndOr(items[midStart].Token))
            return true;
        if (midEnd - midStart == 1 && IsCommaToken(items[midStart].Token))
            return true;
        return midEnd - midStart == 2
            && IsCommaToken(items[midStart].Token)
            && IsAndOr(items[midStart + 1].Token);
    }

    private static bool IsAndOr(string token)
    {
        // Punctuation around the word is ignored, so "and," still links.
        var core = BareCore(token);
        return core.Equals("and", StringComparison.OrdinalIgnoreCase)
            || core.Equals("or", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsCommaToken(string token)
    {
        // Only a bare comma or semicolon token, or a pair of them, counts.
        var t = token.Trim();
        return t is "," or ";" or ",;" or ";,";
    }

    private static bool HasComma(string affix) =>
        affix.IndexOf(',') >= 0 || affix.IndexOf(';') >= 0;

    private static bool IsHyphenToken(string token) => token.Trim() == "-";

    // ── Output ──────────────────────────────────────────────────

    private static string Render(Item it)
    {
        // A flagged spoken number prints Lead + digits + Trail, e.g. "(twenty five," → "(25,";
        // digit tokens and unflagged numbers print their original tokens joined by spaces.
        if (it.IsNumber && it.Rewrite && !it.AlreadyDigits)
            return it.Lead + it.Value.ToString(CultureInfo.InvariantCulture) + it.Trail;
        return it.IsNumber ? string.Join(" ", it.Tokens) : it.Token;
    }

    // ── Tokens ──────────────────────────────────────────────────

    private static string BareCore(string token)
    {
        SplitAffix(token, out _, out var core, out _);
        return core;
    }

    private static void SplitAffix(string token, out string lead, out string core, out string trail)
    {
        // Punctuation is trimmed from both ends only, so "p.m." has core "p.m" and trail "."; a
        // token of punctuation alone puts everything in lead and leaves core and trail empty.
        int s = 0, e = token.Length;
        while (s < e && IsWrapPunct(token[s]))
            s++;
        while (e > s && IsWrapPunct(token[e - 1]))
            e--;
        lead = token[..s];
        core = token[s..e];
        trail = token[e..];
    }

    /// <summary>
    /// The apostrophe and '#' are included, so "#5" splits into lead "#" and core "5".
    /// </summary>
    private static bool IsWrapPunct(char c) =>
        c is '!' or '"' or '#' or '\'' or '(' or ')' or ',' or '-' or '.' or ':' or ';' or '?' or '[' or ']';

    private static bool NeedsRender(List<Item> items, int partCount)
    {
        if (items.Count != partCount)
            return true;
        // Digit items print the same whether flagged or not, so their flag alone does not force a
        // rebuild.
        foreach (var it in items)
            if (it.Rewrite && !it.AlreadyDigits)
                return true;
        return false;
    }

    // ── Composites: clocks, years, digits ──────────────────────

    private static void MergeClockTimes(List<Item> items)
    {
        // Each position tries three patterns in turn; the first match replaces its items with one
        // text item and the index moves past it.
        for (int i = 0; i < items.Count; )
        {
            // Two plain numbers + "pm" → one "6:30 PM" item (emitted verbatim).
            if (i + 1 < items.Count && items[i].IsNumber && items[i + 1].IsNumber
                && !BreaksRun(items[i], items[i + 1])
                && TryReadMeridiem(items, i + 2, out int t, out string m)
                && items[i].Value is >= 0 and <= 23 && items[i + 1].Value is >= 0 and <= 59)
            {
                // Example "six thirty p m.": 6 and 30 plus a two-token meridiem (t = 2) give "6:30
                // PM", and the "." of "m." comes through WithTrail; four items become one.
                var text = WithTrail(FormatClock(items[i].Value, items[i + 1].Value, m), items[i + 1 + t].Token);
                items.RemoveRange(i, 2 + t);
                items.Insert(i, Item.Text(text));
                i++;
                continue;
            }
            // Compact clock + meridiem: "530 PM" → "5:30 PM".
            if (items[i].IsNumber
                && TryReadMeridiem(items, i + 1, out int tclock, out string clockM)
                && TryAsCompactClock(items[i].Value, out int clockH, out int clockMin))
            {
                // One number holds both parts, e.g. "530 PM" or "five hundred thirty pm" (530) →
                // "5:30 PM".
                var text = WithTrail(FormatClock(clockH, clockMin, clockM), items[i + tclock].Token);
                items.RemoveRange(i, 1 + tclock);
                items.Insert(i, Item.Text(text));
                i++;
                continue;
            }
            // Hour + meridiem: "4 PM".
            if (items[i].IsNumber && items[i].Value is >= 1 and <= 12
                && TryReadMeridiem(items, i + 1, out int thm, out string hm))
            {
                // A lone hour 1–12, "four pm" → "4 PM"; other values that are no compact clock
                // leave the meridiem as text.
                var text = WithTrail(FormatHour(items[i].Value, hm), items[i + thm].Token);
                items.RemoveRange(i, 1 + thm);
                items.Insert(i, Item.Text(text));
            }
            i++;
        }
    }

    /// <summary>530 / 621 → 5:30 / 6:21 when the result is a plausible clock.</summary>
    private static bool TryAsCompactClock(int value, out int hour, out int minute)
    {
        hour = 0;
        minute = 0;
        // Only 100–1259 can split: 1230 → 12:30 passes, while 175 (1:75) and 1300 fail.
        if (value is < 100 or > 1259)
            return false;
        hour = value / 100;
        minute = value % 100;
        return hour is >= 1 and <= 12 && minute is >= 0 and <= 59;
    }

    /// <summary>
    /// Minutes pad to two digits, so 5 and 5 give "5:05 PM"; the hour is neither padded nor
    /// changed.
    /// </summary>
    private static string FormatClock(int hour, int minute, string meridiem) =>
        hour.ToString(CultureInfo.InvariantCulture) + ":" + minute.ToString("00", CultureInfo.InvariantCulture) + " " + meridiem;

    private static string FormatHour(int hour, string meridiem) =>
        hour.ToString(CultureInfo.InvariantCulture) + " " + meridiem;

    /// <summary>Preserve clause punctuation on a clock that absorbed its meridiem ("…3 PM,").</summary>
    private static string WithTrail(string text, string token)
    {
        // Only a single clause mark is copied; a multi-character trail such as ".," is dropped.
        SplitAffix(token, out _, out var core, out var trail);
        if (trail is "," or ";" or "?" or "!")
            return text + trail;
        // A "." is copied only when the core has no dot, so "p.m." loses its final dot while "pm."
        // keeps it.
        if (trail is "." && !core.Contains('.'))
            return text + trail;
        return text;
    }

    private static void ConcatenateDigitIds(List<Item> items)
    {
        for (int i = 0; i < items.Count; )
        {
            if (!items[i].IsNumber)
            {
                i++;
                continue;
            }
            // j extends over the longest run of numbers with no break mark between neighbours.
            int j = i;
            while (j + 1 < items.Count && items[j + 1].IsNumber && !BreaksRun(items[j], items[j + 1]))
                j++;
            int n = j - i + 1;
            // Example "two five three nine" → 2539; a run that cannot be joined is skipped whole
            // and stays separate for later passes.
            if (n >= 2 && TryBuildConcatValue(items, i, n, out int value))
            {
                // A joined id is forced, so it renders as digits even when small; a run that
                // starts with zero is not joined, so "zero seven" stays as spoken.
                var item = Item.Number(CollectTokens(items, i, n), value, force: true, already: false,
                    items[i].Lead, items[j].Trail);
                items.RemoveRange(i, n);
                items.Insert(i, item);
                i++;
            }
            else
                i = j + 1;
        }
    }

    /// <summary>
    /// Only punctuation touching the gap counts: the left item's trail and the right item's lead; a
    /// dash is no break.
    /// </summary>
    private static bool BreaksRun(Item left, Item right) =>
        left.Trail.IndexOfAny(RunBreaks) >= 0 || right.Lead.IndexOfAny(RunBreaks) >= 0;

    /// <summary>"at five thirty" → the whole phrase becomes the digits ("5:30") before the number rewrite.</summary>
    private static void MergeSpokenClockAfterPreposition(List<Item> items)
    {
        // t is the hour's index and t − 1 the word before it; a word ending in a break mark cuts
        // the phrase.
        for (int t = 1; t + 1 < items.Count; t++)
        {
            var prep = items[t - 1];
            if (prep.IsNumber || HasBreak(prep.Token))
                continue;
            var prepCore = BareCore(prep.Token);
            // The word must be a time preposition, or a connector after earlier clock-like text,
            // so "at 5:30 or six fifteen" turns the second time into 6:15.
            bool timeContext = TimePrepositions.Contains(prepCore)
                || (ClockFollowers.Contains(prepCore) && HasClockBefore(items, t - 1));
            if (!timeContext)
                continue;
            var a = items[t];
            var b = items[t + 1];
            // The hour must be 1–12; "thirteen thirty" after "at" is left to other passes.
            if (!a.IsNumber || !b.IsNumber || a.Value is < 1 or > 12)
                continue;
            if (BreaksRun(a, b))
                continue;

            // "five thirty" → 5:30; "five oh five" → 5:05.
            int minutes;
            int consumed;
            Item merged;
            // A minute of 10–59 takes two items: "at five thirty" → 5:30.
            if (b.Value is >= 10 and <= 59)
            {
                minutes = b.Value;
                consumed = 2;
                merged = b;
            }
            else if (b.Value == 0 && t + 2 < items.Count && items[t + 2].IsNumber
                     && items[t + 2].Value is >= 1 and <= 9 && !BreaksRun(b, items[t + 2]))
            {
                // Zero then a digit 1–9 takes three items: "six oh five" → 6:05.
                minutes = items[t + 2].Value;
                consumed = 3;
                merged = items[t + 2];
            }
            else
                continue;

            // In "at one fifteen three" the 3 would be stranded, so the whole phrase is left
            // alone.
            if (t + consumed < items.Count && items[t + consumed].IsNumber
                && !BreaksRun(merged, items[t + consumed]))
                continue; // more numbers follow — leave them to the rewrite rules

            // The hour's lead and the last minute item's trail wrap the clock: "(six fifteen," →
            // "(6:15,".
            var text = a.Lead + a.Value.ToString(CultureInfo.InvariantCulture)
                + ":" + minutes.ToString("00", CultureInfo.InvariantCulture) + merged.Trail;
            // The list shrinks by consumed − 1 items, and the loop re-reads Count each time.
            items.RemoveRange(t, consumed);
            items.Insert(t, Item.Text(text));
        }
    }

    private static bool HasClockBefore(List<Item> items, int end)
    {
        for (int k = 0; k < end; k++)
        {
            var t = items[k].Token;
            // Clock-like means a text item beginning with a digit, with ":" after its first
            // character and at least four characters, such as "5:30".
            if (!items[k].IsNumber && t.IndexOf(':') > 0
                && t.Length >= 4 && char.IsAsciiDigit(t[0]))
                return true;
        }
        return false;
    }

    private static void MergeDecimals(List<Item> items)
    {
        for (int start = 0; start + 2 < items.Count; start++)
        {
            // A decimal starts at a number with no trailing punctuation, so "one, point five" is
            // not merged.
            if (!items[start].IsNumber || items[start].Trail.Length > 0)
                continue;
            int i = start;
            string value = items[start].Value.ToString(CultureInfo.InvariantCulture);
            int segments = 0;
            // The exact token "point" with no punctuation must sit between; each further "point"
            // extends the value, so "one point two point three" gives "1.2.3".
            while (i + 2 < items.Count
                && !items[i + 1].IsNumber && items[i + 1].Token.Equals("point", StringComparison.OrdinalIgnoreCase)
                && TryDecimalSegment(items, i + 2, out var segment, out int last))
            {
                value += "." + segment;
                segments++;
                i = last;
                // A segment ending in punctuation closes the number and gives the merged text its
                // trail.
                if (items[i].Trail.Length > 0)
                    break;
            }
            if (segments == 0)
                continue;
            // Example "three point one four." → "3.14."; the whole span becomes one text item.
            var text = items[start].Lead + value + items[i].Trail;
            items.RemoveRange(start, i - start + 1);
            items.Insert(start, Item.Text(text));
        }
    }

    private static bool TryDecimalSegment(List<Item> items, int start, out string segment, out int last)
    {
        segment = "";
        last = start;
        // single digits glue into one segment: "point two five" → ".25"
        if (TryDecimalDigit(items, start, out var first))
        {
            // Digits and "oh" glue while the current item has no trailing punctuation: "point two
            // five" → "25", "point oh five" → "05".
            var sb = new StringBuilder().Append(first);
            while (items[last].Trail.Length == 0 && last + 1 < items.Count
                && TryDecimalDigit(items, last + 1, out char d))
            {
                sb.Append(d);
                last++;
            }
            segment = sb.ToString();
            return true;
        }
        // "point twenty five" → "point 25"; a bare number may carry a trailing comma ("…point five, …")
        var item = items[start];
        // Otherwise one number 0–99 with no leading punctuation is the segment: "point twenty
        // five" → "25".
        if (!item.IsNumber || item.Value is < 0 or > 99 || item.Lead.Length > 0)
            return false;
        segment = item.Value.ToString(CultureInfo.InvariantCulture);
        return true;
    }

    private static bool TryDecimalDigit(List<Item> items, int k, out char digit)
    {
        digit = '0';
        var item = items[k];
        // Leading punctuation stops the decimal at this item.
        if (item.Lead.Length > 0)
            return false;
        if (item.IsNumber)
        {
            // A two-word number such as "twenty five" is not a digit here and is left to the 0–99
            // path.
            if (item.Tokens.Length != 1 || item.Value is < 0 or > 9)
                return false;
            digit = (char)('0' + item.Value);
            return true;
        }
        // "point oh five" → "point 05"; "oh" alone (a zero in the decimal part)
        if (!item.Token.Equals("oh", StringComparison.OrdinalIgnoreCase))
            return false;
        // The text "oh" counts as zero only when a one-token digit 0–9 follows, so a trailing
        // "point oh" is not merged.
        return k + 1 < items.Count && items[k + 1].IsNumber
            && items[k + 1].Lead.Length == 0 && items[k + 1].Tokens.Length == 1
            && items[k + 1].Value is >= 0 and <= 9;
    }

    private static void MergeYears(List<Item> items)
    {
        for (int i = 0; i + 1 < items.Count; i++)
        {
            var a = items[i];
            // The first part must be a spoken 13–20 not typed as digits, so 10–12 never start a
            // year.
            if (!a.IsNumber || a.AlreadyDigits || a.Value is < 13 or > 20)
                continue;
            if (BreaksRun(a, items[i + 1]) || !items[i + 1].IsNumber)
                continue;
            var b = items[i + 1];
            Item item;
            int consumed;
            // "nineteen ninety" → 19 × 100 + 90 = 1990; "twenty twenty four" arrives as 20 and 24
            // and gives 2024.
            if (b.Value is >= 10 and <= 99)
            {
                int suffix = b.Value;
                consumed = i + 1;
                // Another unbroken number after the year leaves this position unmerged.
                if (consumed + 1 >= items.Count || !items[consumed + 1].IsNumber
                    || BreaksRun(b, items[consumed + 1]))
                {
                    item = Item.Number(CollectTokens(items, i, consumed - i + 1), a.Value * 100 + suffix,
                        force: true, already: false, a.Lead, items[consumed].Trail);
                }
                else
                    continue;
            }
            else if (b.Value == 0 && i + 2 < items.Count && items[i + 2].IsNumber
                && items[i + 2].Value is >= 1 and <= 9 && !BreaksRun(b, items[i + 2]))
            {
                // "twenty oh five" → 20, 0, 5 → 2005, with "oh" already read as zero between
                // digits.
                int suffix = items[i + 2].Value;
                consumed = i + 2;
                if (consumed + 1 >= items.Count || !items[consumed + 1].IsNumber
                    || BreaksRun(items[consumed], items[consumed + 1]))
                {
                    item = Item.Number(CollectTokens(items, i, consumed - i + 1), a.Value * 100 + suffix,
                        force: true, already: false, a.Lead, items[consumed].Trail);
                }
                else
                    continue;
            }
            else
                continue;
            // The year replaces two or three items with one forced number whose tokens keep the
            // spoken words.
            items.RemoveRange(i, consumed - i + 1);
            items.Insert(i, item);
        }
    }

    private static void FormatMoneyAndPercent(List<Item> items)
    {
        for (int i = 0; i + 1 < items.Count; i++)
        {
            var num = items[i];
            // A number with no trailing punctuation followed by a text unit; a number next would
            // be part of a different pattern.
            if (!num.IsNumber || num.Trail.Length > 0 || items[i + 1].IsNumber)
                continue;
            var unit = BareCore(items[i + 1].Token);
            SplitAffix(items[i + 1].Token, out var uLead, out _, out var uTrail);
            if (uLead.Length > 0)
                continue;

            // "fifteen percent." → "15%."; the value is used whether or not the number was
            // flagged.
            if (unit.Equals("percent", StringComparison.OrdinalIgnoreCase))
            {
                items.RemoveRange(i, 2);
                items.Insert(i, Item.Text(num.Lead + num.Value.ToString(CultureInfo.InvariantCulture) + "%" + uTrail));
            }
            else if (unit.Equals("dollars", StringComparison.OrdinalIgnoreCase)
                     || unit.Equals("dollar", StringComparison.OrdinalIgnoreCase)
                     || unit.Equals("bucks", StringComparison.OrdinalIgnoreCase))
            {
                // Amounts of 1000 or more get invariant thousands separators: 2500 → "$2,500".
                var text = "$" + num.Value.ToString(num.Value >= 1000 ? "#,0" : "0", CultureInfo.InvariantCulture);
                int end = 2; // number + unit
                var trail = uTrail;
                // Cents are read only when the unit has no trailing punctuation and the next item
                // is a number.
                if (uTrail.Length == 0 && i + 2 < items.Count && items[i + 2].IsNumber)
                {
                    int cents = items[i + 2].Value;
                    // Cents must be 1–99 with no leading punctuation.
                    if (cents is >= 1 and <= 99 && items[i + 2].Lead.Length == 0)
                    {
                        // another number follows — do not guess cents vs follow-on
                        if (i + 3 >= items.Count || !items[i + 3].IsNumber)
                        {
                            // "five dollars twenty" → "$5.20", taking the cents number's trail.
                            text += "." + cents.ToString("00", CultureInfo.InvariantCulture);
                            trail = items[i + 2].Trail;
                            end = 3;
                            // A "cents" word is absorbed only when the cents number has no
                            // trailing punctuation: "five dollars twenty cents." → "$5.20.".
                            if (trail.Length == 0 && i + 3 < items.Count && IsWord(items[i + 3].Token, "cents"))
                            {
                                SplitAffix(items[i + 3].Token, out _, out _, out trail);
                                end = 4;
                            }
                        }
                    }
                }
                items.RemoveRange(i, end);
                // The number's lead precedes "$": "(five dollars)" → "($5)".
                items.Insert(i, Item.Text(num.Lead + text + trail));
            }
        }
    }

    /// <summary>"one three" / "one one": effective rewrite inside a run flips rewrite on all (no asymmetric
    /// digit id in one clause).</summary>
    private static void ConvertWholeNumbers(List<Item> items)
    {
        // Flags only turn on, so the loop ends; repeating until a pass changes nothing lets a flag
        // spread both ways along a chain of numbers.
        bool changed = true;
        while (changed)
        {
            changed = false;
            for (int i = 0; i + 1 < items.Count; i++)
            {
                var a = items[i];
                var b = items[i + 1];
                if (!a.IsNumber || !b.IsNumber || BreaksRun(a, b))
                    continue;
                // A number is on when it will show digits, flagged or typed; disagreeing unbroken
                // neighbours both end on, so "twenty-five eleven" gives "25 11".
                bool aOn = a.Rewrite || a.AlreadyDigits;
                bool bOn = b.Rewrite || b.AlreadyDigits;
                if (aOn == bOn)
                    continue;
                if (!aOn)
                    a.Rewrite = true;
                else
                    b.Rewrite = true;
                changed = true;
            }
        }
    }

    /// <summary>
    /// True when the token's last character is a break mark, as in "at,".
    /// </summary>
    private static bool HasBreak(string token) =>
        token.Length > 0 && Array.IndexOf(RunBreaks, token[^1]) >= 0;

    private static bool TryBuildConcatValue(List<Item> items, int start, int n, out int value)
    {
        value = 0;
        bool singleDigits = true;
        for (int k = 0; k < n; k++)
        {
            // Any member outside 0–9 rules out the one-by-one join.
            int v = items[start + k].Value;
            if (v is < 0 or > 9)
                singleDigits = false;
        }

        // Digits spoken one by one ("two five three nine") join into one id.
        if (singleDigits)
            return TryJoinValues(items, start, n, out value);

        // A digit followed by a two-digit number: "one thirteen" → 113.
        if (n != 2)
            return false;
        int left = items[start].Value;
        int right = items[start + 1].Value;
        if (left is < 1 or > 9 || right is < 10 or > 99)
            return false;
        // A digit before 10, 20, 30, 40 or 50 reads as a clock and is refused, so "five thirty"
        // stays two numbers; "one thirteen" → 113 and "one sixty" → 160 join.
        if (left is >= 1 and <= 12 && right is >= 0 and <= 59 && right % 10 == 0)
            return false; // clock glue like "five thirty" — not "one thirteen"
        return TryJoinValues(items, start, n, out value);
    }

    private static bool TryJoinValues(List<Item> items, int start, int n, out int value)
    {
        value = 0;
        // Each value adds its decimal text, so 1 and 13 give "113".
        var seq = "";
        for (int k = 0; k < n; k++)
            seq += items[start + k].Value.ToString(CultureInfo.InvariantCulture);
        // Values are joined as text then parsed; a leading zero would vanish in the int, so such an
        // id is left unmerged, and an overlong id fails int parsing and is left unmerged.
        if (seq.Length > 1 && seq[0] == '0')
            return false;
        return int.TryParse(seq, NumberStyles.None, CultureInfo.InvariantCulture, out value);
    }

    private static string[] CollectTokens(List<Item> items, int start, int n)
    {
        // Number items give back their spoken tokens and text items their Token, so an unflagged
        // merged item repeats the original words.
        var list = new List<string>();
        for (int k = 0; k < n; k++)
        {
            var it = items[start + k];
            if (it.IsNumber && it.Tokens.Length > 0)
                list.AddRange(it.Tokens);
            else
                list.Add(it.Token);
        }
        return list.ToArray();
    }

    private static void MarkThroughPairs(List<Item> items)
    {
        // "five through nine" flags both ends to read "5 through 9"; only one "through" word
        // between counts, its punctuation ignored.
        for (int i = 0; i + 2 < items.Count; i++)
            if (items[i].IsNumber && items[i + 2].IsNumber && IsWord(items[i + 1].Token, "through"))
                items[i].Rewrite = items[i + 2].Rewrite = true;
    }

    private static bool IsWord(string token, string word)
    {
        // Surrounding punctuation and case are ignored.
        SplitAffix(token, out _, out var core, out _);
        return core.Equals(word, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads an optional meridiem at <paramref name="i"/>: a single token ("PM", "pm.") or a
    /// two-token streaming split ("P" + "M.").
    /// </summary>
    private static bool TryReadMeridiem(List<Item> items, int i, out int eaten, out string meridiem)
    {
        eaten = 0;
        meridiem = "";
        // The slot must exist and be text; "PM", "pm." and "p.m." all reduce to "pm".
        if (i >= items.Count || items[i].IsNumber)
            return false;
        if (TryNormalizeMeridiem(items[i].Token, out meridiem))
        {
            eaten = 1;
            return true;
        }
        if (i + 1 >= items.Count || items[i + 1].IsNumber)
            return false;
        // For a split meridiem the first token must reduce to "a" or "p" and the second to "m".
        var first = MeridiemLetters(items[i].Token);
        if (MeridiemLetters(items[i + 1].Token) != "m" || first is not ("a" or "p"))
            return false;
        eaten = 2;
        meridiem = first == "p" ? "PM" : "AM";
        return true;
    }

    private static bool TryNormalizeMeridiem(string token, out string meridiem)
    {
        meridiem = "";
        // Only "am" and "pm" match, returned in upper case.
        var letters = MeridiemLetters(token);
        if (letters == "am")
        {
            meridiem = "AM";
            return true;
        }
        if (letters == "pm")
        {
            meridiem = "PM";
            return true;
        }
        return false;
    }

    private static string MeridiemLetters(string token)
    {
        SplitAffix(token, out _, out var core, out _);
        // Dots anywhere are removed and case is lowered, so "P.M." gives "pm".
        return core.Replace(".", "").ToLowerInvariant();
    }

    // ── Lexicon ─────────────────────────────────────────────────

    private static readonly Dictionary<string, int> Ones = new(StringComparer.OrdinalIgnoreCase)
    {
        ["zero"] = 0, ["oh"] = 0, ["one"] = 1, ["two"] = 2, ["three"] = 3, ["four"] = 4, ["five"] = 5,
        ["six"] = 6, ["seven"] = 7, ["eight"] = 8, ["nine"] = 9,
    };
    /// <summary>
    /// Teens match only as whole words and do not take a following ones word or glued digit.
    /// </summary>
    private static readonly Dictionary<string, int> Teens = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ten"] = 10, ["eleven"] = 11, ["twelve"] = 12, ["thirteen"] = 13, ["fourteen"] = 14,
        ["fifteen"] = 15, ["sixteen"] = 16, ["seventeen"] = 17, ["eighteen"] = 18, ["nineteen"] = 19,
    };
    /// <summary>
    /// Tens words head spoken tens plus ones, hyphenated forms and glued digits.
    /// </summary>
    private static readonly Dictionary<string, int> Tens = new(StringComparer.OrdinalIgnoreCase)
    {
        ["twenty"] = 20, ["thirty"] = 30, ["forty"] = 40, ["fifty"] = 50,
        ["sixty"] = 60, ["seventy"] = 70, ["eighty"] = 80, ["ninety"] = 90,
    };

    /// <summary>
    /// Words after which two numbers may be read as a clock in MergeSpokenClockAfterPreposition.
    /// </summary>
    private static readonly HashSet<string> TimePrepositions = new(StringComparer.OrdinalIgnoreCase)
    {
        "at", "by", "until", "till", "around", "before", "after", "from", "for",
    };

    /// <summary>Words that carry an earlier clock on to the next one ("at 5:30 or six fifteen").</summary>
    private static readonly HashSet<string> ClockFollowers = new(StringComparer.OrdinalIgnoreCase)
    {
        "not", "or", "and", "to", "then",
    };

    /// <summary>
    /// Key arrays cached for the glue scan in TryParseCore.
    /// </summary>
    private static readonly string[] TensLongest = Tens.Keys.OrderByDescending(w => w.Length).ToArray();
    private static readonly string[] OnesGlue = Ones.Keys.Where(w => w != "zero" && w != "oh")
        .OrderByDescending(w => w.Length).ToArray();

    /// <summary>
    /// Marks that put neighbouring numbers in separate phrases; BreaksRun and HasBreak both use
    /// them.
    /// </summary>
    private static readonly char[] RunBreaks = { ',', ';', '.', '!', '?', ':' };

    /// <summary>
    /// Mutable entry shared by all passes: a text item holds only Token, while a number item holds
    /// Tokens, Value, Lead and Trail with an empty Token.
    /// </summary>
    private sealed class Item
    {
        public bool IsNumber;
        public int Value;
        /// <summary>
        /// Set for forms converted whatever the context; Number copies it into Rewrite when
        /// created.
        /// </summary>
        public bool Force;
        /// <summary>
        /// Set for tokens typed as digits, which Render prints as given.
        /// </summary>
        public bool AlreadyDigits;
        /// <summary>
        /// Decides whether Render prints digits for a spoken number.
        /// </summary>
        public bool Rewrite;
        public string Token = "";
        /// <summary>
        /// The original parts covered, including a stray "-" or "and".
        /// </summary>
        public string[] Tokens = Array.Empty<string>();
        /// <summary>
        /// Punctuation before the first part and after the last, restored around rendered digits.
        /// </summary>
        public string Lead = "";
        public string Trail = "";

        public static Item Text(string token) => new() { Token = token };

        public static Item Number(string[] tokens, int value, bool force, bool already, string lead, string trail) =>
            new()
            {
                IsNumber = true,
                Tokens = tokens,
                Value = value,
                Force = force,
                AlreadyDigits = already,
                Rewrite = force,
                Lead = lead,
                Trail = trail,
            };
    }
}
