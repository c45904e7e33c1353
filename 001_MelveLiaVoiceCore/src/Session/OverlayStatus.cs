namespace MelveLia.Voice.Core.Session;

/// <summary>
/// Copy and state rules for the screen overlay: what the user sees and when
/// the window holds still. Everything is pure so it is unit-testable without
/// a window.
/// </summary>
public static class OverlayStatus
{
    /// <summary>
    /// Partial hypotheses can run a sentence long and push the overlay across
    /// the screen, which reads as the recorder jumping. Keeping the tail of 28
    /// chars holds the cue steady while "giant blue jellyfish..." scrolls.
    /// </summary>
    public const int PartialMaxChars = 28;

    /// <summary>
    /// Wide enough for a full partial line and a full error line.
    /// </summary>
    public const int WideWidthDips = 360;

    /// <summary>
    /// An error line up to this long stays in the cue's narrow width.
    /// </summary>
    public const int NarrowErrorChars = 18;

    /// <summary>
    /// User-facing copy for the current state. Recording shows the latest
    /// partial, because that is the live feedback the user is watching; busy
    /// states never show one, so a late hypothesis cannot repaint over
    /// "Transcribing".
    /// </summary>
    /// <param name="busyNotice">
    /// Shown instead of the state's own copy while the engine is loading or during
    /// the enhance, insert and capture passes.
    /// </param>
    public static string Label(
        VoiceSessionState state,
        string partial,
        string? error = null,
        string? confirmKey = null,
        string? busyNotice = null)
    {
        // A notice replaces the busy state's own copy, but a recording in progress
        // owns the cue and a queued notice does not get to hijack it.
        if (!string.IsNullOrWhiteSpace(busyNotice) &&
            state is VoiceSessionState.LoadingEngine
                or VoiceSessionState.Enhancing
                or VoiceSessionState.Inserting
                or VoiceSessionState.Capturing)
        {
            // Trimmed so a padded notice does not widen the overlay.
            return busyNotice.Trim();
        }

        if (state == VoiceSessionState.Error)
        {
            // An error is shown even when a notice is pending, because the notice check only
            // covers busy states.
            return string.IsNullOrWhiteSpace(error) ? "Something went wrong" : error.Trim();
        }

        // Only Recording shows partials; a late hypothesis during Transcribing falls through to
        // the fixed copy.
        if (state == VoiceSessionState.Recording && !string.IsNullOrWhiteSpace(partial))
        {
            return TrimPartial(partial);
        }

        // A held run asks to be clicked or confirmed, with the exact key to do it.
        if (state == VoiceSessionState.ConfirmRun && !string.IsNullOrWhiteSpace(confirmKey))
        {
            // Without a key the plain "Click to run" below is shown.
            return ConfirmHint(confirmKey);
        }

        // Any state not listed reads "Ready".
        return state switch
        {
            VoiceSessionState.Recording => "Recording",
            VoiceSessionState.Transcribing => "Transcribing",
            VoiceSessionState.Enhancing => "Enhancing",
            VoiceSessionState.Inserting => "Inserting",
            VoiceSessionState.Capturing => "Adding to MelveLia",
            VoiceSessionState.ConfirmRun => "Click to run",
            VoiceSessionState.LoadingEngine => "Loading",
            VoiceSessionState.NeedsModel => "Download",
            _ => "Ready",
        };
    }

    /// <summary>The copy shown with a held run, naming the key that confirms it.</summary>
    public static string ConfirmHint(string confirmKey)
        => "Click or press " + confirmKey + " to run";

    /// <summary>
    /// Whether the overlay should grow to <see cref="WideWidthDips"/>. Cue mode
    /// wants the small window back once a take ends.
    /// </summary>
    public static bool WantsWide(
        VoiceSessionState state,
        string partial,
        string? error = null,
        string? confirmKey = null)
    {
        if (state == VoiceSessionState.Error)
        {
            // Measured on the final label, so the "Something went wrong" fallback (20 chars) also
            // goes wide.
            return Label(state, partial, error).Length > NarrowErrorChars;
        }

        if (state == VoiceSessionState.ConfirmRun)
        {
            // The confirm hint with a key goes wide; the bare "Click to run" fits the narrow
            // width.
            return !string.IsNullOrWhiteSpace(confirmKey);
        }

        if (state == VoiceSessionState.Capturing)
        {
            // "Adding to MelveLia" always gets the wide width.
            return true;
        }

        // Recording shows a 1-2 line partial; everything else stays narrow.
        return state == VoiceSessionState.Recording && !string.IsNullOrWhiteSpace(partial);
    }

