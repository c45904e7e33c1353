/*
 * Decides, with regular expressions and word lists only, whether dictated text needs a rewrite,
 * and normalizes spoken correction cues in text that passes through unchanged. Reason runs its
 * checks in a fixed order and returns the label of the first one that fires; NeedsRewrite only
 * tests that label for null. IsSlotCorrection is shared by Reason and MarkCorrections, so a cue
 * such as "No" after a finished sentence counts as a correction only when the words after it fill
 * the same slot as the words before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MelveLia.Voice.Core.Text;

/// <summary>Pure local rewrite gate: no model, no generation.</summary>
public static partial class LocalRewriteGate
{
    /// <summary>Normalize a pass-through back to the model's clean encoding:
    /// ", no," after a finished clause ("on Thursday. No, Friday.").</summary>
    public static string MarkCorrections(string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;
        // The first pass adds a comma after a capitalized cue that follows a sentence end and
        // precedes a capital or digit, so "on Thursday. No Friday." becomes "on Thursday. No,
        // Friday.".
        text = CueWithoutComma().Replace(text, "$1,");
        // The second pass handles cues the first pass skipped. "Meet on Thursday. No sorry
        // Friday." has a cue of "No sorry" with no comma, Thursday and Friday are both
        // capitalized, so it becomes "Meet on Thursday. No, sorry, Friday.". Cues that are not
        // slot corrections, or already carry a comma, are kept as matched.
        return SentenceCue().Replace(text, m =>
            !IsSlotCorrection(m) || m.Groups["comma"].Value.Length > 0
                ? m.Value
                : Regex.Replace(m.Groups["cue"].Value, @"^(no),?\s+", "$1, ", RegexOptions.IgnoreCase) + ",");
    }

    [GeneratedRegex(@"(?<=[\p{L}\d%][.!]\s+)(No|Sorry|Actually|Wait)(?=\s+[\p{Lu}\d])", RegexOptions.CultureInvariant)]
    private static partial Regex CueWithoutComma();

    /// <summary>
    /// The prev group reaches back to the previous sentence end and rest runs to the next one. "no
    /// sorry" is tried before a bare "no", so the two-word cue stays whole.
    /// </summary>
    [GeneratedRegex(@"(?<=(?<prev>[^.!?]*[\p{L}\d%])[.!]\s+)(?<cue>(?i:no,?\s+(?:sorry|wait|actually)|no|sorry|actually|wait|i\s+mean))(?<comma>,?)(?=\s+(?<rest>[^.!?]+))", RegexOptions.CultureInvariant)]
    private static partial Regex SentenceCue();

    /// <summary>A clean correction names its slot: the words after the cue
    /// are of the same kind as the words before it.</summary>
    private static bool IsSlotCorrection(Match m)
    {
        var prev = SlotWord().Matches(m.Groups["prev"].Value).Select(w => w.Value).TakeLast(6).ToList();
        var rest = SlotWord().Matches(m.Groups["rest"].Value).Select(w => w.Value).Take(9).ToList();

        // Picks the longest lead-in word sequence matching the start of rest, ignoring case. It
        // must be shorter than rest, so at least one word is left after skipping it.
        var leadIn = LocalRewriteGuard.LeadIns
            .Where(l => l.Length != 0 && l.Length < rest.Count
                && l.Select((w, k) => rest[k].Equals(w, StringComparison.OrdinalIgnoreCase)).All(x => x))
            .MaxBy(l => l.Length);
        if (leadIn != null)
            rest = rest.Skip(leadIn.Length).ToList();

        if (prev.Count == 0 || rest.Count == 0)
            return false;
        // Adjacent words of one kind, such as Thursday and Friday, mark a slot correction.
        if (SameKind(prev[^1], rest[0]))
            return true;
        if (IsNumberWord(rest[0]) && prev.TakeLast(3).Any(IsNumberWord))
            return true;

        // Otherwise the first word after the cue must repeat a word before it. With no lead-in,
        // "meet at the cafe. No, at the park" finds "at" at index 1, and the following "the"
        // appears on both sides, so the result is true.
        int p = prev.FindLastIndex(w => w.Equals(rest[0], StringComparison.OrdinalIgnoreCase));
        // There is nothing to compare if the anchor is missing, if it is the last word before the
        // cue, or if rest has only one word.
        if (p < 0 || p == prev.Count - 1 || rest.Count < 2)
            return false;
        return SameKind(prev[p + 1], rest[1])
            || rest.Skip(1).Any(r => prev.Skip(p + 1).Any(w => w.Equals(r, StringComparison.OrdinalIgnoreCase)));
    }

    private static bool SameKind(string a, string b)
    {
        // SlotWord matches are never empty, so w[0] is safe. "I" is excluded so the pronoun never
        // pairs with a capitalized name.
        static bool Capital(string w) => char.IsUpper(w[0]) && w != "I";
        return (Capital(a) && Capital(b)) || (IsNumberWord(a) && IsNumberWord(b));
    }

    private static bool IsNumberWord(string w) => LocalRewriteGuard.IsNumber(w.ToLowerInvariant());

    public static bool NeedsRewrite(string text) => Reason(text) != null;

    /// <summary>Why the text needs a rewrite, or null when it can pass as-is.</summary>
    public static string? Reason(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        // Only the earliest failing check is reported, so reordering these changes the labels
        // callers see.
        if (OrphanComma().IsMatch(text))
            return "orphan-comma";
        if (StrayPunctuation().IsMatch(text))
            return "stray-punct";
        if (HasStutter(text))
            return "repeat";
        if (CutOffWord().IsMatch(text))
            return "cut-off";
        if (Filler().IsMatch(text))
            return "filler";
        if (Correction().IsMatch(text) || SentenceCue().Matches(text).Any(IsSlotCorrection))
            return "correction";
        if (Homophone().IsMatch(text))
            return "homophone";
        if (LowercaseSentence().IsMatch(text))
            return "lowercase";
        if (QuestionMismatch(text))
            return "question";
        if (RunOn().IsMatch(text))
            return "run-on";
        if (Fragment().IsMatch(text))
            return "fragment";
        if (SpokenAddress().IsMatch(text))
            return "spoken-address";
        if (SpacedPhone().IsMatch(text))
            return "phone";
        return null;
    }

    /// <summary>
    /// Flags a function word directly followed by a comma, as in "the, meeting".
    /// </summary>
    [GeneratedRegex(@"\b(?:the|a|an|to|of|in|on|at|from|for|with|about|into|is|are|was|were|be|been|am|I|we|they|he|she|should|would|could|can|will|must|my|your|our|their|his|her|and|or|but)\s*,(?=\s)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex OrphanComma();

    /// <summary>
    /// Flags leading punctuation, exactly two dots (a three-dot ellipsis passes), a space before a
    /// comma, a doubled comma, or a comma before end punctuation.
    /// </summary>
    [GeneratedRegex(@"^\s*[.,;]|(?<!\.)\.\.(?!\.)|\s,|,,|,\s*[.?!]", RegexOptions.CultureInvariant)]
    private static partial Regex StrayPunctuation();

    /// <summary>
    /// Matches a word of one to four letters cut off by a hyphen, as in "wan- want".
    /// </summary>
    [GeneratedRegex(@"\b\p{L}{1,4}-\s", RegexOptions.CultureInvariant)]
    private static partial Regex CutOffWord();

    [GeneratedRegex(@"(?<![\w-])(?:um+|uh+|er+m?|hmm+)(?![\w-])|,\s*like,|\blike,\s|\b(?:was|is|it's)\s+like\s+(?:really|literally|so|super|totally)\b|,\s*you know,|\bI mean\b|(?<!\bno),\s*no,\s|\b(?:okay|ok|and|but) so,", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Filler();

    [GeneratedRegex(@"\w,\s+(?i:sorry|actually|no wait|wait,? no)\b,?\s+\w|[\p{L}\d%][.!]\s+(?:No|Sorry|Actually|Wait)(?:\s+wait)?(?:,\s+\w|\s+[\p{Lu}\d])", RegexOptions.CultureInvariant)]
    private static partial Regex Correction();

    [GeneratedRegex(@"\b(?:its|your|their|there)\s+(?:going|coming|getting|not|been|gonna|welcome)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Homophone();

    [GeneratedRegex(@"\p{L}[.!?]\s+\p{Ll}", RegexOptions.CultureInvariant)]
    private static partial Regex LowercaseSentence();

    [GeneratedRegex(@"\b(?!(?:what|that|if|because|when|and|but|so|as|until|before|after|since|where|how|why|who|while|whether|than|or|think|hope|know|guess|said|sure|glad|sorry|wish|thought|say)\b)[a-z]+ I'(?:ll|m|ve|d)\b", RegexOptions.CultureInvariant)]
    private static partial Regex RunOn();

    [GeneratedRegex(@"\p{Ll}\.\s+Whether\b", RegexOptions.CultureInvariant)]
    private static partial Regex Fragment();

    [GeneratedRegex(@"\b[\p{L}\d-]+ dot (?:com|io|org|net|dev|app|co|ai)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SpokenAddress();

    /// <summary>
    /// Matches digits spoken as groups of three, three and four separated by comma and space.
    /// </summary>
    [GeneratedRegex(@"\b\d{3}, \d{3}, \d{4}\b", RegexOptions.CultureInvariant)]
    private static partial Regex SpacedPhone();

    /// <summary>
    /// Text after the last end mark is not matched, so a trailing unpunctuated clause escapes
    /// QuestionMismatch.
    /// </summary>
    [GeneratedRegex(@"[^.!?]+[.!?]+", RegexOptions.CultureInvariant)]
    private static partial Regex Sentence();

    [GeneratedRegex(@"^(?:can|could|would|will|are|is|do|does|did|have|has|why|what|where|when|who|whose|how|which|should|shall)\s", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex QuestionStart();

    [GeneratedRegex(@"^(?:let me know|i wonder|(?:he|she|they|i|we) asked)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex StatementStart();

    [GeneratedRegex(@"[\p{L}']+", RegexOptions.CultureInvariant)]
    private static partial Regex Word();

    [GeneratedRegex(@"[\p{L}\d']+", RegexOptions.CultureInvariant)]
    private static partial Regex SlotWord();

    internal static bool HasStutter(string text)
    {
        // Word excludes digits, so numbers neither stutter nor break a repeated run.
        var words = Word().Matches(text).Select(m => m.Value.ToLowerInvariant()).ToList();

        // a word restarted as the prefix of the next one ("prob probably")
        for (int i = 0; i + 1 < words.Count; i++)
        {
            string head = words[i];
            string next = words[i + 1];
            // "prob probably" returns true, while "the there" does not because "the" is a common
            // prefix.
            if (head.Length >= 2 && next.Length > head.Length
                && next.StartsWith(head, StringComparison.Ordinal) && !CommonPrefixes.Contains(head))
                return true;
        }

        // a run of one to three words said twice in a row
        for (int span = 1; span <= 3; span++)
        {
            for (int start = 0; start + 2 * span <= words.Count; start++)
            {
                bool same = true;
                for (int k = 0; k < span && same; k++)
                    same = words[start + k] == words[start + span + k];
                if (same && (span != 1 || !Emphatic.Contains(words[start])))
                    return true;
            }
        }
        return false;
    }

    internal static bool QuestionMismatch(string text)
    {
        foreach (Match match in Sentence().Matches(text))
        {
            string sentence = match.Value.Trim();
            // "Can you send it." and "Let me know if it works?" both count as mismatches.
            if (sentence.EndsWith('.') && QuestionStart().IsMatch(sentence))
                return true;
            if (sentence.EndsWith('?') && StatementStart().IsMatch(sentence))
                return true;
        }
        return false;
    }

    private static readonly HashSet<string> Emphatic = new(StringComparer.OrdinalIgnoreCase)
    {
        "so", "very", "really", "many", "long", "yeah", "yes", "no", "bye", "ha", "well", "now", "go",
        "come", "please", "more", "again", "far", "had", "that", "in", "wait", "okay", "ok", "hey", "oh", "blah",
    };

    private static readonly HashSet<string> CommonPrefixes = new(StringComparer.OrdinalIgnoreCase)
    {
        "a", "an", "i", "in", "on", "at", "to", "be", "we", "he", "it", "is", "so", "no", "or", "of", "us",
        "the", "for", "all", "and", "can", "not", "now", "one", "out", "see", "some", "any", "me", "my", "do",
        "as", "by", "if", "up", "her", "his", "our", "you", "she", "they", "them", "then", "there",
    };
}
