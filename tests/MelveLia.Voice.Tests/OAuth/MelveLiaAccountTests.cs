/*
 * Signs in through the account against the test server, using a plain HTTP client as the browser.
 * It then covers disconnect, token refresh and the site-origin rules.
 */
using System.Net;
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.OAuth;

namespace MelveLia.Voice.Tests;

[Collection(MelveLiaCollection.Name)]
public class MelveLiaAccountTests
{
    [Fact]
    public async Task ConnectRefusesAForeignStateThenStoresTheSession()
    {
        using var rig = new MelveLiaRig();
        rig.Server.AddList("Errands");
        var (connect, url) = await rig.StartConnectAsync();
        // While a sign-in waits, the URL the account tried to open is offered for copying.
        Assert.Equal(url, rig.Account.Snapshot().AuthorizeUrlToCopy);
        var callback = rig.Server.Authorize(url);
        using var browser = MelveLiaRig.Browser();

        // Altering the state parameter makes the callback answer 400, leaves the connect pending
        // and writes no session.
        var forged = await browser.GetAsync(callback.Replace("state=", "state=x"));
        Assert.Equal(HttpStatusCode.BadRequest, forged.StatusCode);
        Assert.False(connect.IsCompleted);
        Assert.Null(OAuthSessionStore.Load(VoicePaths.MelveLiaSessionFile));

        (await browser.GetAsync(callback)).EnsureSuccessStatusCode();
        // The genuine callback completes the connect: the email and lists arrive and the copy URL
        // is cleared.
        await connect.WaitAsync(TimeSpan.FromSeconds(10));
        var info = rig.Account.Snapshot();
        Assert.Equal(MelveLiaSignInState.Connected, info.State);
        Assert.Equal(rig.Server.Email, info.Email);
        Assert.Equal(["Errands"], info.Lists);
        Assert.Null(info.AuthorizeUrlToCopy);
        // The plan grants nothing until the server says so; a refresh then tells the listeners.
        var session = OAuthSessionStore.Load(VoicePaths.MelveLiaSessionFile)!;
        // A new session has no features, though the stamp already names the user.
        Assert.Empty(session.Features);
        Assert.Equal(rig.Server.UserId, AccountStamp.Current()!.UserId);
        var changed = 0;
        rig.Account.FeaturesChanged += (_, _) => changed++;
        rig.Server.Grant(MelveLiaFeatures.HeyTower);
        await rig.Account.RefreshFeaturesAsync();
        await rig.Account.RefreshFeaturesAsync();
        // One grant followed by two refreshes raises FeaturesChanged once, so an unchanged set
        // raises nothing; the grant is saved to the session file.
        Assert.Equal(1, changed);
        Assert.Equal([MelveLiaFeatures.HeyTower], OAuthSessionStore.Load(VoicePaths.MelveLiaSessionFile)!.Features);
    }

    [Fact]
    public async Task DisconnectForgetsTheSession()
    {
        using var rig = new MelveLiaRig();
        await rig.ConnectAsync();
        await rig.Account.DisconnectAsync();
        Assert.Equal(MelveLiaSignInState.Disconnected, rig.Account.Snapshot().State);
        // Disconnect clears the stamp, and a later token request fails without asking for a
        // reconnect.
        Assert.Null(AccountStamp.Current());
        var ex = await Assert.ThrowsAsync<MelveLiaAuthException>(() => rig.Account.EnsureAccessTokenAsync());
        Assert.False(ex.ReconnectNeeded);
    }

    [Fact]
    public async Task AnExpiredTokenIsRefreshedOnceForParallelCallers()
    {
        using var rig = new MelveLiaRig();
        await rig.ConnectAsync();
        rig.ExpireStoredToken();
        var sessions = await Task.WhenAll(Enumerable.Range(0, 6).Select(_ => Task.Run(() => rig.Account.EnsureAccessTokenAsync())));
        // Six parallel callers find the token expired, yet the server sees one refresh grant and
        // all of them get the same new token.
        Assert.Equal(1, rig.Server.RefreshGrants);
        Assert.Single(sessions.Select(s => s.AccessToken).Distinct());
    }

    [Fact]
    public async Task ARefusedRefreshAsksForANewSignInAndKeepsTheAccount()
    {
        using var rig = new MelveLiaRig();
        await rig.ConnectAsync();
        rig.ExpireStoredToken();
        rig.Server.RevokeRefreshTokens();
        var ex = await Assert.ThrowsAsync<MelveLiaAuthException>(() => rig.Account.EnsureAccessTokenAsync());
        Assert.True(ex.ReconnectNeeded);
        // A refused refresh moves the account to ReconnectNeeded and marks notes as needing a
        // reconnect rather than signing out; a second request fails the same way.
        Assert.Equal(MelveLiaSignInState.ReconnectNeeded, rig.Account.Snapshot().State);
        Assert.True(rig.Account.NotesNeedReconnect());
        // What waits for this account stays theirs.
        Assert.Equal(rig.Server.UserId, AccountStamp.Current()!.UserId);
        Assert.True((await Assert.ThrowsAsync<MelveLiaAuthException>(() => rig.Account.EnsureAccessTokenAsync())).ReconnectNeeded);
    }

    [Theory]
    [InlineData("https://service.example", "https://service.example")]
    [InlineData("https://Staging.Service.Example/", "https://staging.service.example")]
    [InlineData("https://service.example:443", "https://service.example")]
    [InlineData("http://service.example", null)]
    [InlineData("https://service.example.attacker.test", null)]
    [InlineData("https://user@service.example", null)]
    [InlineData("https://service.example:8443", null)]
    [InlineData("https://service.example/api", null)]
    [InlineData("https://service.example/?next=x", null)]
    [InlineData("https://localhost", null)]
    public void OnlyOurOwnOriginsAreAllowed(string url, string? origin)
    {
        // Normalize lowercases the host and drops a trailing slash and port 443. Plain http, a
        // host that only starts with the allowed one, user info, another port, a path, a query and
        // localhost all give null, and Require throws for each of them.
        Assert.Equal(origin, SiteOrigin.Normalize(url));
        if (origin is null) Assert.Throws<MelveLiaAuthException>(() => SiteOrigin.Require(url));
    }
}
