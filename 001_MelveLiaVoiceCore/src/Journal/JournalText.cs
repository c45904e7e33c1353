using System.Text.RegularExpressions;
using MelveLia.Voice.Core.Wake;

namespace MelveLia.Voice.Core.Journal;

/// <param name="Text">What to write. Empty when there is nothing to write.</param>
/// <param name="NeverMind">True when the audio was a walk-away, so there was not an empty entry — there was no
/// entry at all.</param>
public readonly record struct JournalTextResult(string Text, bool NeverMind)
{
    /// <summary>
    /// Empty covers both an unusable transcript and a never-mind; NeverMind tells them apart.
    /// </summary>
    public bool IsEmpty => Text.Length == 0;
}

/// <summary>
/// What Voice writes into the note, cleaned up, so a script shows the words.
///
/// Cleaning tidies and removes; it does not reword.
/// </summary>
public static partial class JournalText
{
    /// <summary>The wake word at the start of the audio, with an optional greeting before it. It opens
    /// the entry and is never written.</summary>
    [GeneratedRegex(@"^\W*(?:(?:hey|hay|hi|a|okay|ok)[\s,.!-]+)?(?:journal|journals)\b[\s,.!?:;-]*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LeadingWake();

    /// <summary>A stray tail of the wake word or a single filler left right after it.</summary>
    [GeneratedRegex(@"^\W*(?:nal|uh|um)\b[\s,.]*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LeadingTail();

    /// <summary>
    /// Drops control characters, folds lines, strips the wake word and a leading filler, and capitalises the
    /// first letter. The rest of the transcript is what was actually said and stays as it is.
    /// </summary>
    public static JournalTextResult Clean(string transcript)
    {
        // Newlines survive the control-character filter only so they can become spaces, which
        // folds lines into one.
        var t = new string((transcript ?? "").Where(c => !char.IsControl(c) || c == '\n').ToArray())
            .Replace('\n', ' ').Trim();
        // A bare "Journal." opens an entry; the wake word is not part of it.
        t = LeadingWake().Replace(t, "", 1).Trim();
        // Runs after the wake word, so "journal, um, ..." and a clipped "...nal" both lose their
        // leftover.
        t = LeadingTail().Replace(t, "", 1).Trim();
        // "Never mind." means no entry, not an entry with those words in it. Kept as its own answer so it is
        // never written, and MelveLia is told.
        if (TowerQuestion.IsNeverMind(t)) return new JournalTextResult("", NeverMind: true);
        // Whisper's own empty answer, which it likes on silence and on a laugh. Not "empty words plus a period".
        if (!t.Any(char.IsLetterOrDigit)) return new JournalTextResult("", NeverMind: false);
        if (t.Length > 0 && char.IsLower(t[0])) t = char.ToUpperInvariant(t[0]) + t[1..];
        return new JournalTextResult(t, NeverMind: false);
    }
}
