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

    [Theory]
    [InlineData(new string[0])]
    [InlineData(new[] { "--forget-everything" })]
    [InlineData(new[] { "--forget-everything", "42", "x" })]
    [InlineData(new[] { "--forget-everything", "app" })]
    public void AnyOtherCommandLineDeletesNothing(string[] args) =>
        Assert.Equal(1, ForgetEverything.RunHelper(args, () => Task.CompletedTask, null));
}
