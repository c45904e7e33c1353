namespace MelveLia.Voice.Core.OAuth;

/// <summary>
/// Features this client knows how to ask MelveLia for.
/// </summary>
public static class MelveLiaFeatures
{
    /// <summary>
    /// This is the feature key sent to MelveLia, so it must match the server's spelling exactly.
    /// </summary>
    public const string HeyTower = "hey_tower";
}