    public static bool ShowsError(VoiceSessionState state) => state == VoiceSessionState.Error;

    /// <summary>
    /// Whether a new take may start. Error recovers on its own; every busy
    /// state (transcribe, enhance, insert, capture, catchup replay) holds the
    /// window still.
    /// </summary>
    public static bool CanStartTake(VoiceSessionState state)
        => state is VoiceSessionState.Ready
            or VoiceSessionState.Recording
            or VoiceSessionState.Error;

    /// <summary>
    /// True while the window must hold still: a pass is running.
    /// </summary>
    public static bool IsBusy(VoiceSessionState state)
        => state is VoiceSessionState.Transcribing
            or VoiceSessionState.Enhancing
            or VoiceSessionState.Inserting
            or VoiceSessionState.Capturing
            or VoiceSessionState.ConfirmRun;

    /// <summary>True while the engine is loading.</summary>
    public static bool IsLoading(VoiceSessionState state)
        => state == VoiceSessionState.LoadingEngine;

    /// <summary>Holds the window visible on top of cue mode's generic rule.</summary>
    public static bool KeepsVisible(VoiceSessionState state)
        => IsBusy(state) || IsLoading(state);

    /// <summary>
    /// Whether the popup should stay up: busy and loading holds, a missing model,
    /// or an error.
    /// </summary>
    public static bool HoldsOverlay(VoiceSessionState state)
        => KeepsVisible(state) || state is VoiceSessionState.NeedsModel or VoiceSessionState.Error;

    /// <summary>
    /// Whether a busy pass should switch the header text and chrome to Hot.
    /// Enhance and Confirm keep their own look.
    /// </summary>
    public static bool UsesHotChrome(VoiceSessionState state)
        => IsBusy(state) && state != VoiceSessionState.Enhancing
                         && state != VoiceSessionState.ConfirmRun;

    /// <summary>
    /// The brush for <paramref name="state"/>'s text and chrome, so the
    /// shell and the spin painter cannot disagree on what a state looks like.
    /// <c>null</c> for every idle state.
    /// </summary>
    public static string? StateBrushKey(VoiceSessionState state)
    {
        // Recording and Error share the danger brush; busy and loading states get pine.
        if (state == VoiceSessionState.Recording || state == VoiceSessionState.Error)
        {
            return "DangerBrush";
        }

        if (IsBusy(state) || IsLoading(state))
        {
            return "PineBrush";
        }

        return null;
    }

    /// <summary>
    /// Which embedded status-tile resource to load for <paramref name="state"/>.
    /// Pure so the mark-only warning tile is unit-testable without loading pixels.
    /// </summary>
    /// <param name="modeBrushKey">
    /// The dictation mode's brush key; a warning brush there also selects the
    /// mark-only tile.
    /// </param>
    public static string TileStem(VoiceSessionState state, string? modeBrushKey)
    {
        // Recording has its own mark; a warning state or mode brush gets the
        // mark-only tile, everything else the plain tile.
        if (state == VoiceSessionState.Recording)
        {
            // Recording is checked first, so its danger brush never selects the warning mark tile.
            return "voice-recording-mark";
        }

        // A warning from either the state or the mode is enough to get the mark-only tile.
        return IsWarningBrush(StateBrushKey(state)) || IsWarningBrush(modeBrushKey)
            ? "voice-mark"
            : "voice";
    }

    private static bool IsWarningBrush(string? key)
        => key is "DangerBrush" or "WarningBrush";

    /// <summary>
    /// Whether the Enhance footer pulse should play. Only true while an
    /// enhance pass is active.
    /// </summary>
    public static bool PulsesEnhance(VoiceSessionState state)
        => state == VoiceSessionState.Enhancing;

    /// <summary>Whether the held-run confirm pulse should play.</summary>
    public static bool PulsesConfirm(VoiceSessionState state)
        => state == VoiceSessionState.ConfirmRun;

    /// <summary>
    /// Whether the signal bars should pulse, which covers both the engine load
    /// and the model download waits.
    /// </summary>
    public static bool PulsesBars(VoiceSessionState state)
        => IsLoading(state) || state == VoiceSessionState.NeedsModel;

    /// <summary>Keeps the tail of a long partial; see <see cref="PartialMaxChars"/>.</summary>
    public static string TrimPartial(string text)
    {
        var trimmed = text.Trim();
        if (trimmed.Length <= PartialMaxChars)
        {
            return trimmed;
        }

        // Keeps the last 28 chars after an ellipsis, so the result is 29 chars long at most.
        return "…" + trimmed[^PartialMaxChars..];
    }
}
