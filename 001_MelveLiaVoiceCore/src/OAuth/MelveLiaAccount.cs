using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MelveLia.Voice.Core.Capture;
using MelveLia.Voice.Core.Config;

namespace MelveLia.Voice.Core.OAuth;

/// <summary>
/// The MelveLia account this PC is signed in to: the browser sign-in over a loopback redirect, the
/// stored session and its token refresh, and what the settings show of it (email, lists, features).
/// Every client asks it for a current token and an <see cref="HttpClient"/>, so the origin a token
/// goes to is always the one it was issued by.
/// </summary>
public sealed class MelveLiaAccount
{
    // The sign-in service's addresses under the origin, the only place they are written.
    internal const string AuthorizePath = "/oauth/authorize";
    internal const string TokenPath = "/oauth/token";
    internal const string MePath = "/api/me";
    internal const string ListsPath = "/api/lists";
    internal const string ClientId = "melvelia-voice";

    private const string SignedOutMessage = "Connect MelveLia in Settings first.";
    private const string SignInAgainMessage = "MelveLia signed this PC out. Sign in again in Settings.";

    /// <summary>How long a sign-in waits for the browser before giving up.</summary>
    private static readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(5);

    /// <summary>A token this close to expiry is refreshed first, so it does not lapse mid-request.</summary>
    private static readonly TimeSpan ExpiryMargin = TimeSpan.FromMinutes(1);

    public static MelveLiaAccount Default { get; } = new();

    /// <summary>Tests hand in the server stand-in here. Production talks to the network, no redirects.</summary>
    internal static Func<HttpMessageHandler> CreateHandler { get; set; } =
        static () => new HttpClientHandler { AllowAutoRedirect = false };

    /// <summary>Opens the sign-in address; tests play the browser instead.</summary>
    internal Action<string> OpenBrowser { get; set; } =
        static url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();

    private readonly SingleFlightRefresh<OAuthSession> _refresh;
    private IReadOnlyList<string> _lists = [];
    private string? _authorizeUrl;

    internal MelveLiaAccount()
    {
        _refresh = new SingleFlightRefresh<OAuthSession>(LoadSession, SignedOutMessage);
    }

    /// <summary>Raised when the plan's features may have changed: after a sign-in, a sign-out, or a refresh that found new ones.</summary>
    public event EventHandler? FeaturesChanged;

    private static string SessionPath => VoicePaths.MelveLiaSessionFile;

    private static OAuthSession? LoadSession() => OAuthSessionStore.Load(SessionPath);

    public HttpClient CreateHttp() => new(CreateHandler(), disposeHandler: true) { Timeout = TimeSpan.FromSeconds(30) };

    public MelveLiaConnectionInfo Snapshot()
    {
        var session = LoadSession();
        var state = session is null ? MelveLiaSignInState.Disconnected
            : session.NeedsReconnect ? MelveLiaSignInState.ReconnectNeeded
            : MelveLiaSignInState.Connected;
        return new MelveLiaConnectionInfo(state, session?.AccountEmail,
            state == MelveLiaSignInState.Connected ? _lists : [], _authorizeUrl);
    }

    /// <summary>The journal and transcript notes cannot reach MelveLia until the account signs in again.</summary>
    public bool NotesNeedReconnect() => LoadSession()?.NeedsReconnect == true;

    /// <summary>
    /// The stored session with a live access token, refreshed first when it is about to lapse. Callers
    /// that meet the same expired token share one refresh.
    /// </summary>
    public async Task<OAuthSession> EnsureAccessTokenAsync(CancellationToken ct = default)
    {
        var session = LoadSession() ?? throw new MelveLiaAuthException(SignedOutMessage);
        // A stored origin that is not one of ours never gets a token sent to it.
        session.Origin = SiteOrigin.Require(session.Origin);
        if (!string.IsNullOrEmpty(session.AccessToken) && session.ExpiresAt - DateTimeOffset.UtcNow > ExpiryMargin)
            return session;
        if (session.RefreshToken is null) throw new MelveLiaAuthException(SignInAgainMessage, reconnectNeeded: true);
        var fresh = await _refresh.RefreshAsync(session, ExchangeRefreshAsync, ct).ConfigureAwait(false);
        fresh.Origin = SiteOrigin.Require(fresh.Origin);
        return fresh;
    }

