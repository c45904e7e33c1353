using MelveLia.Voice.Core.Insert;

namespace MelveLia.Voice.Core.Hook;

// The hook procedure's view of its caller.
internal interface IHookClient
{
    // Returns true when the keystroke should be swallowed.
    bool OnKeyboard(nint wParam, nint lParam);

    /// <summary>
    /// The id is the one passed earlier to IHookTimers.Start.
    /// </summary>
    void OnTimer(int id);

    // `reason` is a human-readable cause — session lock is the one that matters.
    void OnReset(string reason);

    /// <summary>
    /// This comes from raw input rather than the hook, so it still sees key releases the hook
    /// missed.
    /// </summary>
    void OnRawKeyUp(ushort vkey, ushort makeCode, ushort flags, uint time);
}
// The Win32 calls the hook procedure leans on, behind a seam so the state machine is
// testable; tests substitute a recorder.
internal interface IHookEffects
{
    /// <summary>
    /// These calls change real input state, so tests must swap in a recorder.
    /// </summary>
    void NeutralizeWinStart();
    void LiftModifiers();
    void ReplayShiftTab(ushort shift);
    /// <summary>
    /// This returns null when no foreground window could be captured.
    /// </summary>
    FocusSnapshot? CaptureForeground();
    /// <summary>
    /// The vk argument is a Win32 virtual-key code.
    /// </summary>
    bool IsKeyDown(ushort vk);
}
// Timer seam, so the hook's timers can be driven from a test.
internal interface IHookTimers
{
    /// <summary>
    /// The ms argument is the delay in milliseconds, and an id shared with Stop names the timer.
    /// </summary>
    void Start(int id, int ms);
    void Stop(int id);
}
