namespace MelveLia.Voice.Core.Insert;

/// <summary>
/// Types words where the last utterance ended.
/// </summary>
/// <remarks>
/// Keystrokes only, so this interface never touches the clipboard and cannot leave it
/// holding a half dictation.
/// </remarks>
public interface ILiveCaret
{
    /// <summary>
    /// Starts a new take.
    /// </summary>
    void BeginTake();

    /// <summary>
    /// Brings the foreground back to the captured window when the user switched away.
    /// </summary>
    bool EnsureTarget(FocusSnapshot target);

    /// <returns>Characters actually typed, so a partial run can still update the record.</returns>
    int Type(string text, Func<bool> abort, int delayMs);

    /// <returns>Characters actually removed.</returns>
    int Backspace(int count, Func<bool> abort, int delayMs);
}
