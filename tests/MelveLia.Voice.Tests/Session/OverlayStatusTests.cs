/*
 * Checks the overlay's mapping from a session state to its visible label and to whether a new take
 * may start.
 */
using MelveLia.Voice.Core.Session;

namespace MelveLia.Voice.Tests;

public class OverlayStatusTests
{
    /// <summary>
    /// A busy notice shows outside Recording but not during it. While recording, a non-empty
    /// partial transcript is the label, and once transcribing, late partial text is ignored.
    /// </summary>
    [Theory]
    [InlineData(VoiceSessionState.Recording, "so the plan", null, "so the plan")]
    [InlineData(VoiceSessionState.Recording, "", "Still finishing", "Recording")] // recording owns the cue
    [InlineData(VoiceSessionState.Inserting, "", "Still finishing", "Still finishing")]
    [InlineData(VoiceSessionState.Transcribing, "late words", null, "Transcribing")]
    [InlineData(VoiceSessionState.Error, "", null, "Something went wrong")]
    public void TheCueShowsWhatTheSessionIsDoing(VoiceSessionState state, string partial, string? notice, string label) =>
        Assert.Equal(label, OverlayStatus.Label(state, partial, busyNotice: notice));

    /// <summary>
    /// ConfirmRun counts as busy and blocks a take, while NeedsModel is neither busy nor able to
    /// start one.
    /// </summary>
    [Theory]
    [InlineData(VoiceSessionState.Ready, true, false)]
    [InlineData(VoiceSessionState.Recording, true, false)]
    [InlineData(VoiceSessionState.ConfirmRun, false, true)]
    [InlineData(VoiceSessionState.NeedsModel, false, false)]
    public void ATakeStartsOnlyWhenNothingIsBusy(VoiceSessionState state, bool canStart, bool busy)
    {
        Assert.Equal(canStart, OverlayStatus.CanStartTake(state));
        Assert.Equal(busy, OverlayStatus.IsBusy(state));
    }
}
