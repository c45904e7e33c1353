namespace MelveLia.Voice.Core.Text;

/// <summary>What the polish step did with a cut's words.</summary>
public sealed record RewriteOutcome(string Text, bool Ran, string Device, int Ms, string Outcome)
{
    /// <summary>The pass chose this text: only an <c>ok</c> outcome counts.</summary>
    public bool Used => Outcome == "ok";

    /// <summary>The processor label for a pass that chose its text; nothing otherwise.</summary>
    public string? EngineLabel => Used ? EnhanceLog.EngineLabel(Device, Ms) : null;

    /// <summary>No pass ran: the words are kept as heard.</summary>
    internal static RewriteOutcome Kept(string text) => new(text, false, "", 0, "");
}
