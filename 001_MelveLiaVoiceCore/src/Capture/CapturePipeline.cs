using System.Text.RegularExpressions;
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.OAuth;
using MelveLia.Voice.Core.Text;

namespace MelveLia.Voice.Core.Capture;

public static class CapturePipeline
{
    public const string DefaultCaptureHotkey = "Ctrl+Alt+Win";

    private const string CapturePrefix = "MelveLia task";

    // True when a capture must show the create panel instead of saving
    // straight through: per-task confirmation is on, the draft has no account to
    // hold a quick save, or the person asked before dictating.
    public static bool AsksFirst(CaptureDraft draft, VoiceConfig cfg, bool mustAsk)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(cfg);
        // A signed-out or lapsed draft always goes to the panel, whatever the quick-save setting.
        return mustAsk || draft.NotConnected || draft.ReconnectNeeded || !cfg.AddTasksWithoutAsking;
    }

    public static CaptureDraft Build(string raw, VoiceConfig cfg, DateTime now, IReadOnlyList<DictionaryEntry> dictionary,
        IReadOnlyList<MelveLiaListRow> lists, IReadOnlyList<MelveLiaTagRow> tags, MelveLiaSignInState signIn)
    {
        var cleaned = CaptureCleanup.Apply(raw, dictionary);
        var spoken = SpokenTaskNormalizer.Apply(cleaned, now, lists);
        // The on-time reminder flag comes from the normalizer, since the parser only sees the
        // already-rewritten text.
        var parsed = SpokenTaskNormalizer.WithOnTime(TaskPhraseParser.Parse(spoken.Text, now), spoken.RemindOnTime);
        // Walk the grammar's own tokens out of this sentence. What is left is the task.
        var titleText = CaptureTitle.From(spoken.Text, parsed);
        // Only the first character is upper-cased; the rest of the title keeps its case.
        if (titleText.Length > 0) titleText = char.ToUpperInvariant(titleText[0]) + titleText[1..];
        var draft = new CaptureDraft
        {
            Title = titleText,
            Raw = raw ?? "",
            DueDate = parsed.DueDate,
            Deadline = parsed.Deadline,
            Priority = parsed.Priority,
            Repeat = parsed.Repeat,
            TagNames = parsed.Tags.ToList(),
            ReminderMinutes = parsed.ReminderMinutes.ToList(),
            ClientId = "voice_" + Guid.NewGuid().ToString("N"),
            NotConnected = signIn == MelveLiaSignInState.Disconnected,
            ReconnectNeeded = signIn == MelveLiaSignInState.ReconnectNeeded
        };
        // With remind-at-due on, a capture with a due date also gets a reminder at
        // the due time, put first in the list.
        if (cfg.CaptureRemindAtDue && !string.IsNullOrEmpty(draft.DueDate) && !draft.ReminderMinutes.Contains(0))
        {
            // Zero minutes means at the due time, and it is inserted only when not already
            // present, so it is never duplicated.
            draft.ReminderMinutes.Insert(0, 0);
        }
        draft.RemindersJson = TaskPhraseParser.SerializeReminders(
            TaskPhraseParser.RemindersForDue(draft.ReminderMinutes, draft.DueDate));
        var unknownTags = parsed.Tags
            .Where(n => !tags.Any(t => !t.Archived && t.Name.Equals(n, StringComparison.OrdinalIgnoreCase))).ToList();
        if (unknownTags.Count > 0) draft.TagWarning = "Unknown tag stays in the title";
        var resolved = MelveLiaCatalog.ResolveTags(tags, parsed.Tags);
        draft.TagIds = resolved.Select(t => t.Id).ToList();
        draft.TagTitles = resolved.Select(t => t.Name).ToList();
        foreach (var name in unknownTags)
        {
            // An unknown tag is appended to the title unless the title already contains its name,
            // so the spoken word is not lost.
            if (!draft.Title.Contains(name, StringComparison.OrdinalIgnoreCase)) draft.Title += " " + name;
        }
        var list = MelveLiaCatalog.ResolveList(lists, parsed.List, cfg.MelveLiaDefaultList);
        if (list != null) { draft.ListId = list.Id; draft.ListTitle = list.Title; }
        else if (!string.IsNullOrWhiteSpace(cfg.MelveLiaDefaultList) && signIn == MelveLiaSignInState.Connected)
            draft.ListWarning = "Voice can't write to your default list; pick a list in Settings";
        return draft;
    }

    public static bool StartsWithCapturePrefix(string text)
    {
        var trimmed = (text ?? "").TrimStart();
        return trimmed.StartsWith(CapturePrefix, StringComparison.OrdinalIgnoreCase)
            && (trimmed.Length == CapturePrefix.Length || !char.IsLetterOrDigit(trimmed[CapturePrefix.Length]));
    }

    public static string StripCapturePrefix(string text)
    {
        var trimmed = (text ?? "").TrimStart();
        if (StartsWithCapturePrefix(trimmed)) trimmed = trimmed[CapturePrefix.Length..].TrimStart();
        return trimmed;
    }
}

