using System.Text.Json.Serialization;

namespace MelveLia.Voice.Core.OAuth;

/// <summary>
/// The stored MelveLia sign-in: where it was made, its tokens, and who it belongs to. A session
/// whose refresh token the server refused keeps who it was, with no token left, so what waits for
/// that account stays theirs until they sign in again.
/// </summary>
public sealed class OAuthSession : IRefreshableSession
{
    [JsonPropertyName("origin")]
    public string Origin { get; set; } = "";

    [JsonPropertyName("access_token")]
    public string AccessToken { get; set; } = "";

    [JsonPropertyName("refresh_token")]
    public string? RefreshToken { get; set; }

    [JsonPropertyName("expires_at")]
    public DateTimeOffset ExpiresAt { get; set; }

    [JsonPropertyName("user_id")]
    public long AccountUserId { get; set; }

    [JsonPropertyName("email")]
    public string? AccountEmail { get; set; }

    /// <summary>The plan's feature flags as "me" last named them (<see cref="MelveLiaFeatures"/>).</summary>
    [JsonPropertyName("features")]
    public string[] Features { get; set; } = [];

    /// <summary>
    /// Nothing to refresh with and the access token spent: only a new sign-in gives a token again.
    /// </summary>
    [JsonIgnore]
    internal bool NeedsReconnect => RefreshToken is null && ExpiresAt <= DateTimeOffset.UtcNow;
}
