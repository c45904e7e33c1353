/*
 * These tests check that the updater's command line survives a round trip from UpdaterArgs to a
 * list of strings and back through Parse. They also check that Parse throws FormatException when a
 * required switch is cut off or a bad switch is appended. A last test checks that
 * SetupCheck.Verify compares the hash of the whole setup file, even on a stream that has already
 * been read from. It also checks that a hash mismatch is reported before any signer check.
 */
using System.Security.Cryptography;
using MelveLia.Voice.Updater;

namespace MelveLia.Voice.Tests;

public class UpdaterArgsTests
{
    /// <summary>The line as the app builds it for the updater (AppUpdateService.TryStartApply).</summary>
    private static List<string> Line(bool extras = false) => new UpdaterArgs
    {
        WaitPid = 4711,
        Setup = @"C:\Users\a\AppData\Local\MelveLia\Voice\updates\setup.exe",
        Relaunch = @"\\host\share\Voice\MelveLia.Voice.App.exe",
        SetupLog = "D:/logs/setup.log",
        UpdateLog = @"C:\logs\update.log",
        Sha256 = new string('A', 32) + new string('f', 32),
        Badge = extras ? @"C:\u\voice-64.png" : null,
        NoWindow = extras,
    }.ToArguments();

    [Fact]
    public void ParseReadsTheLineTheAppBuilds()
    {
        // With extras set, Badge and NoWindow are filled in, so Parse has to read both optional
        // switches.
        var a = UpdaterArgs.Parse(Line(extras: true));
        Assert.Equal(4711, a.WaitPid);
        Assert.Equal(@"\\host\share\Voice\MelveLia.Voice.App.exe", a.Relaunch);
        Assert.Equal(@"C:\u\voice-64.png", a.Badge);
        Assert.True(a.NoWindow);
        // Serialising the parsed result must give exactly the same list, so Parse and ToArguments
        // agree on switch order and quoting.
        Assert.Equal(Line(extras: true), a.ToArguments());
        // The setup log path keeps its forward slashes and is quoted inside /LOG.
        Assert.Equal(@"/VERYSILENT /NORESTART /SUPPRESSMSGBOXES /SP- /LOG=""D:/logs/setup.log""", a.SetupCommandLine());
    }

    /// <summary>
    /// Line() without extras has six switch/value pairs, which is twelve strings. Keeping 10 cuts
    /// off the last pair. Keeping all 12 makes the line valid, and the appended strings alone must
    /// make Parse refuse it: a repeated or badly valued switch, an unknown switch, or a switch with
    /// no value.
    /// </summary>
    [Theory]
    [InlineData(10)] // no --sha256
    [InlineData(12, "--wait-pid", "0")]
    [InlineData(12, "--wait-pid", "-5")]
    [InlineData(12, "--wait-pid", "99999999999")]
    [InlineData(12, "--setup", "setup.exe")]
    [InlineData(12, "--setup", @"C:setup.exe")]
    [InlineData(12, "--setup", "/tmp/setup.exe")]
    [InlineData(12, "--setup-log", @"C:\a ""b\setup.log")]
    [InlineData(12, "--badge", "")]
    [InlineData(12, "--sha256", "abc")]
    [InlineData(12, "--sha256", "g234567890123456789012345678901234567890123456789012345678901234")]
    [InlineData(12, "--bogus", "x")]
    [InlineData(12, "--relaunch")]
    public void ParseRefusesABadLine(int keep, params string[] extra)
        => Assert.Throws<FormatException>(() => UpdaterArgs.Parse([.. Line().Take(keep), .. extra]));

    [Fact]
    public void VerifyRefusesAWrongHashOfTheWholeFileBeforeAuthenticode()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "not the setup");
        var whole = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));
        // ReadByte moves the held stream forward by one byte. The reported hash must still equal
        // the one taken over the full file bytes.
        using var held = SetupCheck.Hold(path);
        held.ReadByte();
        // An all-zero expected hash never matches, so Verify has to return the mismatch message
        // instead of going on to the signer check.
        var expected = new string('0', 64);
        Assert.Equal("sha256 " + whole + " is not the verified " + expected,
            SetupCheck.Verify(held, path, expected, SetupCheck.PinnedSigner));
    }
}
