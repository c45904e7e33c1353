using System.Text.RegularExpressions;

namespace MelveLia.Voice.Core.Wake;

/// <summary>
/// Takes the leading "hey voice" off a transcript, so everything after it is the message.
/// </summary>
public static partial class HeyVoiceText
{
    // The greeting is optional, and "hay", "hi", "a", "okay" and "ok" count as one, since a
    // recognizer hears "hey" as any of them.
    //
    // "Voices" is not a typo for "Voice": recognizers mishear the closing consonant.
    [GeneratedRegex(@"^\W*(?:(?:hey|hay|hi|a|okay|ok)[\s,.!-]+)?(?:voice|voices)\b[\s,.!?:;-]*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LeadingWake();

    public static string Clean(string transcript)
    {
        // Only the first match is removed. A null transcript is treated as empty.
        var cleaned = LeadingWake().Replace((transcript ?? "").Trim(), "", 1).Trim();

        // A cancelled prompt, or one with nothing but punctuation left, yields no message.
        if (TowerQuestion.IsNeverMind(cleaned) || !cleaned.Any(char.IsLetterOrDigit))
        {
            return "";
        }

        // Only the first letter is raised. Capitals elsewhere in the sentence are left as the
        // recognizer wrote them.
        return char.IsLower(cleaned[0])
            ? char.ToUpperInvariant(cleaned[0]) + cleaned[1..]
            : cleaned;
    }
}