// What remains once every date, time, reminder, priority, repeat, tag and list
// phrase has been taken out.
public static partial class CaptureTitle
{
    private static readonly string[] CutKinds =
    [
        "date", "time", "reminder", "priority", "repeat", "tag", "list", "deadline", "lead"
    ];

    public static string From(string text, ParsedTask parsed)
    {
        var tokens = parsed.Tokens.ToList();
        // The preposition that led a date or time ("by Friday", "at 5") would dangle
        // once the phrase is cut: "Finish it by". Take it out with the phrase it led,
        // unless another token already covers it.
        foreach (var token in parsed.Tokens.Where(t => t.Kind is "date" or "time"))
        {
            // Only the text before the token is checked, and the lead word must sit right before
            // it, with only whitespace between.
            var lead = DanglingLead().Match(text[..token.Start]);
            if (!lead.Success) continue;
            var start = lead.Groups[1].Index;
            var end = start + lead.Groups[1].Length;
            // A lead already overlapped by another token is not added again, so one span is never
            // cut twice.
            if (!tokens.Any(o => o.Start < end && o.End > start))
                tokens.Add(new TaskToken("lead", start, end, lead.Groups[1].Value));
        }
        var title = TaskPhraseParser.StripTokens(text, tokens, CutKinds);

        // Cutting every phrase leaves the sentence's own punctuation stranded
        // around the gaps. Tidy it up.
        title = StopsAcrossCut().Replace(title, "$1");
        title = SpaceBeforePunct().Replace(title, "$1");
        title = RepeatedPunct().Replace(title, "$1");
        title = CommaBeforeStop().Replace(title, "$1");
        title = EdgePunct().Replace(title, "").Trim();

        // An all-phrase sentence ("Tomorrow") has no task left over; fall back to the
        // parser's own title.
        return title.Length == 0 ? parsed.Title : title;
    }

    [GeneratedRegex(@"\b(on|at|by|to|until|till|before|for|from)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DanglingLead();

    [GeneratedRegex(@"\s+([,;:.!?])(?=\s|$)")]
    private static partial Regex SpaceBeforePunct();

    // Adjacent commas, semicolons and colons are one pause; the first one stays.
    [GeneratedRegex(@"([,;:])(?:\s*[,;:])+")]
    private static partial Regex RepeatedPunct();

    // "Call mum, at 5." minus the "at 5" leaves a comma before the stop.
    [GeneratedRegex(@"[,;:]\s*([.!?])")]
    private static partial Regex CommaBeforeStop();

    // Stops separated only by space collapse to the first: "Call Sam. At 5." minus
    // the time is "Call Sam. ." and becomes "Call Sam.".
    [GeneratedRegex(@"([.!?])(?:\s+[.!?])+")]
    private static partial Regex StopsAcrossCut();

    // Only at the edges: a leading run of spaces and separators (a full stop only
    // when no word follows it directly), and a trailing run of spaces, commas,
    // semicolons, colons and full stops. A trailing question or exclamation mark stays.
    [GeneratedRegex(@"^(?:[\s,;:!?]|\.(?!\w))+|[\s,;:.]+$")]
    private static partial Regex EdgePunct();
}
