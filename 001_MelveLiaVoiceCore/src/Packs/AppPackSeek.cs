using System;
using System.Collections.Generic;

namespace MelveLia.Voice.Core.Packs;

/// <summary>
/// A skip or rewind of a number of seconds, minutes or hours, spoken as an offset from the
/// playhead rather than a place name. Every other pack command names the one thing it
/// does; this is the one that measures, and the measure has to be spoken.
/// <example> Eg. <c>potplayer skip ahead 2 minutes</c>, the player named and its offset.
/// Invalid: a take that does not name the player, or that names no unit. </example>
/// </summary>
public static class AppPackSeek
{
    /// <summary>
    /// Twelve hours. Longer distances are clamped to it, so the offset never overflows.
    /// </summary>
    public const int MaxMs = 43_200_000;

    /// <summary>
    /// The seek a whole take asks for against a named app, or null. A zero offset is no
    /// seek, so it stays silent instead of acting.
    /// </summary>
    public static AppPackMatch? TryMatch(string take, AppPack pack)
    {
        // A seek that parses to zero never reaches the player. The sign picks the command, and the
        // signed offset travels with it, so SeekBack carries a negative count.
        if (!TryParseDelta(take, out var ms) || ms == 0) return null;
        var command = ms < 0 ? AppPackCatalog.SeekBack : AppPackCatalog.SeekForward;
        return new AppPackMatch(pack.Id, pack.Label, command, ms);
    }

    /// <summary>
    /// The signed millisecond offset a take asks for, sign the direction. The player's
    /// name is stripped first, then the verb, then the duration.
    /// <example> Eg. <c>potplayer skip ahead 2 minutes</c> is +120000 and
    /// <c>pot player rewind 5 seconds</c> is -5000. Invalid:
    /// <c>backup</c> (a verb needs a duration after it), <c>skip 30</c> (it needs a unit),
    /// and anything after the duration, because "seek ahead 10 seconds and read section
    /// two" is two requests and guessing which one was meant is how these go wrong.
    /// </example> </summary>
    public static bool TryParseDelta(string take, out int deltaMs)
    {
        // Zero on every failing path, so a caller that ignores the result still never seeks.
        deltaMs = 0;
        if (string.IsNullOrWhiteSpace(take)) return false;
        // The player name is addressing, not part of the distance, and a take that only
        // names the player is never a seek.
        if (!TryStripPlayer(take, out var rest)) return false;
        // Verbs are tried in table order and the first prefix that fits decides the take. A
        // fitting verb whose duration fails ends the parse there, and no shorter verb is tried.
        foreach (var (verb, sign) in Verbs)
        {
            var prefix = verb + " ";
            if (!rest.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            // The duration must fill everything after the verb. "skip ahead 2 minutes please"
            // therefore fails, because "please" is no unit.
            if (!TryParseDuration(rest[prefix.Length..].Trim(), out var ms) || ms <= 0) return false;
            // The largest count is 999 hours, 3,596,400,000 ms, which overflows int. Only counts
            // up to 596 hours fit, and of those everything above 12 hours lands on MaxMs.
            if (ms > MaxMs) ms = MaxMs;
            deltaMs = sign * ms;
            return true;
        }
        return false;
    }

    /// <summary>
    /// PotPlayer, either spelling, at the start or the end of the take. The take must name
    /// it and say something besides.
    /// </summary>
    private static bool TryStripPlayer(string take, out string rest)
    {
        // At most one name is stripped from each end, so "potplayer skip 5 seconds potplayer"
        // still parses, as "skip 5 seconds".
        rest = take.Trim();
        var named = false;
        if (rest.StartsWith("pot player ", StringComparison.OrdinalIgnoreCase))
        {
            rest = rest["pot player ".Length..].Trim();
            named = true;
        }
        else if (rest.StartsWith("potplayer ", StringComparison.OrdinalIgnoreCase))
        {
            rest = rest["potplayer ".Length..].Trim();
            named = true;
        }
        // The end is checked after the start has been stripped. That makes "pot player" alone
        // fail: the start match needs a trailing space, the end match a leading one, and rest
        // comes out empty either way.
        if (rest.EndsWith(" pot player", StringComparison.OrdinalIgnoreCase))
        {
            rest = rest[..^" pot player".Length].Trim();
            named = true;
        }
        else if (rest.EndsWith(" potplayer", StringComparison.OrdinalIgnoreCase))
        {
            rest = rest[..^" potplayer".Length].Trim();
            named = true;
        }
        // A take that names the player and nothing else is refused here, before any verb is tried.
        return named && rest.Length > 0;
    }

    /// <summary>Longer verbs first, so "skip back" is not read as "skip" and a duration of "back".</summary>
    private static readonly (string word, int sign)[] Verbs =
    [
        ("skip back", -1),
        ("go back", -1),
        ("skip ahead", 1),
        ("skip forward", 1),
        ("fast forward", 1),
        ("fast-forward", 1),
        ("rewind", -1),
        ("forward", 1),
        ("skip", 1),
        ("back", -1)
    ];

    /// <summary>Every way a unit is spoken, in milliseconds each. Longest first.</summary>
    private static readonly (string word, int ms)[] Units =
    [
        ("seconds", 1000), ("second", 1000), ("secs", 1000), ("sec", 1000),
        ("minutes", 60_000), ("minute", 60_000), ("mins", 60_000), ("min", 60_000),
        ("hours", 3_600_000), ("hour", 3_600_000), ("hrs", 3_600_000), ("hr", 3_600_000)
    ];

    /// <summary>
    /// One "a" is here because "skip a minute" is how people say it, and nothing else in
    /// a take this short can mean one.
    /// </summary>
    private static readonly Dictionary<string, int> Ones = new(StringComparer.OrdinalIgnoreCase)
    {
        ["a"] = 1, ["an"] = 1, ["one"] = 1, ["two"] = 2, ["three"] = 3, ["four"] = 4,
        ["five"] = 5, ["six"] = 6, ["seven"] = 7, ["eight"] = 8, ["nine"] = 9, ["zero"] = 0
    };

    private static readonly Dictionary<string, int> Teens = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ten"] = 10, ["eleven"] = 11, ["twelve"] = 12, ["thirteen"] = 13, ["fourteen"] = 14,
        ["fifteen"] = 15, ["sixteen"] = 16, ["seventeen"] = 17, ["eighteen"] = 18, ["nineteen"] = 19
    };

