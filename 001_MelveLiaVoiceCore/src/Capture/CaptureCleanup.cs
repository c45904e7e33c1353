using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.Text;

namespace MelveLia.Voice.Core.Capture;

/// <summary>
/// The capture final-text pass: dictionary-correct + remove fillers + capitalize, then drop
/// a single trailing period. Explicitly NOT the full dictation pipeline — no AI rewrite, no
/// auto-punctuate, no spoken "new line"/"period" commands, and no "send it".
/// Port of "captureCleanup" in voice-spike/voice.mjs.
/// </summary>
public static class CaptureCleanup
{
    public static string Apply(string raw, IReadOnlyList<DictionaryEntry>? dictionary = null)
    {
        var config = new VoiceConfig
        {
            RemoveFillers = true,
            AutoPunctuate = false,
            SpokenCommands = false,
            SpokenSendIt = false,
            LocalPolish = false,
            LocalAiRewrite = false,
        };
        // Snippets are passed as an empty list so that capture text is never expanded. A null raw
        // value is treated as empty.
        var text = TranscriptPost.Apply(raw ?? "", config, dictionary, Array.Empty<SnippetEntry>()).Text.Trim();
        // Only one trailing period is removed. An ellipsis "..." becomes "..".
        if (text.EndsWith('.')) text = text[..^1].TrimEnd();
        if (text.Length == 0) return text;
        // Only the first character is upper-cased, and it is done after the period is removed so
        // that a title ending in "." still gets capitalised.
        return char.ToUpperInvariant(text[0]) + text[1..];
    }
}
