using System.Text;
using System.Text.Json;
using MelveLia.Voice.Core.Capture;
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.OAuth;

namespace MelveLia.Voice.Core.Journal;

/// <summary>
/// The one talker of the speak-to-journal loop — find, create, append, open — so the flow reads as
/// what it does and never hand-rolls a request. Every issue is per account: the access token is
/// minted for whoever signed the sender in, and the request only goes to the server that token was
/// issued for.
/// </summary>
public sealed class JournalClient : IJournalApi
{
    private readonly MelveLiaAccount _account;

    /// <summary>
    /// A null account means the default account, so every request still has one to sign with.
    /// </summary>
    public JournalClient(MelveLiaAccount account = null) { _account = account ?? MelveLiaAccount.Default; }

    /// <summary>One search this day, with the JSON pulled apart by <see cref="PickDay"/>.</summary>
    public async Task<long?> FindDayAsync(string day, CancellationToken ct)
    {
        // The day title is escaped because it goes into the query string; the search can return
        // notes with the same title in other folders, which PickDay filters out.
        var path = "/api/vault/notes/search?q=" + Uri.EscapeDataString(day) + "&limit=50";
        var json = await SendAsync(HttpMethod.Get, path, json: null, ct).ConfigureAwait(false);
        return PickDay(json, day);
    }

    /// <summary>Pulls the day's note out of the search answer. The server also answers the right title right in
    /// another folder, and a daily note that has wandered out is not ours.</summary>
    internal static long? PickDay(string json, string day)
    {
        // An empty or null answer parses as an empty object, so it reads as "no note" rather than
        // throwing; malformed JSON still throws JsonException.
        using var doc = JsonDocument.Parse(string.IsNullOrEmpty(json) ? "{}" : json);
        // A missing or non-array "vault_notes" means no day note, not an error.
        if (!doc.RootElement.TryGetProperty("vault_notes", out var notes) || notes.ValueKind != JsonValueKind.Array)
            return null;
        // The first match wins; with limit=50 a day note beyond the first fifty search hits is not
        // seen and a second one may be created.
        foreach (var n in notes.EnumerateArray())
            if (Str(n, "folder") == JournalDay.Folder && Str(n, "title") == day
                && n.TryGetProperty("id", out var id) && id.TryGetInt64(out var value))
                return value;
        return null;
    }

    public async Task<long> CreateDayAsync(string day, string content, string clientId, CancellationToken ct)
    {
        // All four fields are strings, so a Dictionary<string, string> keeps the wire names
        // exactly as written; client_id lets a repeated create be recognised as the same sentence.
        var body = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["title"] = day, ["folder"] = JournalDay.Folder, ["content"] = content, ["client_id"] = clientId,
        });
        var json = await SendAsync(HttpMethod.Post, "/api/vault/notes", body, ct).ConfigureAwait(false);
        // An answer without an id gives 0, which the caller receives as the note id.
        return NoteOf(json).Id;
    }

    /// <summary>
    /// Append needs no "old" text, so it cannot fail on a journal that changed underneath.
    /// </summary>
    public Task AppendAsync(long noteId, string block, CancellationToken ct)
        => SendAsync(HttpMethod.Put, "/api/vault/notes/" + noteId, EditsBody(new Dictionary<string, object>
        {
            ["append"] = true, ["new"] = block,
        }), ct);

    /// <summary>
    /// The block must match the note's text exactly once for the server to accept the removal; the
    /// returned content is what is left after it.
    /// </summary>
    public async Task<string> RemoveAsync(long noteId, string block, CancellationToken ct)
    {
        var json = await SendAsync(HttpMethod.Put, "/api/vault/notes/" + noteId, EditsBody(new Dictionary<string, object>
        {
            ["old"] = block, ["new"] = "",
        }), ct).ConfigureAwait(false);
        return NoteOf(json).Content;
    }

    /// <summary>Takes the note out with a DELETE on the note itself.</summary>
    public Task DeleteAsync(long noteId, CancellationToken ct)
        => SendAsync(HttpMethod.Delete, "/api/vault/notes/" + noteId, json: null, ct);

    /// <summary>The note in MelveLia's browser window — <c>/?popout=&lt;id&gt;</c>, which the web app turns into its
    /// note editor. The link also carries the note id and the signed-in account, so opening it here is the same
    /// action.</summary>
    public string OpenUrl(long noteId)
    {
        var session = OAuthSessionStore.Load(VoicePaths.MelveLiaSessionFile);
        // With no saved session or origin, the link falls back to the default origin and account
        // id 0.
        var origin = string.IsNullOrEmpty(session?.Origin) ? "https://notes.example" : session.Origin;
        return PwaProtocolLink.ForNote(origin + "/?popout=" + noteId, noteId, session?.AccountUserId ?? 0L);
    }

    // Protocol edits: [{"old":"exact text","new":"replacement"}] plus append true for "add at the end". The
    // server says yes only when "old" is in the note exactly once, so a journal that changed underneath is a
    // job that fails rather than words put in the wrong place.

    internal static string EditsBody(Dictionary<string, object> edit)
        => JsonSerializer.Serialize(new Dictionary<string, object> { ["edits"] = new[] { edit } });

    /// <summary>The note inside the capture API's answer, either nested under <c>vault_note</c> or as the answer itself.</summary>
    internal static (long Id, string Content) NoteOf(string json)
    {
        using var doc = JsonDocument.Parse(string.IsNullOrEmpty(json) ? "{}" : json);
        var root = doc.RootElement;
        // Either answer shape is accepted: the note nested under "vault_note" when it is an
        // object, otherwise the root itself.
        var el = root.TryGetProperty("vault_note", out var nested) && nested.ValueKind == JsonValueKind.Object ? nested : root;
        // A missing or non-integer id becomes 0 and missing content becomes "", so callers never
        // see null here.
        return (el.TryGetProperty("id", out var id) && id.TryGetInt64(out var value) ? value : 0,
                Str(el, "content") ?? "");
    }

    /// <summary>One request at the server this account is signed in to, on a client that is not kept.</summary>
    private async Task<string> SendAsync(HttpMethod method, string path, string json, CancellationToken ct)
    {
        // The token is fetched per request, so each call uses whatever session is current and goes
        // to that session's origin.
        var session = await _account.EnsureAccessTokenAsync(ct).ConfigureAwait(false);
        // A fresh client per request, disposed at the end of it.
        using var http = _account.CreateHttp();
        return await MelveLiaTaskClient.SendAsync(http, method, session.Origin + path, session.AccessToken, json, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null for a missing property or any non-string value, so numbers are never read as
    /// text.
    /// </summary>
    private static string Str(JsonElement el, string name)
        => el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
