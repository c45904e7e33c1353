using MelveLia.Voice.Core.Capture;
using Windows.UI.Notifications;

namespace MelveLia.Voice.App;

/// <summary>
/// Windows toasts, shown under the registered AUMID. Capture, journal, and tips share the
/// melvelia-voice-capture group.
/// </summary>
internal static class CaptureToast
{
    /// <summary>
    /// Every toast from this class is shown under this one group.
    /// </summary>
    public const string Group = "melvelia-voice-capture";
    // The registered AUMID. CreateToastNotifier() with no arguments is only the fallback.
    public const string Aumid = "MelveLia.Voice";

    /// <summary>"Added to {list}" with an Undo button.</summary>
    public static void ShowAdded(
        string? listTitle,
        string taskTitle,
        string? openUrl,
        Action onUndo)
    {
        // The link is converted for the toast before the XML is built.
        var link = PwaProtocolLink.ForToast(openUrl);
        var doc = new Windows.Data.Xml.Dom.XmlDocument();
        // The Undo button is only put into the XML when a handler is given, so the null check
        // below stays consistent with it.
        doc.LoadXml(CaptureToastXml.Added(listTitle, taskTitle, link, onUndo != null));

        var toast = new ToastNotification(doc)
        {
            Group = Group,
            // Gone in eight seconds.
            ExpirationTime = DateTimeOffset.Now.AddSeconds(8),
        };
        if (onUndo != null)
            toast.Activated += (_, args) =>
            {
                // Only the "undo" argument triggers undo; a click on the toast body does nothing
                // here.
                if ((args as ToastActivatedEventArgs)?.Arguments == "undo") onUndo();
            };
        Notifier().Show(toast);
    }

    /// <summary>
    /// A journal note was added, with Undo.
    /// </summary>
    public static void ShowJournalAdded(string day, string text, string? openUrl, Action onUndo)
    {
        var doc = new Windows.Data.Xml.Dom.XmlDocument();
        // Unlike ShowAdded, the URL is passed as it is and Undo is always wired.
        doc.LoadXml(CaptureToastXml.JournalAdded(day, text, openUrl));
        var toast = new ToastNotification(doc)
        {
            Group = Group,
            // Stays while you decide whether to keep it.
            ExpirationTime = DateTimeOffset.Now.AddSeconds(30),
        };
        toast.Activated += (_, args) =>
        {
            if ((args as ToastActivatedEventArgs)?.Arguments == "undo") onUndo();
        };
        Notifier().Show(toast);
    }

    /// <summary>
    /// The undo itself could not take: without this note, Undo sits open and nothing looks wrong.
    /// </summary>
    public static void ShowJournalNotUndone(string? openUrl, bool offline)
    {
        var doc = new Windows.Data.Xml.Dom.XmlDocument();
        doc.LoadXml(CaptureToastXml.JournalNotUndone(openUrl, offline));
        // Nothing is wired to activation, so this toast is informational only.
        Notifier().Show(new ToastNotification(doc) { Group = Group, ExpirationTime = DateTimeOffset.Now.AddSeconds(30) });
    }

    public static void ShowWakeKeyTip(Action onHide)
    {
        var doc = new Windows.Data.Xml.Dom.XmlDocument();
        doc.LoadXml(CaptureToastXml.WakeKeyTip());
        var toast = new ToastNotification(doc)
        {
            Group = Group,
            ExpirationTime = DateTimeOffset.Now.AddSeconds(10),
        };
        toast.Activated += (_, args) =>
        {
            // Only the "hide" argument acts; other activations of the tip are ignored.
            if ((args as ToastActivatedEventArgs)?.Arguments == "hide") onHide();
        };
        Notifier().Show(toast);
    }

    /// <summary>
    /// A one-line notice with an optional action button that opens the place it concerns.
    /// </summary>
    public static void ShowNotice(
        string title,
        string body,
        string? actionLabel = null,
        Action? onAction = null)
    {
        var doc = new Windows.Data.Xml.Dom.XmlDocument();
        // The button appears only when both a label and a handler are given; either one alone
        // shows a plain notice.
        var action = actionLabel != null && onAction != null
            ? $"<actions><action content=\"{CaptureToastXml.Escape(actionLabel)}\" arguments=\"action\" activationType=\"foreground\"/></actions>"
            : "";
        // Title and body pass through Escape, so text with angle brackets or ampersands cannot
        // break LoadXml.
        doc.LoadXml("<toast>" +
                    "<visual><binding template=\"ToastGeneric\">" +
                    $"<text>{CaptureToastXml.Escape(title)}</text><text>{CaptureToastXml.Escape(body)}</text>" +
                    "</binding></visual>" + action + "</toast>");

        var toast = new ToastNotification(doc)
        {
            Group = Group,
            ExpirationTime = DateTimeOffset.Now.AddSeconds(10),
        };
        if (onAction != null)
            toast.Activated += (_, args) =>
            {
                // An empty argument is the toast body, "action" is the button; anything else is ignored.
                var arg = (args as ToastActivatedEventArgs)?.Arguments ?? "";
                if (arg is "action" or "") onAction();
            };
        Notifier().Show(toast);
    }

    private static ToastNotifier Notifier()
    {
        // Falls back to the default notifier when the AUMID is not registered and creating one for
        // it throws.
        try { return ToastNotificationManager.CreateToastNotifier(Aumid); }
        catch (Exception) { return ToastNotificationManager.CreateToastNotifier(); }
    }
}
