using System.Globalization;
using System.Text;

namespace MelveLia.Voice.Core.Transcribe;

/// <summary>How a transcript looks to read: timestamps, turns and pauses already worked out.</summary>
public static class TranscriptText
{
    /// <summary>Hours only once they're needed — a three-minute note should not read 0:00:03.</summary>
    public static string Time(double seconds)
    {
        // Floor, so 59.9 s reads 0:59 rather than 1:00; negatives read as 0:00.
        var total = (long)Math.Floor(Math.Max(0, seconds));
        var hours = total / 3600;
        var minutes = (total / 60) % 60;
        var secs = total % 60;
        return hours > 0
            ? string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", hours, minutes, secs)
            : string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}", minutes, secs);
    }

    public static string Span(double seconds)
    {
        // Rounded, unlike Time: 59.6 reads "1 min". Hours drop seconds, so 3725 s reads "1 h 2
        // min".
        var total = (long)Math.Round(Math.Max(0, seconds));
        var hours = total / 3600;
        var minutes = (total / 60) % 60;
        var secs = total % 60;
        if (hours > 0) return $"{hours} h{(minutes > 0 ? $" {minutes} min" : "")}";
        if (minutes > 0) return $"{minutes} min{(secs > 0 ? $" {secs} s" : "")}";
        return $"{secs} s";
    }

    [System.Runtime.InteropServices.DllImport("shlwapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int StrFormatByteSizeEx(ulong ull, int flags, [System.Runtime.InteropServices.Out] char[] buffer, uint size);

    // Windows' own size formatting — "2.9 MB" the way Explorer shows file sizes.
    private const int TruncateUndisplayedDecimalDigits = 2; // SFBS_FLAGS_TRUNCATE_UNDISPLAYED_DECIMAL_DIGITS
    public static string Size(long bytes)
    {
        var buffer = new char[64];
        // Zero from the call is success; anything else falls back to a grouped byte count.
        if (StrFormatByteSizeEx((ulong)Math.Max(0, bytes), TruncateUndisplayedDecimalDigits, buffer, (uint)buffer.Length) is 0)
            return new string(buffer, 0, Array.IndexOf(buffer, '\0'));

        return $"{Math.Max(0, bytes).ToString("N0", CultureInfo.CurrentCulture)} bytes";
    }

    /// <summary>A pause, as it reads.</summary>
    public static string Gap(double seconds) => $"Gap, {Span(seconds)}";

    /// <summary>
    /// A Markdown reading copy: each turn gets a bold "M:SS · name" header and a pause an
    /// italic line, with the spoken text escaped so it stays plain.
    /// </summary>
    public static string Markdown(Transcript transcript, string? firstLine = null)
    {
        var text = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(firstLine)) text.Append(firstLine.Trim()).Append("\n\n");
        // With a single voice every header would show the same name, so names appear only from two
        // voices up.
        var showSpeakerAfter = transcript.SpeakerCount >= 2;
        foreach (var line in transcript.Lines)
        {
            // A pause with no length set reads as a zero-second gap.
            if (line.IsGap) { text.Append('*').Append(Gap(line.GapSeconds ?? 0)).Append("*\n\n"); continue; }

            text.Append("**").Append(Time(line.At));
            if (showSpeakerAfter && line.Speaker is { } s) text.Append(" · ").Append(Escape(transcript.SpeakerName(s)));
            text.Append("**\n").Append(Escape(line.Text)).Append("\n\n");
        }
        // Trailing blank lines are trimmed and exactly one newline kept.
        return text.ToString().TrimEnd() + "\n";
    }

    public static string Plain(Transcript transcript)
    {
        var text = new StringBuilder();
        var showSpeakerAfter = transcript.SpeakerCount >= 2;
        foreach (var line in transcript.Lines)
        {
            // Plain text uses CRLF line ends and leaves the text unescaped.
            if (line.IsGap) { text.Append('(').Append(Gap(line.GapSeconds ?? 0)).Append(")\r\n\r\n"); continue; }
            text.Append(Time(line.At)).Append("  ");
            if (showSpeakerAfter && line.Speaker is { } s) text.Append(transcript.SpeakerName(s)).Append(": ");
            text.Append(line.Text).Append("\r\n\r\n");
        }
        return text.ToString().TrimEnd() + "\r\n";
    }

    // Markdown formatting characters — any of them would turn into bold, italics, links or code
    // once the transcript is read as Markdown.
    internal static string Escape(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";

        var escaped = new StringBuilder(text.Length + 8);
        foreach (var ch in text)
        {
            if (ch is '#' or '*' or '<' or '>' or '[' or '\\' or ']' or '_' or '`' or '|' or '~') escaped.Append('\\');
            escaped.Append(ch);
        }
        var result = escaped.ToString();

        // A leading -, + or = would start a list item or an underline heading.
        if (result.Length > 0 && result[0] is '-' or '+' or '=') return "\\" + result;
        // Escapes the dot or parenthesis after leading digits, e.g. "2. Then" becomes "2\. Then",
        // so it is not read as a numbered list.
        var numbered = NumberedAt(result);
        return numbered > 0 ? result[..numbered] + "\\" + result[numbered..] : result;
    }

    private static int NumberedAt(string s)
    {
        var i = 0;
        while (i < s.Length && char.IsDigit(s[i])) i++;
        // Only digits followed by "." or ")" and then a space count; "3.5" is left alone.
        if (i == 0 || i + 1 >= s.Length || s[i] is not ')' and not '.' || s[i + 1] != ' ') return 0;
        return i;
    }
}