    /// <summary>
    /// Signs in through the browser: MelveLia's sign-in page redirects back to a socket on this PC,
    /// whose code is traded for tokens. Throws <see cref="MelveLiaAuthException"/> with a message
    /// for the user when the sign-in does not finish.
    /// </summary>
    public async Task ConnectAsync(CancellationToken ct = default)
    {
        var origin = SiteOrigin.Require(VoiceConfig.Load().MelveLiaOrigin ?? SiteOrigin.Production);
        using ILoopbackListener listener = new HttpLoopbackListener();
        // PKCE: the code is worth nothing without the verifier, which never leaves this process.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        listener.ExpectedState = Base64Url(RandomNumberGenerator.GetBytes(16));
        listener.ConnectedPageOrigin = origin;
        _authorizeUrl = origin + AuthorizePath + "?response_type=code&client_id=" + ClientId
            + "&redirect_uri=" + Uri.EscapeDataString(listener.RedirectUri)
            + "&state=" + listener.ExpectedState
            + "&code_challenge=" + challenge + "&code_challenge_method=S256";
        OAuthSession session;
        try
        {
            try
            {
                OpenBrowser(_authorizeUrl);
            }
            catch (Exception ex)
            {
                // The address stays in Snapshot for the user to copy into a browser by hand.
                VoiceLog.Write("melvelia sign-in browser did not open", ex);
            }
            OAuthCallback callback;
            using (var wait = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                wait.CancelAfter(SignInTimeout);
                try
                {
                    callback = await listener.WaitAsync(wait.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    throw new MelveLiaAuthException("The MelveLia sign-in timed out. Try again.");
                }
            }
            if (callback.Error is not null || string.IsNullOrEmpty(callback.Code))
                throw new MelveLiaAuthException("MelveLia did not connect Voice.");
            session = await TokenAsync(origin, new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["code"] = callback.Code,
                ["redirect_uri"] = listener.RedirectUri,
                ["code_verifier"] = verifier,
            }, previous: null, ct).ConfigureAwait(false);
        }
        finally
        {
            _authorizeUrl = null;
        }
        var me = await GetAsync(session, MePath, ct).ConfigureAwait(false);
        session.AccountUserId = AccountIdentity.ParseUserId(me);
        session.AccountEmail = AccountIdentity.ParseEmail(me);
        session.Features = AccountIdentity.ParseFeatures(me) ?? [];
        await _refresh.RunExclusiveAsync(() =>
        {
            OAuthSessionStore.Save(SessionPath, session);
            return Task.CompletedTask;
        }).ConfigureAwait(false);
        VoiceLog.Write("melvelia connected");
        try
        {
            // Settings shows the lists right after the sign-in; without them it is still connected.
            await RefreshListsAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            VoiceLog.Write("melvelia lists after sign-in", ex);
        }
        FeaturesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Forgets the session on this PC. What waits for the account is settled by the caller first.</summary>
    public async Task DisconnectAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        await _refresh.RunExclusiveAsync(() =>
        {
            OAuthSessionStore.Delete(SessionPath);
            return Task.CompletedTask;
        }).ConfigureAwait(false);
        _lists = [];
        VoiceLog.Write("melvelia disconnected");
        FeaturesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The list titles the settings show.</summary>
    public async Task RefreshListsAsync(CancellationToken ct = default)
    {
        var session = await EnsureAccessTokenAsync(ct).ConfigureAwait(false);
        _lists = AccountIdentity.ParseListTitles(await GetAsync(session, ListsPath, ct).ConfigureAwait(false));
    }

    /// <summary>
    /// Reads the plan's features again and stores them; <see cref="FeaturesChanged"/> fires only
    /// when they differ. Signed out, there is nothing to ask.
    /// </summary>
    public async Task RefreshFeaturesAsync(CancellationToken ct = default)
    {
        if (LoadSession() is null) return;
        var session = await EnsureAccessTokenAsync(ct).ConfigureAwait(false);
        // Null is an answer that could not be read, which says nothing about the plan.
        if (AccountIdentity.ParseFeatures(await GetAsync(session, MePath, ct).ConfigureAwait(false)) is not { } features)
            return;
        var changed = false;
        await _refresh.RunExclusiveAsync(() =>
        {
            // Read again under the gate: a refresh may have rotated the tokens meanwhile.
            var stored = LoadSession();
            if (stored is null || stored.Features.SequenceEqual(features)) return Task.CompletedTask;
            stored.Features = features;
            OAuthSessionStore.Save(SessionPath, stored);
            changed = true;
            return Task.CompletedTask;
        }).ConfigureAwait(false);
        if (changed) FeaturesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Spends the refresh token; runs inside the single-flight gate.</summary>
    private async Task<OAuthSession> ExchangeRefreshAsync(OAuthSession current, CancellationToken ct)
    {
        var origin = SiteOrigin.Require(current.Origin);
        OAuthSession fresh;
        try
        {
            fresh = await TokenAsync(origin, new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = current.RefreshToken!,
            }, current, ct).ConfigureAwait(false);
        }
        catch (MelveLiaAuthException ex) when (ex.ReconnectNeeded)
        {
            // The server ended the grant: keep who it was, with nothing left to refresh with.
            current.AccessToken = "";
            current.RefreshToken = null;
            current.ExpiresAt = DateTimeOffset.MinValue;
            OAuthSessionStore.Save(SessionPath, current);
            throw;
        }
        OAuthSessionStore.Save(SessionPath, fresh);
        return fresh;
    }

    /// <summary>
    /// One call to the token endpoint. A 400 or 401 is the server refusing the grant; anything
    /// else that fails is worth another try later.
    /// </summary>
    private async Task<OAuthSession> TokenAsync(string origin, Dictionary<string, string> form,
        OAuthSession? previous, CancellationToken ct)
    {
        form["client_id"] = ClientId;
        using var http = CreateHttp();
        using var res = await http.PostAsync(origin + TokenPath, new FormUrlEncodedContent(form), ct).ConfigureAwait(false);
        var body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if ((int)res.StatusCode is 400 or 401)
            throw new MelveLiaAuthException(previous is null ? "MelveLia refused the sign-in. Try again." : SignInAgainMessage,
                reconnectNeeded: true);
        if (!res.IsSuccessStatusCode)
            throw new MelveLiaAuthException("MelveLia could not be reached to sign in (" + (int)res.StatusCode + ").");
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        var access = root.TryGetProperty("access_token", out var a) && a.ValueKind == JsonValueKind.String ? a.GetString() : null;
        if (string.IsNullOrEmpty(access)) throw new MelveLiaAuthException("MelveLia sent no token.");
        var seconds = root.TryGetProperty("expires_in", out var e) && e.TryGetInt32(out var s) ? s : 3600;
        return new OAuthSession
        {
            Origin = origin,
            AccessToken = access,
            // A server that does not rotate refresh tokens leaves the old one valid.
            RefreshToken = root.TryGetProperty("refresh_token", out var r) && r.ValueKind == JsonValueKind.String
                ? r.GetString() : previous?.RefreshToken,
            ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(seconds),
            AccountUserId = previous?.AccountUserId ?? 0,
            AccountEmail = previous?.AccountEmail,
            Features = previous?.Features ?? [],
        };
    }

    private async Task<string> GetAsync(OAuthSession session, string path, CancellationToken ct)
    {
        using var http = CreateHttp();
        return await MelveLiaTaskClient.SendAsync(http, HttpMethod.Get, session.Origin + path, session.AccessToken, null, ct)
            .ConfigureAwait(false);
    }

    private static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
