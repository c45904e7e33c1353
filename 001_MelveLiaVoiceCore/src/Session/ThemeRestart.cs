namespace MelveLia.Voice.Core.Session;

// Eligibility helper for the "restart-on-theme-switch" feature. When the user
// changes the active MelveLia theme while the assistant is mid-conversation,
// a restart lets the new palette apply on the next interaction instead of
// waiting for the current turn to drain.
public static class ThemeRestart
{
    /// <summary>
    /// Only the in-flight Recording state and Error return true; any other
    /// state, including values added to VoiceSessionState later, falls to the default arm and
    /// blocks a restart.
    /// </summary>
    public static bool CanRestartNow(VoiceSessionState state) => state switch
    {
        // Recording — an in-flight
        // conversation we can annul and replace.
        VoiceSessionState.Recording => true,

        // Error state is the post-failure idle, so a user-driven restart
        // is reasonable.
        VoiceSessionState.Error => true,

        // Every other state — don't restart.
        _ => false,
    };
}
