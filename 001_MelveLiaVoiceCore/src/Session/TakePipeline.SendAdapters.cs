using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.Packs;
using MelveLia.Voice.Core.Text;

namespace MelveLia.Voice.Core.Session;

/// <summary>
/// Production <see cref="ITakeMatchers"/>: checks the run-command store and
/// the app pack store.
/// </summary>
public sealed class StoreTakeMatchers : ITakeMatchers
{
    public static readonly StoreTakeMatchers Instance = new();

    public RunCommandEntry? MatchRun(string text)
    {
        // Config is reloaded on every match, so setting changes apply to the next take.
        var cfg = VoiceConfig.Load();
        if (!cfg.RunCommands)
        {
            return null;
        }

        return RunCommandStore.MatchWholeTake(
            text, cfg, password: false, DictionaryStore.Load());
    }

    /// <summary>
    /// password is fixed to false here for both matchers.
    /// </summary>
    public AppPackMatch? MatchPack(string text) =>
        AppPackStore.MatchWholeTake(text, password: false);

    public bool IsPackSurface(string? process) => AppPackCatalog.OwnsProcess(process);
}
