namespace MelveLia.Voice.Core.Session;

// Eligibility helper for the "restart-on-theme-switch" feature. When the user
// changes the active MelveLia theme while the assistant is mid-conversation,
// a restart lets the new palette apply on the next interaction instead of
// waiting for the current turn to drain.
public static class ThemeRestart
{
    /// <summary>
    /// Only in-flight states (Listening, Recording, Thinking) and Error return true; any other
    /// state, including values added to VoiceSessionState later, falls to the default arm and
    /// blocks a restart.
    /// </summary>
    public static bool CanRestartNow(VoiceSessionState state) => state switch
    {
        // Listening / Recording / Thinking — an in-flight
        // conversation we can annul and replace.
        VoiceSessionState.Listening => true,
        VoiceSessionState.Recording => true,
        VoiceSessionState.Thinking => true,

        // Error state is the post-failure idle, so a user-driven restart
        // is reasonable.
        VoiceSessionState.Error => true,

        // Every other state — don't restart.
        _ => false,
    };
}