    private static readonly Dictionary<string, int> Tens = new(StringComparer.OrdinalIgnoreCase)
    {
        ["twenty"] = 20, ["thirty"] = 30, ["forty"] = 40, ["fifty"] = 50,
        ["sixty"] = 60, ["seventy"] = 70, ["eighty"] = 80, ["ninety"] = 90
    };

    private static bool TryParseDuration(string text, out int ms)
    {
        ms = 0;
        // Hyphens become spaces so "twenty-five" splits into two words. "fast-forward" never gets
        // here, because the verb was stripped first.
        var rest = (text ?? "").Trim().Replace('-', ' ');
        if (rest.Length == 0) return false;
        foreach (var (word, unitMs) in Units)
        {
            // Units are checked longest first, so "minutes" is tried before "min". A bare unit
            // word such as "minute" leaves an empty count, which fails: "a minute" is needed.
            if (!rest.EndsWith(" " + word, StringComparison.OrdinalIgnoreCase)
                && !rest.Equals(word, StringComparison.OrdinalIgnoreCase)) continue;
            var count = rest.Equals(word, StringComparison.OrdinalIgnoreCase)
                ? ""
                : rest[..^word.Length].Trim();
            // Zero, from "zero" or "0", is refused here as well as in TryMatch.
            if (!TryParseCount(count, out var value) || value <= 0) return false;
            ms = value * unitMs;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Digits, a word, or a small two-word count. "Two minutes ten" is plausible speech
    /// and still no count it was spoken as; refusing it leaves a pack that stays silent,
    /// which is the same outcome a fail-safe always aims at.
    /// </summary>
    private static bool TryParseCount(string text, out int count)
    {
        count = 0;
        var value = (text ?? "").Trim();
        if (value.Length == 0) return false;
        // Digits run from 1 to 999. "0" and "1000" fall through to the word lookup, which does not
        // know them, so they fail.
        if (int.TryParse(value, out count) && count > 0 && count <= 999) return true;
        var words = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A single word reaches at most 90. Anything from 91 up must be spoken as tens plus ones
        // or as digits.
        if (words.Length == 1) return LookupWord(words[0], out count) && count > 0;
        // Only tens followed by a ones word from 1 to 9 are accepted: "twenty five" gives 25.
        // "twenty a" also gives 21, because "a" maps to 1.
        if (words.Length == 2
            && Tens.TryGetValue(words[0], out var tens)
            && Ones.TryGetValue(words[1], out var ones) && ones > 0 && ones < 10)
        {
            count = tens + ones;
            return true;
        }
        return false;
    }

    private static bool LookupWord(string word, out int value)
    {
        if (Ones.TryGetValue(word, out value)) return true;
        if (Teens.TryGetValue(word, out value)) return true;
        return Tens.TryGetValue(word, out value);
    }
}
