namespace MelveLia.Voice.Core.Journal;

/// <param name="Connect">True when the caption should offer to connect.</param>
/// <param name="Verb">What the connect action is called. Null means "Connect MelveLia", which is true of a sender that
/// never signed in. A sender that HAS is only signed out, and saying "connect" then is wrong.</param>
public readonly record struct JournalNoticeText(string Title, string Body, bool Connect, string? Verb = null)
{
    /// <summary>The caption's button, null when there is nothing to do from the caption.</summary>
    public string? Action => Connect ? Verb ?? JournalNotice.ConnectAction : null;
}

/// <summary>
/// What Voice says on the dimmed Journal caption, and the other half of what it says in the
/// chime (<see cref="VoiceNotice"/>). No UI framework, so the wording is testable.
///
/// The two share a title so a frame of the animation and the next one never read differently — the
/// chime is the thing you notice first, the caption is what it points at.
/// </summary>
public static class JournalNotice
{
    /// <summary>
    /// Every waiting kind shares this title, so the chime and the caption read alike; only Refused
    /// and NotSaved use a different one.
    /// </summary>
    public const string SavedTitle = "Saved on this PC";
    /// <summary>
    /// Also the fallback button text when a notice offers to connect without its own verb.
    /// </summary>
    public const string ConnectAction = "Connect MelveLia";

    /// <summary>The button for a sender that had the account and lost it.</summary>
    public const string SignInAgainAction = "Sign in again";

    /// <summary>What to say on the card. <paramref name="text"/> is only read for kinds that quote back the text.</summary>
    public static JournalNoticeText For(JournalWait wait, string text) => wait switch
    {
        JournalWait.SignedOut
            => new(SavedTitle, "Connect MelveLia and Voice adds it to your journal.", Connect: true),
        JournalWait.Reconnect
            // "Sign in again", not the chime's "Connect MelveLia": that one leads to the connect popup, this one to
            // the window's own controls, which are the thing being pointed at.
            => new(SavedTitle, "Sign in to MelveLia again so Voice can add to your notes. The entry goes in then.",
                Connect: true, Verb: SignInAgainAction),
        JournalWait.NotesLimit
            => new(SavedTitle, "Your MelveLia notes are at the free plan’s limit. Voice adds the entry when there’s room.", Connect: false),
        JournalWait.NoNotes
            => new(SavedTitle, "Your MelveLia plan doesn’t include notes, so the entry waits here.", Connect: false),
        // MelveLia looked at it and said no, so it is not waiting on anything Voice can do.
        JournalWait.Refused => new("Not added to your journal", "MelveLia didn’t take it: " + text, Connect: false),
        _ => new(SavedTitle, "Voice adds it to your journal when MelveLia can be reached.", Connect: false),
    };

    /// <summary>When the entry could not be kept on this PC either.</summary>
    public static JournalNoticeText NotSaved(string text)
        => new("Not added to your journal", "Voice couldn’t save it on this PC: " + text, Connect: false);
}
