/*
 * Turns the sign-in state and yes/no flags into the fixed wording the UI shows. ReconnectNeeded, a
 * server-side sign-out, gets "sign in again" text. Every other state gets "connect" text. The bool
 * overloads take signedOut or noAccount, which callers work out from the state themselves, for
 * example through NoAccount. Every member is a pure lookup.
 */
namespace MelveLia.Voice.Core.OAuth;

public static class AccountWords
{
    public const string ConnectVerb = "Connect MelveLia";

    public const string SignInAgainVerb = "Sign in again";

    public const string NotAddedTitle = "Not added to MelveLia";

    public const string NotAddedSignedOut =
        "Sign in to MelveLia again. The take is in History.";

    public const string HistorySignedOut = "Signed out";

    /// <summary>
    /// Any state other than ReconnectNeeded falls to "Not connected.", including states that are
    /// not Disconnected.
    /// </summary>
    public static string Status(MelveLiaSignInState state) => state == MelveLiaSignInState.ReconnectNeeded
        ? "MelveLia signed this PC out."
        : "Not connected.";

    public static string Verb(MelveLiaSignInState state) => state == MelveLiaSignInState.ReconnectNeeded
        ? SignInAgainVerb
        : ConnectVerb;

    public static string CaptureHeadline(bool signedOut) => signedOut
        ? "Sign in to MelveLia again to capture tasks"
        : "Connect MelveLia to capture tasks";

    public static string CaptureFieldWhy(bool signedOut) => signedOut
        ? "sign in again first"
        : "connect MelveLia first";

    public static string CaptureVerb(bool signedOut) => signedOut
        ? SignInAgainVerb
        : ConnectVerb;

    // True when there is no account at all, as opposed to one the server
    // signed out.
    public static bool NoAccount(MelveLiaSignInState state) => state == MelveLiaSignInState.Disconnected;

    /// <summary>
    /// When noAccount is false, the text assumes a server sign-out, so pass NoAccount(state) rather
    /// than "not signed in".
    /// </summary>
    public static string TitleNotUpdated(bool noAccount) => noAccount
        ? "Title changed in Voice. Connect MelveLia in Settings to update the note."
        : "Title changed in Voice. Sign in to MelveLia again in Settings to update the note.";

    public static string DateNotUpdated(bool noAccount) => noAccount
        ? "Date changed in Voice. Connect MelveLia in Settings to update the note."
        : "Date changed in Voice. Sign in to MelveLia again in Settings to update the note.";

    public static string SendWaits(bool noAccount) => noAccount
        ? "Connect MelveLia in Settings to send it."
        : "Sign in to MelveLia again in Settings to send it.";

    // Empty when there is an account but auto-saving is off.
    public static string TranscribeWhere(MelveLiaSignInState state, bool autoSave)
    {
        // The two signed-out arms come first, so autoSave only matters for other states.
        // Disconnected with autoSave true still yields the connect prompt.
        return state switch
        {
            MelveLiaSignInState.Disconnected =>
                "Connect MelveLia in Settings to save each transcript as a note too.",
            MelveLiaSignInState.ReconnectNeeded =>
                "Sign in to MelveLia again in Settings to save each transcript as a note too.",
            _ when autoSave =>
                "Each transcript is also saved to your MelveLia notes, in Transcriptions.",
            _ => "",
        };
    }
}
