using System.Net.Http.Headers;
using System.Text.Json;
using MelveLia.Voice.Core.OAuth;

namespace MelveLia.Voice.Core.Capture;

/// <summary>A non-2xx MelveLia response. Status and Code drive the retry classification.</summary>
public sealed class MelveLiaApiException : Exception
{
    public int Status { get; }
    public string Code { get; }

    public MelveLiaApiException(int status, string code, string message) : base(message)
    {
        Status = status;
        Code = code;
    }

    /// <summary>
    /// 400, 402 and 404 are terminal; everything else is retried. 402 is the quota
    /// case: retrying cannot help until the month rolls over.
    /// </summary>
    public bool IsTerminal => Status is 400 or 402 or 404;
}

/// <summary>What POST /api/items and the list-scoped create return, trimmed to what we use.</summary>
public sealed record CreatedTask(int Id, int ListId, string Title);

/// <summary>
/// Creates tasks through MelveLia's public API.
/// </summary>
public sealed class MelveLiaTaskClient
{
    private readonly MelveLiaAccount _account;
    /// <summary>
    /// Empty until the first refresh; the lists-empty check in EnsureCatalogAsync forces that first
    /// fetch.
    /// </summary>
    private IReadOnlyList<MelveLiaListRow> _lists = Array.Empty<MelveLiaListRow>();
    private IReadOnlyList<MelveLiaTagRow> _tags = Array.Empty<MelveLiaTagRow>();
    private DateTimeOffset _cacheAt = DateTimeOffset.MinValue;

    public MelveLiaTaskClient(MelveLiaAccount? account = null)
    {
        _account = account ?? MelveLiaAccount.Default;
    }

    public IReadOnlyList<MelveLiaListRow> Lists => _lists;
    public IReadOnlyList<MelveLiaTagRow> Tags => _tags;

    public async Task RefreshCatalogAsync(CancellationToken ct = default)
    {
        var session = await _account.EnsureAccessTokenAsync(ct).ConfigureAwait(false);
        using var http = _account.CreateHttp();

        var lists = await GetAsync(http, session.Origin + "/api/lists", session.AccessToken, ct).ConfigureAwait(false);
        // Lists are replaced before tags are fetched, so a failure on the tags call leaves new
        // lists beside old tags and the timestamp unchanged.
        _lists = MelveLiaCatalog.ParseLists(lists);

        var tags = await GetAsync(http, session.Origin + "/api/tags", session.AccessToken, ct).ConfigureAwait(false);
        _tags = MelveLiaCatalog.ParseTags(tags);
        _cacheAt = DateTimeOffset.UtcNow;
    }

    /// <summary>Cached catalog, refreshed at most every 5 minutes.</summary>
    public async Task EnsureCatalogAsync(CancellationToken ct = default)
    {
        // An empty list catalog is always refetched even inside the five-minute window.
        if (DateTimeOffset.UtcNow - _cacheAt < TimeSpan.FromMinutes(5) && _lists.Count > 0) return;
        await RefreshCatalogAsync(ct).ConfigureAwait(false);
    }

    public async Task<CreatedTask> CreateAsync(CaptureDraft draft, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(draft);
        var session = await _account.EnsureAccessTokenAsync(ct).ConfigureAwait(false);
        using var http = _account.CreateHttp();

        // Use the list's own route when a list was resolved, the top-level one otherwise.
        var path = draft.ListId is { } listId
            ? session.Origin + "/api/lists/" + listId + "/items"
            : session.Origin + "/api/items";

        // Any exception from the create itself propagates, so no tag requests run without a
        // created task.
        var body = CreateBody(draft);
        var res = await SendAsync(http, HttpMethod.Post, path, session.AccessToken, body, ct)
            .ConfigureAwait(false);
        // Missing fields come back as 0 or empty, so the tag loop can still run against id 0.
        var created = ParseCreated(res);

        // Tags after create, and each attempted independently: a failure on tag 2 must not
        // cost tag 1 or the task itself.
        foreach (var tagId in draft.TagIds)
        {
            // Only API errors are swallowed; cancellation and transport failures still abort the
            // remaining tags and the task is not returned.
            try
            {
                await SendAsync(http, HttpMethod.Put,
                    session.Origin + "/api/items/" + created.Id + "/tags/" + tagId,
                    session.AccessToken, null, ct).ConfigureAwait(false);
            }
            catch (MelveLiaApiException)
            {
                // Task exists; losing one tag is an accepted degradation.
            }
        }

        return created;
    }

