using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.OAuth;
using MelveLia.Voice.Stubs;

namespace MelveLia.Voice.Tests;

/// <summary>The account, the outboxes and VoicePaths are process-wide, so these tests run alone.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class MelveLiaCollection
{
    public const string Name = "MelveLia account";
}

/// <summary>A temp data folder, the server stand-in behind the account's handler, and a browser to sign in with.</summary>
internal sealed class MelveLiaRig : IDisposable
{
    public MelveLiaServer Server { get; } = new();
    public MelveLiaAccount Account { get; } = new();
    private readonly string _root = Directory.CreateTempSubdirectory("voice-melvelia-").FullName;
    private TaskCompletionSource<string> _opened = NewOpened();

    public MelveLiaRig()
    {
        VoicePaths.SetRootForTests(_root);
        UserProtection.OffForTests = !OperatingSystem.IsWindows();
        MelveLiaAccount.CreateHandler = Server.CreateHandler;
        Account.OpenBrowser = url => _opened.SetResult(url);
    }

    /// <summary>Starts a sign-in and returns it with the address the browser was sent to.</summary>
    public async Task<(Task Connect, string Url)> StartConnectAsync()
    {
        _opened = NewOpened();
        var connect = Account.ConnectAsync();
        return (connect, await _opened.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    public async Task ConnectAsync()
    {
        var (connect, url) = await StartConnectAsync();
        using var browser = Browser();
        (await browser.GetAsync(Server.Authorize(url))).EnsureSuccessStatusCode();
        await connect.WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>The stored access token has lapsed; its refresh token is still good.</summary>
    public void ExpireStoredToken()
    {
        var session = OAuthSessionStore.Load(VoicePaths.MelveLiaSessionFile)!;
        session.ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(-1);
        OAuthSessionStore.Save(VoicePaths.MelveLiaSessionFile, session);
    }

    public static HttpClient Browser() => new(new SocketsHttpHandler { UseProxy = false });

    private static TaskCompletionSource<string> NewOpened() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    public void Dispose()
    {
        VoicePaths.SetRootForTests(null);
        Directory.Delete(_root, recursive: true);
    }
}
