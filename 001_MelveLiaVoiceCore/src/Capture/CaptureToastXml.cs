using System.Text;

namespace MelveLia.Voice.Core.Capture;

// Toast payloads for the background capture path. The toast reports on the task the
// worker already saved; Undo goes to the running app and Open launches the task's link.
public static class CaptureToastXml
{
    // Sent by the Hide button in the wake-key tip.
    public const string HideTipArgument = "hide";

    public static string Added(string listTitle, string taskTitle, string launch, bool undo)
    {
        // The heading names the list: "Added to Work", or just "Added" when no list
        // title is known.
        var heading = string.IsNullOrEmpty(listTitle) ? "Added" : "Added to " + listTitle;
        var escaped = Escape(launch);
        // Undo goes to the running app in the foreground; Open and the body click both launch the
        // task's link.
        var actions = undo
            ? "<actions><action content=\"Undo\" arguments=\"undo\" activationType=\"foreground\"/>"
                + $"<action content=\"Open\" arguments=\"{escaped}\" activationType=\"protocol\"/></actions>"
            : $"<actions><action content=\"Open\" arguments=\"{escaped}\" activationType=\"protocol\"/></actions>";
        // The launch link is escaped once and reused for both the body and the Open button.
        return $"<toast activationType=\"protocol\" launch=\"{escaped}\">"
            + "<visual><binding template=\"ToastGeneric\">"
            + $"<text>{Escape(heading)}</text><text>{Escape(taskTitle)}</text></binding></visual>"
            + actions + "</toast>";
    }

    // A journal note is not a task, and the toast says so: the heading quotes the
    // daily note's own title and the body is the added paragraph.
    public static string JournalAdded(string day, string text, string launch)
    {
        var escaped = Escape(launch);
        // The long duration keeps the Undo button on screen longer than the default.
        return "<toast duration=\"long\" activationType=\"protocol\" launch=\"" + escaped + "\">"
            + "<visual><binding template=\"ToastGeneric\">"
            + "<text>" + Escape(JournalHeading(day)) + "</text>"
            + "<text>" + Escape(text) + "</text></binding></visual>"
            + "<actions><action content=\"Undo\" arguments=\"undo\" activationType=\"foreground\"/>"
            + "<action content=\"Open\" arguments=\"" + escaped + "\" activationType=\"protocol\"/></actions>"
            + "</toast>";
    }

    /// <summary>
    /// The curly quotes are literal characters; Escape only rewrites ampersand, angle brackets and
    /// straight quotes.
    /// </summary>
    public static string JournalHeading(string day) => "Added to “" + day + "”";

    // Said when an Undo left the note as it was. The message carries the reason, since
    // the two call for different recovery: a network blip is worth one more try, an
    // edited note is a judgement about a person's own text.
    public static string JournalNotUndone(string launch, bool offline)
    {
        var escaped = Escape(launch);
        var why = offline
            ? "Voice couldn’t reach MelveLia, so the entry is still there. Open the note to change it."
            : "The entry changed or is in the note twice, so Voice left it. Open the note to change it.";
        return "<toast duration=\"long\" activationType=\"protocol\" launch=\"" + escaped + "\">"
            + "<visual><binding template=\"ToastGeneric\">"
            + "<text>Not undone</text>"
            + "<text>" + Escape(why) + "</text></binding></visual>"
            + "<actions><action content=\"Open\" arguments=\"" + escaped + "\" activationType=\"protocol\"/></actions>"
            + "</toast>";
    }

    // A tip is not a notice about something that happened, so it carries only a plain
    // "open" launch. Its one button turns the tip off.
    public static string WakeKeyTip()
    {
        return "<toast launch=\"open\"><visual><binding template=\"ToastGeneric\">"
            + "<text>Hey Tower needs no key</text><text>" + Escape(
                "Just say “Hey Tower” and your question. Holding a dictation key types it instead, as it did just now.")
            + "</text></binding></visual><actions>"
            + "<action content=\"" + Escape("Don’t show again") + "\" arguments=\"" + HideTipArgument + "\" activationType=\"foreground\"/>"
            + "</actions></toast>";
    }

    // A task title and a result are arbitrary text, and one printed raw splits the
    // toast XML: "B & Q" then fails to load at all.
    public static string Escape(string value)
    {
        // Eight extra characters are only a starting size; the builder grows if more escapes are
        // needed.
        var sb = new StringBuilder(value.Length + 8);
        foreach (var ch in value)
        {
            switch (ch)
            {
                case '&': sb.Append("&amp;"); break;
                case '<': sb.Append("&lt;"); break;
                case '>': sb.Append("&gt;"); break;
                case '"': sb.Append("&quot;"); break;
                // Both quote kinds are escaped, so the result is safe inside either style of
                // attribute.
                case '\'': sb.Append("&apos;"); break;
                default: sb.Append(ch); break;
            }
        }
        return sb.ToString();
    }
}
