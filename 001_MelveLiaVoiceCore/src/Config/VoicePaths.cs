/*
 * Maps the app's named files and folders to locations under one root directory, with models, logs,
 * recordings and updates nested in subfolders. The test setters swap the root and clear
 * VoiceConfig's snapshot. EnsureRoot creates the top-level folders.
 */
namespace MelveLia.Voice.Core.Config;

public static class VoicePaths
{
    /// <summary>
    /// The lookup order is the test override, then the test default, then
    /// %LOCALAPPDATA%\MelveLia\Voice. Every path below is derived from Root on each access, so
    /// changing the root moves all of them at once.
    /// </summary>
    private static string? _overrideRoot;
    private static string? _testDefaultRoot;

    /// <summary>Test-only: point at a temp directory without calling EnsureRoot().</summary>
    public static void SetRootForTests(string? root)
    {
        _overrideRoot = root;
        // ConfigFile moves with Root, so the config snapshot is cleared to avoid reusing settings
        // read from the old location. Passing null falls back to the next root in the lookup
        // order.
        Config.VoiceConfig.ResetSnapshot();
    }

    internal static void UseTestDefaultRoot(string root)
    {
        _testDefaultRoot = root;
        Config.VoiceConfig.ResetSnapshot();
    }

    public static string Root
        => _overrideRoot
           ?? _testDefaultRoot
           ?? Path.Combine(
               Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
               "MelveLia", "Voice");

    public static string ConfigFile => Path.Combine(Root, "config.json");
    public static string SetupChoicesFile => Path.Combine(Root, "setup-choices.json");
    public static string DictionaryFile => Path.Combine(Root, "dictionary.json");
    public static string SnippetsFile => Path.Combine(Root, "snippets.json");
    public static string CommandsFile => Path.Combine(Root, "commands.json");
    public static string AppPacksFile => Path.Combine(Root, "app-packs.json");
    public static string HistoryFile => Path.Combine(Root, "history.json");

    public static string ModelsRoot => Path.Combine(Root, "models");
    public static string LogsRoot => Path.Combine(Root, "logs");
    /// <summary>
    /// Recordings sit under the logs folder, so moving LogsRoot moves them too.
    /// </summary>
    public static string RecordingsRoot => Path.Combine(LogsRoot, "recordings");

    public static string UpdatesRoot => Path.Combine(Root, "updates");
    public static string UpdateCheckNowFile => Path.Combine(UpdatesRoot, "check-now");
    public static string UpdatePostponeFile => Path.Combine(UpdatesRoot, "postpone-until.txt");
    public static string UpdateLogFile => Path.Combine(Root, "update.log");
    public static string MuteHealFile => Path.Combine(Root, "mute-heal.json");
    public static string MelveLiaSessionFile => Path.Combine(Root, "melvelia-session.bin");
    public static string ParakeetV3Dir => Path.Combine(ModelsRoot, "parakeet-v3");
    public static string RewriteModelsRoot => Path.Combine(ModelsRoot, "rewrite");

    /// <summary>
    /// Creates the root plus the models, logs and updates folders; Directory.CreateDirectory does
    /// nothing for folders that already exist. Deeper folders such as recordings, parakeet-v3 and
    /// rewrite are not created here.
    /// </summary>
    public static void EnsureRoot()
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(ModelsRoot);
        Directory.CreateDirectory(LogsRoot);
        Directory.CreateDirectory(UpdatesRoot);
    }
}
