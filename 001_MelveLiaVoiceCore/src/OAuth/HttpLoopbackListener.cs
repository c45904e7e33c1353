using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MelveLia.Voice.Core.OAuth;

/// <summary>
/// The socket the browser's sign-in comes back to: an <see cref="HttpListener"/> on 127.0.0.1 at a
/// port the system picks, so nothing outside this PC can answer in MelveLia's place.
/// </summary>
internal sealed class HttpLoopbackListener : ILoopbackListener
{
    private readonly HttpListener _http = new();

    public HttpLoopbackListener()
    {
        // HttpListener cannot bind port 0, so a free port is borrowed from a TcpListener first.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _http.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _http.Start();
    }

    public int Port { get; }
    public string RedirectUri => $"http://127.0.0.1:{Port}/callback";
    public string? ConnectedPageOrigin { get; set; }
    public string? ExpectedState { get; set; }

    public async Task<OAuthCallback> WaitAsync(CancellationToken cancellationToken)
    {
        // GetContextAsync takes no token: stopping the listener is what ends the wait.
        using var stop = cancellationToken.Register(_http.Stop);
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _http.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException && cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(cancellationToken);
            }
            var query = context.Request.QueryString;
            // A request without this sign-in's state (a stray tab, a favicon, a forged link) is
            // answered and passed over: its code is never read.
            if (ExpectedState is null || !string.Equals(query["state"], ExpectedState, StringComparison.Ordinal))
            {
                Answer(context, 400, "This is not the sign-in Voice is waiting for. You can close this tab.");
                continue;
            }
            var error = query["error"];
            Answer(context, 200, error is null
                ? "Voice is connected to MelveLia. You can close this tab."
                : "The sign-in did not finish. You can close this tab and try again from Voice.");
            return new OAuthCallback(query["code"], error);
        }
    }

    private void Answer(HttpListenerContext context, int status, string text)
    {
        var back = ConnectedPageOrigin is { } origin
            ? $"<p><a href=\"{WebUtility.HtmlEncode(origin)}\">Back to MelveLia</a></p>"
            : "";
        var body = Encoding.UTF8.GetBytes($"<!doctype html><meta charset=\"utf-8\"><title>MelveLia Voice</title><p>{text}</p>{back}");
        context.Response.StatusCode = status;
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.OutputStream.Write(body);
        context.Response.Close();
    }

    public void Dispose() => _http.Close();
}
