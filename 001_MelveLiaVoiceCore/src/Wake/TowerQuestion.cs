using System.Text.RegularExpressions;

namespace MelveLia.Voice.Core.Wake;

/// <param name="Text">The question to send. Empty when there is none.</param>
/// <param name="NeverMind">True when the user called the question off, as opposed to saying nothing usable.</param>
public readonly record struct TowerQuestionText(string Text, bool NeverMind)
{
    public bool IsEmpty => Text.Length == 0;
}

/// <summary>
/// The words of a "Hey Tower" take: the wake phrase comes off the front, a "never mind" calls it
/// off, and the rest is sent as said.
/// </summary>
public static partial class TowerQuestion
{
    // The greeting is optional after a wake (the spotter heard it), and recognizers hear "hey" as
    // "hay", "hi", "a", "okay" or "ok" and "Tower" as "Towers".
    [GeneratedRegex(@"^\W*(?:(?:hey|hay|hi|a|okay|ok)[\s,.!-]+)?(?:tower|towers)\b[\s,.!?:;-]*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LeadingWake();

    // In dictation only the full phrase counts: "Tower" alone may start any sentence.
    [GeneratedRegex(@"^\W*(?:hey|hay|hi|okay|ok)[\s,.!-]+(?:tower|towers)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex WakePhrase();

    [GeneratedRegex(@"^\W*(?:oh[\s,]+)?(?:never\s*mind|forget\s+it|cancel(?:\s+that)?)(?:[\s,]+(?:that|it))?\W*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex NeverMindWords();

    /// <summary>True when a dictated take opens with "Hey Tower", which the wake word would have caught hands-free.</summary>
    public static bool StartsWithWakePhrase(string transcript) => WakePhrase().IsMatch(transcript ?? "");

    /// <summary>True when the whole of what was said calls the take off ("never mind", "forget it", "cancel").</summary>
    public static bool IsNeverMind(string text) => NeverMindWords().IsMatch(text ?? "");

    public static TowerQuestionText Clean(string transcript)
    {
        // Lines fold into one: the question goes out as one line.
        var t = new string((transcript ?? "").Where(c => !char.IsControl(c) || c == '\n').ToArray())
            .Replace('\n', ' ').Trim();
        t = LeadingWake().Replace(t, "", 1).Trim();
        if (IsNeverMind(t)) return new TowerQuestionText("", NeverMind: true);
        if (!t.Any(char.IsLetterOrDigit)) return new TowerQuestionText("", NeverMind: false);
        if (char.IsLower(t[0])) t = char.ToUpperInvariant(t[0]) + t[1..];
        return new TowerQuestionText(t, NeverMind: false);
    }
}
