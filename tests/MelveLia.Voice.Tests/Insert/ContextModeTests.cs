/*
 * Resolves a context mode for a process: a user's per-app entry beats the built-in table, which
 * beats the global insert mode, and an unknown global mode becomes default. Line breaks go out as
 * Shift+Enter in chat mode or a browser, but not in email mode or a password field.
 */
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.Insert;

namespace MelveLia.Voice.Tests;

public class ContextModeTests
{
    [Theory]
    [InlineData("Slack.exe", null, "default", "chat")]  // the built-in table
    [InlineData("slack", "SLACK.exe", "default", "code")] // the user's own entry wins
    [InlineData("chrome", null, "email", "email")]       // a browser follows the global mode
    [InlineData(null, null, "bogus", "default")]
    public void TheModeComesFromTheAppThenTheGlobalSetting(string? process, string? userApp, string insertMode, string mode)
    {
        // A user key that differs from the process name in case and in the .exe suffix still
        // matches.
        var cfg = new VoiceConfig { InsertMode = insertMode };
        if (userApp is not null) cfg.AppModes[userApp] = "code";
        Assert.Equal(mode, ContextMode.Resolve(process, cfg).Id);
    }

    [Fact]
    public void AModeOverlaysOnlyTheChoicesItHas()
    {
        // Code mode turns punctuation off and adds no trailing space, while default mode keeps
        // LocalPolish as set.
        var cfg = new VoiceConfig { AutoPunctuate = true, LocalPolish = true };
        Assert.False(ContextMode.Code.Overlay(cfg).AutoPunctuate);
        Assert.True(ContextMode.Default.Overlay(cfg).LocalPolish);
        Assert.Equal("code", ContextMode.Code.Overlay(cfg).InsertMode);
        Assert.Equal("x", ContextMode.Code.ApplyTrailingSpace("x"));
    }

    [Theory]
    [InlineData("chat", "notepad", false, true)]
    [InlineData("default", "chrome", false, true)]
    [InlineData("email", "chrome", false, false)]
    [InlineData("chat", "slack", true, false)] // a password gets plain Enter
    public void ChatAndBrowsersTypeLineBreaksAsShiftEnter(string mode, string process, bool password, bool shiftEnter) =>
        Assert.Equal(shiftEnter, ContextMode.TypesLineBreaksAsShiftEnter(ContextMode.Named(mode), process, password));
}
