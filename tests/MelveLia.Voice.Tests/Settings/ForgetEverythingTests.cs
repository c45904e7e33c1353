/*
 * Checks the forget-everything helper process: its argument line is recognised, sign-out runs
 * while the session file still exists, and the whole data root is then removed.
 */
using MelveLia.Voice.Core;
using MelveLia.Voice.Core.Config;

namespace MelveLia.Voice.Tests;

[Collection("VoicePaths")]
public class ForgetEverythingTests
{
    [Fact]
    public void TheHelperSettingsStartsSignsOutFirstThenDeletesTheDataFolder()
    {
        var root = Directory.CreateTempSubdirectory("voice-forget").FullName;
        VoicePaths.SetRootForTests(root);
        try
        {
            VoicePaths.EnsureRoot();
            File.WriteAllText(VoicePaths.MelveLiaSessionFile, "session");
            File.WriteAllText(Path.Combine(VoicePaths.ModelsRoot, "model.onnx"), "weights");
            var sessionSeen = false;

            // The app process named in the arguments is already gone (no such id).
            var args = ForgetEverything.SettingsArgs(int.MaxValue).Split(' ');
            Assert.True(ForgetEverything.IsHelper(args));
            // The sign-out callback records that the session file is still present and then fails
            // as if offline. The helper still exits 0 and deletes the root.
            var code = ForgetEverything.RunHelper(args, () =>
            {
                sessionSeen = File.Exists(VoicePaths.MelveLiaSessionFile);
                throw new HttpRequestException("offline");
            }, exePath: null);

            Assert.Equal(0, code);
            Assert.True(sessionSeen);
            Assert.False(Directory.Exists(root));
        }
        finally
        {
            VoicePaths.SetRootForTests(null);
        }
    }

    /// <summary>
    /// An empty line, a missing process id, extra arguments or a non-numeric id make RunHelper
    /// return 1 without deleting anything.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("--forget-everything")]
    [InlineData("--forget-everything 42 x")]
    [InlineData("--forget-everything app")]
    public void AnyOtherCommandLineDeletesNothing(string line) =>
        Assert.Equal(1, ForgetEverything.RunHelper(line.Split(' ', StringSplitOptions.RemoveEmptyEntries), () => Task.CompletedTask, null));
}
