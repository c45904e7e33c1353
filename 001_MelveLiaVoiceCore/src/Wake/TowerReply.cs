namespace MelveLia.Voice.Core.Wake;

/// <summary>
/// What the Tower app answered to a question. <see cref="Error"/> is a short code, either one of
/// <see cref="TowerPipe"/>'s own (the app not running, no answer in time) or one the app sent.
/// </summary>
public sealed record TowerReply(bool Ok, string? Error = null)
{
    public static TowerReply Sent { get; } = new(true);

    public static TowerReply Failed(string error) => new(false, error);
}