    /// <summary>
    /// The POST body.
    /// </summary>
    internal static string CreateBody(CaptureDraft draft)
    {
        // Absent repeat and reminders are sent as empty strings and zero rather than omitted;
        // due_date and client_id are sent even when null.
        var body = new Dictionary<string, object?>
        {
            ["title"] = draft.Title,
            ["due_date"] = draft.DueDate,
            ["priority"] = draft.Priority ?? 0,
            ["repeat_type"] = draft.Repeat?.Type ?? "",
            ["repeat_interval"] = draft.Repeat?.Interval ?? 0,
            ["repeat_days"] = draft.Repeat?.Days ?? "",
            ["reminders"] = draft.RemindersJson ?? "",
            ["client_id"] = draft.ClientId,
        };
        // Completion-anchored repeats without weekdays carry repeat_from.
        if (draft.Repeat is { FromCompletion: true, Days: "" })
            body["repeat_from"] = "completion";
        // deadline is sent only when set.
        if (!string.IsNullOrEmpty(draft.Deadline))
            body["deadline"] = draft.Deadline;

        return JsonSerializer.Serialize(body);
    }

    public async Task ArchiveAsync(int itemId, CancellationToken ct = default)
    {
        var session = await _account.EnsureAccessTokenAsync(ct).ConfigureAwait(false);
        using var http = _account.CreateHttp();
        // A JSON empty object is sent instead of no body.
        await SendAsync(http, HttpMethod.Post,
            session.Origin + "/api/items/" + itemId + "/archive",
            session.AccessToken, "{}", ct).ConfigureAwait(false);
    }

    // ---- internals ----

    /// <summary>
    /// Reads `data.item` when present, falling back to the bare row.
    /// </summary>
    private static CreatedTask ParseCreated(string json)
    {
        // An empty success body parses as an empty object, giving id 0, list 0 and an empty title
        // rather than an exception.
        using var doc = JsonDocument.Parse(string.IsNullOrEmpty(json) ? "{}" : json);
        var root = doc.RootElement;
        // Handles both a data wrapper and an item wrapper, each optional, so four response shapes
        // map to one row.
        if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object)
            root = data;
        var item = root;
        if (root.TryGetProperty("item", out var inner) && inner.ValueKind == JsonValueKind.Object)
            item = inner;

        // A numeric string is read as its number; null or any other non-numeric id falls back to 0.
        var id = MelveLiaCatalog.TryInt(item, "id", out var i) ? i : 0;
        var listId = MelveLiaCatalog.TryInt(item, "list_id", out var l) ? l : 0;
        var title = item.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String
            ? t.GetString() ?? "" : "";
        return new CreatedTask(id, listId, title);
    }

    private static async Task<string> GetAsync(
        HttpClient http, string url, string token, CancellationToken ct)
        => await SendAsync(http, HttpMethod.Get, url, token, null, ct).ConfigureAwait(false);

    internal static async Task<string> SendAsync(
        HttpClient http, HttpMethod method, string url, string token, string? json, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (json is not null)
            req.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

        using var res = await http.SendAsync(req, ct).ConfigureAwait(false);
        // The body is read before the status check so error bodies can supply a code.
        var body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (res.IsSuccessStatusCode) return body;

        // Code prefers `code`, then `error`; a non-JSON error body leaves it empty but still
        // throws with the status.
        var code = "";
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrEmpty(body) ? "{}" : body);
            if (doc.RootElement.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String)
                code = c.GetString() ?? "";
            else if (doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
                code = e.GetString() ?? "";
        }
        catch (JsonException) { }

        throw new MelveLiaApiException((int)res.StatusCode, code, $"{res.StatusCode} {code}");
    }
}
