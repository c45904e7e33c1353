/*
 * Checks config persistence in a temp data folder. Update writes snake_case JSON,
 * SetupChoices.ApplyPending applies the installer's one-time choices file, and Load recovers from
 * a corrupt file and drops retired keys.
 */
using MelveLia.Voice.Core.Config;

namespace MelveLia.Voice.Tests;

[Collection("VoicePaths")]
public class VoiceConfigTests
{
    private readonly string _root = Directory.CreateTempSubdirectory("voice-config").FullName;

    public VoiceConfigTests() => VoicePaths.SetRootForTests(_root);

    [Fact]
    public void SettingsAreSavedLoadedAndInstallerChoicesAppliedOnce()
    {
        VoiceConfig.Update(c => c.SpokenCommands = true);
        // One unknown key sits beside two known ones; values are JSON booleans.
        File.WriteAllText(VoicePaths.SetupChoicesFile, "{\"local_ai_rewrite\":true,\"history_enabled\":false,\"unknown\":true}");
        var outcome = SetupChoices.ApplyPending()!;
        // Known keys come back as key=value and unknown ones as ignored; the file is then deleted,
        // so a second call returns null.
        Assert.Equal("history_enabled=false local_ai_rewrite=true | unknown", string.Join(" ", outcome.Applied.Order()) + " | " + string.Join(" ", outcome.Ignored));
        Assert.False(File.Exists(VoicePaths.SetupChoicesFile));
        Assert.Null(SetupChoices.ApplyPending());

        // After the root is set again, Load must see the Update and both installer choices
        // together.
        VoicePaths.SetRootForTests(_root);
        var cfg = VoiceConfig.Load();
        Assert.Equal((true, true, false), (cfg.SpokenCommands, cfg.LocalAiRewrite, cfg.HistoryEnabled));
        Assert.Contains("\"spoken_commands\": true", File.ReadAllText(VoicePaths.ConfigFile));
    }

    [Fact]
    public void ACorruptFileIsKeptAsideAndDefaultsWritten()
    {
        // For truncated JSON, Load falls back to defaults, moves the bad file aside with a
        // corrupt- suffix and writes a fresh default file.
        File.WriteAllText(VoicePaths.ConfigFile, "{ \"spoken_commands\": tru");
        Assert.False(VoiceConfig.Load().SpokenCommands);
        Assert.Single(Directory.GetFiles(_root, "config.json.corrupt-*"));
        Assert.Contains("push_to_talk", File.ReadAllText(VoicePaths.ConfigFile));
    }

    [Fact]
    public void RetiredKeysAreStrippedOnLoad()
    {
        // Load rewrites the file without the retired key while keeping the valid value.
        File.WriteAllText(VoicePaths.ConfigFile, "{ \"spoken_commands\": true, \"xai_api_key\": \"sk-old\" }");
        Assert.True(VoiceConfig.Load().SpokenCommands);
        Assert.DoesNotContain("xai_api_key", File.ReadAllText(VoicePaths.ConfigFile));
    }
}
