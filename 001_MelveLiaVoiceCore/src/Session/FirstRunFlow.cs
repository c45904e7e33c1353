using MelveLia.Voice.Core.Config;

namespace MelveLia.Voice.Core.Session;

/// <summary>
/// Pure state for the first-run flow. The shell renders it and owns the UI; the
/// sequencing, content, and skip rules all live here so they are unit tested
/// without a window.
///
/// Every step but the last offers skip-all, and skipping still finishes setup.
/// The model download is handled elsewhere: the flow asks whether it is ready
/// and, while it is not, the final step says so instead of accepting a take it
/// could not transcribe.
/// </summary>
public sealed class FirstRunFlow
{
    /// <summary>Success line shown after a real dictation lands.</summary>
    public const string PracticeSuccess = "It works. Your words go wherever the cursor is.";

    private readonly FirstRunStep[] _steps;
    private int _index;

    /// <param name="chordDisplay">The dictation chord as typed, e.g. "Ctrl+`".</param>
    /// <param name="offerConnect">Include the MelveLia connect step.</param>
    /// <param name="modelReady">Whether the speech model is already on disk.</param>
    public FirstRunFlow(string chordDisplay, bool offerConnect, bool modelReady = false)
    {
        // A blank chord falls back to generic wording so Detail never reads "hold  in any app".
        Chord = string.IsNullOrWhiteSpace(chordDisplay) ? "the dictation key" : chordDisplay.Trim();
        ModelReady = modelReady;
        // Practice is always last, so IsLastStep and the model wait both apply to it.
        _steps = offerConnect
            ? new[] { FirstRunStep.Welcome, FirstRunStep.Microphone, FirstRunStep.Connect, FirstRunStep.Practice }
            : new[] { FirstRunStep.Welcome, FirstRunStep.Microphone, FirstRunStep.Practice };
    }

    /// <summary>The dictation chord as typed, shown back to the user.</summary>
    public string Chord { get; }

    /// <summary>Whether the speech model is on disk. Updated as the download lands.</summary>
    public bool ModelReady { get; set; }

    /// <summary>Step being shown now.</summary>
    public FirstRunStep Step =>
        _index < _steps.Length ? _steps[_index] : FirstRunStep.Done;

    /// <summary>True once every step has been answered or skipped.</summary>
    public bool IsDone => Step == FirstRunStep.Done;

    /// <summary>True when the window should open the microphone while this step is up.</summary>
    public bool OpensMic => Step == FirstRunStep.Microphone;

    /// <summary>
    /// True when the practice step is up but the model is still arriving. The
    /// window waits on this instead of listening, so dictation cannot start and
    /// then sit in a transcribe phase with nothing to give it back.
    /// </summary>
    public bool WaitingForModel => Step == FirstRunStep.Practice && !ModelReady;

    /// <summary>True when dictation can actually be tried right now.</summary>
    public bool AcceptsDictation => Step == FirstRunStep.Practice && ModelReady;

    /// <summary>Steps counted in the footer, Welcome excluded.</summary>
    public int StepCount => _steps.Length - 1;

    /// <summary>Position for the footer, or 0 on Welcome and Done.</summary>
    public int StepNumber
    {
        // Since Welcome is at index 0, the index of any later step is already its 1-based footer
        // number.
        get
        {
            var step = Step;
            return step == FirstRunStep.Welcome || step == FirstRunStep.Done ? 0 : _index;
        }
    }

    /// <summary>True on the last step: Next becomes Done and Skip all is hidden.</summary>
    public bool IsLastStep => _index == _steps.Length - 1;

    /// <summary>Skip-all is offered everywhere but the last step.</summary>
    public bool CanSkip => !IsDone && !IsLastStep;

    /// <summary>Move to the next step. No-op once done.</summary>
    public FirstRunStep Next()
    {
        // The index stops at Length, so repeated Next calls after the end stay on Done.
        if (_index < _steps.Length)
        {
            _index++;
        }

        return Step;
    }

    /// <summary>Finish setup now. Skipped steps stay skipped.</summary>
    public FirstRunStep SkipAll()
    {
        // Jumping past the last step lands on Done directly; no step is visited on the way.
        _index = _steps.Length;
        return Step;
    }

    /// <summary>Primary button label: "Set up" on welcome, "Done" on the last step, else "Next".</summary>
    public string PrimaryLabel
    {
        get
        {
            if (Step == FirstRunStep.Welcome)
            {
                return "Set up";
            }

            // With Welcome at index 0, IsLastStep cannot be true there, so "Set up" never hides
            // "Done".
            return IsLastStep ? "Done" : "Next";
        }
    }

    /// <summary>Secondary label for the skip-all button.</summary>
    public string SkipLabel => Step == FirstRunStep.Welcome ? "Skip setup" : "Skip";

    /// <summary>Heading for the current step.</summary>
    public string Heading
    {
        get
        {
            return Step switch
            {
                FirstRunStep.Welcome => ModelReady ? "Voice model ready" : "Welcome to MelveLia Voice",
                FirstRunStep.Microphone => "Check your microphone",
                FirstRunStep.Connect => "Connect MelveLia",
                FirstRunStep.Practice => ModelReady ? "Try the shortcut" : "Almost ready",
                _ => "All set",
            };
        }
    }

    /// <summary>Body text for the current step, with the live chord substituted.</summary>
    public string Detail
    {
        get
        {
            return Step switch
            {
                FirstRunStep.Welcome => ModelReady
                    ? "Dictation runs on this PC now. Take a minute to check your mic and try the shortcut, or skip."
                    : "The voice model is downloading in the background. Check your mic while it finishes, or skip.",
                FirstRunStep.Microphone =>
                    "Pick the mic to use, then say something. The bar moves when Voice can hear you.",
                FirstRunStep.Connect =>
                    "Optional. Connect your MelveLia account to add tasks by voice. You can also do this later in Settings.",
                FirstRunStep.Practice => ModelReady
                    ? "Click in the box, hold " + Chord + ", say hello, then let go."
                    : "The voice model is still downloading. This step starts on its own when it's done.",
                _ => "Hold " + Chord + " in any app to dictate.",
            };
        }
    }

    /// <summary>Footer text: "Step 2 of 3" or empty on Welcome and Done.</summary>
    public string StepLabel
    {
        get
        {
            var n = StepNumber;
            // e.g. with Connect offered, Practice reads "Step 3 of 3".
            return n == 0 ? "" : "Step " + n + " of " + StepCount;
        }
    }

    /// <summary>
    /// Whether to mark setup done without the flow ever showing, because the
    /// model is already present. Returns true when it flipped the flag and
    /// caller should save.
    /// </summary>
    public static bool MarkDoneIfModelPresent(VoiceConfig cfg, bool modelReady)
    {
        // Returns false when already done so the caller does not save a config that did not
        // change.
        if (cfg.FirstRunDone || !modelReady)
        {
            return false;
        }

        cfg.FirstRunDone = true;
        return true;
    }

    /// <summary>Whether launch should open the flow at all.</summary>
    public static bool ShouldOffer(VoiceConfig cfg) => !cfg.FirstRunDone;
}
