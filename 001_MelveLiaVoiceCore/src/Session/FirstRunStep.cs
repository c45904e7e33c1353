namespace MelveLia.Voice.Core.Session;

/// <summary>
/// The pages of the first-run walkthrough, in order.
/// </summary>
public enum FirstRunStep
{
    /// <summary>
    /// The order of the members is the order of the pages, so inserting a member moves the pages
    /// after it.
    /// </summary>
    Welcome,
    Microphone,
    Connect,
    Practice,
    Done
}
