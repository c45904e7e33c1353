using System.Net.Http;
using System.Net.Http.Headers;

namespace MelveLia.Voice.Core.Update;

/// Fetches and parses the public latest.json feed. No auth header:
/// the feed is as public as the installer it points at, and the URL
/// is the pinned origin path with nothing sent beyond what any GET
/// carries.
public sealed class AppUpdateApi
{
    private readonly HttpClient _http;
    private readonly string _origin;
    private readonly IReadOnlyList<string>? _pinnedPublicKeys;

    public AppUpdateApi(HttpClient http, string origin)
        : this(http, origin, null)
    {
    }

    internal AppUpdateApi(HttpClient http, string origin, IReadOnlyList<string>? pinnedPublicKeys)
    {
        // The origin is checked here, so a bad origin fails at construction, not at the first
        // fetch.
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _origin = AppUpdateClient.RequireAllowedOrigin(origin);
        _pinnedPublicKeys = pinnedPublicKeys;
        // Sets a limit on the shared client itself; a body above 64 KiB makes the read throw
        // rather than buffer.
        _http.MaxResponseContentBufferSize = AppUpdateClient.MaxFeedBytes;
    }

    public string Origin => _origin;

    /// GET latest.json with a short in-band retry on transport failures
    /// and transient HTTP statuses. A malformed body or a permanent error
    /// fails the same way every time, so it is not retried.
    public Task<AppUpdateCheck> FetchLatestAsync(CancellationToken ct = default) =>
        FetchLatestAsync(AppUpdateClient.FeedAttempts, AppUpdateClient.FeedRetryDelay, ct);

    internal async Task<AppUpdateCheck> FetchLatestAsync(
        int attempts,
        Func<int, TimeSpan> backoff,
        CancellationToken ct)
    {
        // The first attempt always runs, so attempts of zero or one means exactly one GET.
        var check = await FetchOnceAsync(ct).ConfigureAwait(false);
        for (var attempt = 1;
             attempt < attempts && AppUpdateClient.ShouldRetryFeed(check);
             attempt++)
        {
            // Cancellation during the wait throws instead of returning a result.
            await Task.Delay(backoff(attempt), ct).ConfigureAwait(false);
            check = await FetchOnceAsync(ct).ConfigureAwait(false);
        }

        return check;
    }

    /// One unretried feed GET; FetchLatestAsync owns the retry policy.
    private async Task<AppUpdateCheck> FetchOnceAsync(CancellationToken ct)
    {
        var url = AppUpdateClient.LatestUrl(_origin);
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Accept.ParseAdd("application/json");
        HttpResponseMessage res;
        try
        {
            res = await _http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's own cancellation propagates; a timeout's cancellation falls
            // through to NetworkFailure.
            throw;
        }
        catch (Exception)
        {
            // Offline/transient: the polling loop treats this as "try
            // again later" rather than "no update exists".
            return AppUpdateCheck.NetworkFailure;
        }

        using (res)
        {
            if (!res.IsSuccessStatusCode)
            {
                return AppUpdateCheck.Http((int)res.StatusCode);
            }

            // An oversized body throws here, outside the network catch, so it surfaces to the
            // caller rather than as a failed check.
            var json = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return AppUpdateCheck.FromBody(json, (int)res.StatusCode, _pinnedPublicKeys);
        }
    }
}
