namespace MelveLia.Voice.Updater;

// The stage labels and the progress ease in one place so the look-and-feel
// harness and the window can never disagree about them.
internal static class UpdaterText
{
    public static string Headline(UpdaterStage stage) =>
        stage == UpdaterStage.Updated ? "Updated"
            : stage == UpdaterStage.Failed ? "Update not installed"
                : "Updating…";

    public static string Body(UpdaterStage stage) =>
        stage == UpdaterStage.Installing ? "Installing the new version…"
            : stage == UpdaterStage.Updated ? "Updated successfully."
                : stage == UpdaterStage.Failed ? "MelveLia Voice is starting again on the version you had."
                    : "Closing MelveLia Voice…";

    // Where the bar is headed when a stage shows: the two stages before and
    // during setup, and full when there is an answer.
    public const double ClosingTarget = 0.12;
    public const double InstallingTarget = 0.90;
    /// <summary>
    /// Each 40 ms tick closes 4.5% of the gap: from 0.04 toward 0.12 the first step reaches about
    /// 0.0436.
    /// </summary>
    public const double EaseRate = 0.045;

    public static double Target(UpdaterStage stage) =>
        stage == UpdaterStage.Closing ? ClosingTarget
            : stage == UpdaterStage.Installing ? InstallingTarget
                : 1.0;

    public static double EaseToward(double current, double target, double rate)
    {
        // A zero or negative rate jumps straight to the target instead of never moving.
        if (rate <= 0) return target;
        // The current value is clamped to 0..1 before stepping, so a stray value cannot push the
        // bar off its track.
        if (current < 0) current = 0;
        if (current > 1) current = 1;
        return current + (target - current) * rate;
    }
}
