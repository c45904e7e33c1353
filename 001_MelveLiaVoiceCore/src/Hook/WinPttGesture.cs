#nullable enable
namespace MelveLia.Voice.Core.Hook;

/// <summary>Ctrl+Win gesture state machine: hold 280ms = push-to-talk,
/// release = commit; tap-and-release x2 within 450ms = toggle.
/// Pure state; the host feeds timestamps.</summary>
public sealed class WinPttGesture
{
    public enum Kind { None, Swallow, PttDown, PttUp, Toggle }

    public const int HoldMs = 280;
    public const int DoubleTapMs = 450;

    private enum Phase { Idle, Down, TapWait, Ptt }

    private Phase _phase = Phase.Idle;
    private long _downAt, _tapAt;

    /// <summary>Win pressed — swallowed while Ctrl is held so Start never sees it.</summary>
    public Kind OnWinDown(bool ctrlHeld, long nowMs)
    {
        if (!ctrlHeld) { Reset(); return Kind.None; }
        // A second press within 450ms of the first tap's release toggles. For example, with the
        // tap released at 1000, a press at 1400 gives Toggle, while a press at 1500 starts a new
        // hold.
        if (_phase == Phase.TapWait && nowMs - _tapAt <= DoubleTapMs)
        {
            Reset();
            return Kind.Toggle;
        }
        _phase = Phase.Down;
        _downAt = nowMs;
        return Kind.Swallow;
    }

    /// <summary>Win released.</summary>
    public Kind OnWinUp(bool ctrlHeld, long nowMs)
    {
        if (_phase == Phase.Ptt) { Reset(); return Kind.PttUp; }
        if (_phase == Phase.Down)
        {
            // A release under 280ms counts as a tap. For example, down at 0 and up at 279 moves to
            // TapWait.
            if (nowMs - _downAt < HoldMs)
            {
                _phase = Phase.TapWait;
                _tapAt = nowMs;
                return Kind.Swallow; // a short tap is swallowed too — Windows never sees Win
            }
            Reset();
            return Kind.PttUp; // ended right at the threshold
        }
        // While Ctrl stays held, a pending tap survives a stray Win release.
        if (!ctrlHeld) Reset();
        return Kind.None;
    }

    /// <summary>The hold timer fired; recording starts only if both keys are still down.</summary>
    public Kind OnHoldElapsed(long nowMs, bool ctrlHeld, bool winHeld)
    {
        // A late timer after a release, a tap or a lost key does nothing, so only a still-held
        // Down enters Ptt.
        if (_phase != Phase.Down || !ctrlHeld || !winHeld) return Kind.None;
        _phase = Phase.Ptt;
        return Kind.PttDown;
    }

    /// <summary>Ctrl released — ends whatever this was.</summary>
    public Kind OnCtrlLost()
    {
        // Losing Ctrl ends push-to-talk with PttUp and discards any pending tap.
        if (_phase == Phase.Ptt) { Reset(); return Kind.PttUp; }
        Reset();
        return Kind.None;
    }

    public void Reset()
    {
        _phase = Phase.Idle;
        _downAt = _tapAt = 0;
    }
}
