namespace MelveLia.Voice.Core.Update;

/// <summary>
/// What to do with a setup that is now on this machine.
/// </summary>
public enum UpdatePromptAction
{
    /// <summary>The user declined, or there is nothing to show — leave it to the tray.</summary>
    None,

    /// <summary>
    /// These actions go from least to most disruptive to the user.
    /// </summary>
    WaitForIdle,
    ShowCountdown,
    ApplyNow
}

/// <summary>
/// The prompt's footprint, shared by the control and the test that holds it to that.
/// </summary>
public static class UpdatePromptLayout
{
    /// <summary>
    /// The control and a test both read these sizes, so changing them changes both.
    /// </summary>
    public const int WidthDips = 400;
    public const int HeightDips = 360;
}
