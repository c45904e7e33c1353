namespace MelveLia.Voice.Core.OAuth;

/// <summary>
/// What the browser brought back to the loopback socket, once its state matched: the code to trade
/// for tokens, or the error the sign-in page ended with.
/// </summary>
internal sealed record OAuthCallback(string? Code, string? Error);
