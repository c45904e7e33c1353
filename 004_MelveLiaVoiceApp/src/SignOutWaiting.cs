using MelveLia.Voice.Core.Capture;
using MelveLia.Voice.Core.Journal;
using MelveLia.Voice.Core.OAuth;
using MelveLia.Voice.Core.Transcribe;

namespace MelveLia.Voice.App;

/// <summary>
/// What waits to be sent to MelveLia when the account signs out: tasks, journal entries and
/// transcript notes still in their outboxes. Disconnecting asks whether to keep them for when this
/// account is back, or delete them, so nothing is sent later under someone else.
/// </summary>
internal static class SignOutWaiting
{
    /// <summary>Gives the waiting items that belong to nobody to this account; returns how many
    /// are its now.</summary>
    public static int Claim(AccountStamp account)
        => CaptureOutbox.ClaimWaiting(account) + JournalOutbox.ClaimWaiting(account) + TranscribeQueue.ClaimWaiting(account);

    public static int DeleteAll(AccountStamp account)
        => CaptureOutbox.DeleteWaiting(account) + JournalOutbox.DeleteWaiting(account) + TranscribeQueue.DeleteWaiting(account);

    public static string Body(int waiting)
        => (waiting == 1 ? "1 item is" : $"{waiting} items are")
            + " still waiting to be sent to this MelveLia account. Send later keeps "
            + (waiting == 1 ? "it" : "them") + " until you connect this account again; Delete removes "
            + (waiting == 1 ? "it" : "them") + " now.";
}
