/*
 * Bundles the sign-in state with the email, list titles and authorize URL.
 */
namespace MelveLia.Voice.Core.OAuth;

using System.Collections.Generic;

public sealed record MelveLiaConnectionInfo(
    MelveLiaSignInState State,
    string? Email,
    IReadOnlyList<string> Lists,
    string? AuthorizeUrlToCopy);
