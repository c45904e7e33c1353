namespace MelveLia.Voice.Core.OAuth;

using System;
using System.Text.Json.Serialization;
using MelveLia.Voice.Core.Config;

// The account a saved thing belongs to. It is written where a thing is saved
// and read where it is filtered.
//
// The key is the origin AND the account id, because the origin alone cannot
// tell two people apart.
public sealed class AccountStamp
{
    [JsonPropertyName("origin")]
    public string Origin { get; set; } = "";

    [JsonPropertyName("user_id")]
    public long UserId { get; set; }

    [JsonPropertyName("email")]
    public string Email { get; set; } = "";

    /// <summary>
    /// The stamp for whoever is signed in now, read from the saved session file each time it is
    /// called.
    /// </summary>
    public static AccountStamp? Current() => Of(OAuthSessionStore.Load(VoicePaths.MelveLiaSessionFile));

    // Null when nothing has signed in yet.
    public static AccountStamp? Of(OAuthSession? session)
    {
        // A session without an origin gets no stamp.
        if (session == null || string.IsNullOrWhiteSpace(session.Origin))
        {
            return null;
        }

        // Normalized the same way it is compared, so a session saved with a
        // trailing slash and an origin written without one still read as the
        // same account instead of two.
        return new AccountStamp
        {
            Origin = SiteOrigin.Normalize(session.Origin) ?? session.Origin,
            UserId = session.AccountUserId,
            Email = session.AccountEmail ?? "",
        };
    }

    // The id is what makes two accounts on one origin different people, so it
    // is what is compared whenever both sides have one. Otherwise the email
    // decides.
    public bool SameAccount(AccountStamp? other)
    {
        if (other == null)
        {
            return false;
        }

        string mine = SiteOrigin.Normalize(Origin) ?? Origin;
        string theirs = SiteOrigin.Normalize(other.Origin) ?? other.Origin;
        // The origins must match before the id or the email is looked at, so the same id on
        // another origin is a different account.
        if (!string.Equals(mine, theirs, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // An id of 0 on either side means it is unknown, so the check falls through to the email.
        if (UserId > 0 && other.UserId > 0)
        {
            return UserId == other.UserId;
        }

        // A blank email on this side never matches, even when the other side is blank too.
        return !string.IsNullOrWhiteSpace(Email)
            && string.Equals(
                Email.Trim(),
                other.Email.Trim(),
                StringComparison.OrdinalIgnoreCase);
    }

    // A thing with no stamp is visible, not hidden.
    public static bool Belongs(AccountStamp? item, AccountStamp? signedIn) =>
        item == null || item.SameAccount(signedIn);

    /// <summary>
    /// Origin and id only. Two stamps that differ only by email print the same.
    /// </summary>
    public override string ToString() => Origin + "#" + UserId;
}
