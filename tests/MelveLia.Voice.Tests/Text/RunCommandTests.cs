/*
 * Covers snippets and run commands: storing cues, matching a whole take to a script, building the
 * process start for each script kind, and refusing paths that do not resolve. Scripts are empty
 * files in a "my scripts" folder, whose space exercises quoting.
 */
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.Text;

namespace MelveLia.Voice.Tests;

[Collection("VoicePaths")]
public class RunCommandTests
{
    private readonly string _root = Directory.CreateTempSubdirectory("voice-commands").FullName;

    public RunCommandTests() => VoicePaths.SetRootForTests(_root);

    private string Script(string name)
    {
        var path = Path.Combine(_root, "my scripts", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "");
        return path;
    }

    [Fact]
    public void SnippetsAndCommandsAreAddedAndMatchOnlyAWholeTake()
    {
        // The cue's double space is normalized, and the expansion swallows the take's closing full
        // stop.
        Assert.True(SnippetStore.Upsert("my  address", "1 Main St"));
        Assert.Equal("Ship to 1 Main St", SnippetStore.Expand("Ship to my address.", SnippetStore.Load(), out _));

        var script = Script("build.cmd");
        Assert.True(RunCommandStore.Upsert("Open  Build", script, "--fast"));
        // The cue "send it" is refused.
        Assert.False(RunCommandStore.Upsert("send it", script));
        var cfg = new VoiceConfig { RunCommands = true };
        // Case and a trailing full stop are ignored, but extra words around the cue or a password
        // field give no match.
        Assert.Equal(script, RunCommandStore.MatchWholeTake("open build.", cfg, password: false)?.Path);
        Assert.Null(RunCommandStore.MatchWholeTake("please open build now", cfg, password: false));
        Assert.Null(RunCommandStore.MatchWholeTake("open build", cfg, password: true));
        Assert.True(RunCommandStore.Remove("open build"));
        Assert.Empty(RunCommandStore.List());
    }

    /// <summary>
    /// A .ps1 goes through pwsh or powershell with -File, and a .cmd through cmd.exe with the path
    /// and arguments wrapped in outer quotes. An .exe starts directly. Each kind runs in the
    /// script's own folder.
    /// </summary>
    [Theory]
    [InlineData("build.ps1", "pwsh.exe|powershell.exe", "-NoProfile -ExecutionPolicy Bypass -File \"{0}\" --fast")]
    [InlineData("build.cmd", "cmd.exe", "/d /s /c \"\"{0}\" --fast\"")]
    [InlineData("build.exe", "{0}", "--fast")]
    public void EachKindOfFileStartsThroughItsHost(string name, string host, string args)
    {
        var path = Script(name);
        Assert.True(RunCommandRunner.TryBuildStartInfo(
            new RunCommandEntry { Cue = "build", Path = path, Arguments = "--fast" }, out var psi, out var ext));
        Assert.Contains(host.Split('|'), h => psi!.FileName.EndsWith(string.Format(h, path), StringComparison.Ordinal));
        Assert.Equal(string.Format(args, path), psi!.Arguments);
        Assert.Equal((Path.GetExtension(name), Path.GetDirectoryName(path)), (ext, psi.WorkingDirectory));
    }

    /// <summary>
    /// A relative path, a missing file, a .txt and a path with trailing shell text all fail to
    /// resolve.
    /// </summary>
    [Theory]
    [InlineData("relative/build.cmd")]
    [InlineData("{0}/missing.cmd")]
    [InlineData("{0}/notes.txt")]
    [InlineData("{0}/build.cmd & calc")]
    public void OnlyARootedExistingScriptResolves(string path)
    {
        Script("build.cmd");
        File.WriteAllText(Path.Combine(_root, "notes.txt"), "");
        Assert.False(RunCommandStore.TryResolvePath(string.Format(path, _root), out _));
    }
}
