/*
 * Performs live-insert caret edits by synthesizing keystrokes through SendInputTyper, which reach
 * only the foreground window. EnsureTarget checks the target before an edit, and Type and
 * Backspace return the character count they sent.
 */
namespace MelveLia.Voice.Core.Insert;

/// <summary>SendInput-backed caret edits for live insert (foreground focus required).</summary>
public sealed class SendInputLiveCaret : ILiveCaret
{
    public bool ShiftEnterNewlines { get; set; }

    public void BeginTake()
    {
        // SendInput needs no per-take setup.
    }

    public bool EnsureTarget(FocusSnapshot target)
    {
        // Refuses before touching focus when the guard rejects the window.
        if (!InsertGuard.AllowInsertInto(target.Window) || InsertGuard.MustNotTypeForeground())
            return false;
        if (!ForegroundTarget.IsForeground(target) && !ForegroundTarget.Restore(target))
            return false;
        if (!ForegroundTarget.IsForeground(target))
            return false;
        // Probes the live foreground, which is now the target.
        if (PasswordFocus.IsPassword())
            return false;
        SendInputTyper.LiftModifiers();
        return true;
    }

    public int Type(string text, Func<bool> abort, int delayMs)
        => SendInputTyper.TypeUnicode(text, abort, delayMs, ShiftEnterNewlines).Chars;

    public int Backspace(int count, Func<bool> abort, int delayMs)
        => SendInputTyper.Backspace(count, abort, delayMs).Chars;
}
