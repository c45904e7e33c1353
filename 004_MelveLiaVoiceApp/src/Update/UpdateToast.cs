using System.Text;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace MelveLia.Voice.App.Update;

/// <summary>
/// The ready-update notification, raised from foreground code. The toast is one
/// click away from applying (activating the swap flow in the process that raised
/// it), with its own dismissal. Tag-replacing keeps at most one toast however
/// often the condition is re-raised.
/// </summary>
static class UpdateToast
{
    public const string Group = "melvelia-voice-update";
    public const string Tag = "update";
    // When unpackaged the OS identifies notifications by explicit AUMID. The launch
    // shortcut carries this AUMID, so activation routes here.
    public const string Aumid = "MelveLia.Voice";
    const string ApplyArgument = "apply";
    const string DismissArgument = "dismiss";

    /// <summary>
    /// Raises (or replaces) the prompt. <paramref name="onApply"/> runs when the
    /// user picks Restart now, on the notification's activation thread.
    /// </summary>
    public static void Show(string shortSha, Action onApply)
    {
        ArgumentNullException.ThrowIfNull(onApply);

        // shortSha is inserted as given; it is escaped below before it goes into the XML.
        var title = $"MelveLia Voice update {shortSha} is ready";
        var body = "Restart now to apply it, or later from Settings or the tray.";

        var document = new XmlDocument();
        // The body click and Later both carry the dismiss argument, so only the Restart now button
        // applies the update.
        document.LoadXml(
            "<toast activationType=\"foreground\" launch=\"" + DismissArgument + "\">" +
            "<visual><binding template=\"ToastGeneric\">" +
            "<text>" + XmlEscape(title) + "</text>" +
            "<text>" + XmlEscape(body) + "</text>" +
            "</binding></visual>" +
            "<actions>" +
            "<action content=\"Restart now\" arguments=\"" + ApplyArgument + "\" activationType=\"foreground\"/>" +
            "<action content=\"Later\" arguments=\"" + DismissArgument + "\" activationType=\"foreground\"/>" +
            "</actions></toast>");

        var toast = new ToastNotification(document)
        {
            Tag = Tag,
            Group = Group,
        };
        // Self-cleaning on reboot where the platform supports it (build 18362+).
        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 18362))
            toast.ExpiresOnReboot = true;

        toast.Activated += (_, args) =>
        {
            // Ordinal comparison against the exact argument; a missing or other argument,
            // including a body click, counts as a dismissal.
            if (string.Equals((args as ToastActivatedEventArgs)?.Arguments, ApplyArgument, StringComparison.Ordinal))
                onApply();
            // Anything else is a dismissal and the notification is already gone.
        };

        // Holding the toast keeps it and its Activated handler referenced for the life of the
        // process.
        _shown = toast;
        Notifier().Show(toast);
    }

    // The newest toast this process raised.
    static ToastNotification? _shown;

    // Prefer the explicit AUMID the launch shortcut carries; where that is refused,
    // fall back to the notifier the platform infers for the calling process.
    static ToastNotifier Notifier()
    {
        try { return ToastNotificationManager.CreateToastNotifier(Aumid); }
        catch (Exception) { return ToastNotificationManager.CreateToastNotifier(); }
    }

    static string XmlEscape(string value)
    {
        // Sized with a little headroom, since each escaped character grows into an entity.
        var builder = new StringBuilder(value.Length + 8);
        foreach (var character in value)
        {
            builder.Append(character switch
            {
                '&' => "&amp;",
                '<' => "&lt;",
                '>' => "&gt;",
                '"' => "&quot;",
                '\'' => "&apos;",
                _ => character.ToString(),
            });
        }
        return builder.ToString();
    }
}
