/*
 * Runs the vault-note requests behind transcript notes with the account's access token. Create,
 * edit, rename, delete and the deleted-ID listing all go through SendAsync, which obtains a token,
 * builds a fresh HTTP client from the account, passes the call to MelveLiaTaskClient.SendAsync and
 * disposes the client. AttachAsync builds its own multipart request instead, with a longer timeout
 * and its own error handling. The static JSON helpers read an empty response body as an empty
 * object, so they yield an empty set, null or "".
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;

using MelveLia.Voice.Core.Capture;
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.Journal;
using MelveLia.Voice.Core.OAuth;

namespace MelveLia.Voice.Core.Transcribe;

/// <summary>
/// Transcript notes in the vault through the signed-in MelveLia session: create a note,
/// attach its audio, append to it, replace text in it, rename it and delete it.
/// </summary>
public sealed class TranscriptNotes : ITranscriptNotesApi
{
    /// <summary>
    /// Every note CreateAsync makes is placed in this folder.
    /// </summary>
    public const string Folder = "Transcriptions";

    private readonly MelveLiaAccount _account;
    private readonly JournalClient _open;

    public TranscriptNotes(MelveLiaAccount? account = null)
    {
        // A null account falls back to MelveLiaAccount.Default, and _open is built on that same
        // account, so OpenUrl uses the account the requests use.
        _account = account ?? MelveLiaAccount.Default;
        _open = new JournalClient(_account);
    }

    /// <summary>
    /// Only checks that a saved session loads from the session file; it does not test whether the
    /// token is still accepted.
    /// </summary>
    public bool SignedIn => OAuthSessionStore.Load(VoicePaths.MelveLiaSessionFile) is not null;

    public async Task<long> CreateAsync(string title, string content, string clientId, CancellationToken ct)
    {
        var body = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["title"] = title, ["folder"] = Folder, ["content"] = content, ["client_id"] = clientId,
        });
        // The new note's ID is read from the response body through JournalClient.NoteOf.
        return JournalClient.NoteOf(await SendAsync(HttpMethod.Post, "/api/vault/notes", body, ct).ConfigureAwait(false)).Id;
    }

    /// <summary>Multipart attach; returns the stored filename the server reports, or the
    /// local file name when it reports none.</summary>
    public async Task<string> AttachAsync(long noteId, string filePath, CancellationToken ct)
    {
        var session = await _account.EnsureAccessTokenAsync(ct).ConfigureAwait(false);
        using var http = _account.CreateHttp();
        // Thirty minutes gives a long audio upload room to finish; the other calls keep the
        // client's own timeout.
        http.Timeout = TimeSpan.FromMinutes(30);
        using var req = new HttpRequestMessage(HttpMethod.Post, session.Origin + "/api/vault/notes/" + noteId.ToString(CultureInfo.InvariantCulture) + "/attachments");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        using var form = new MultipartFormDataContent();
        // FileShare.ReadWrite lets the open succeed while another handle still has the file open
        // for writing.
        await using var file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var content = new StreamContent(file);
        content.Headers.ContentType = new MediaTypeHeaderValue(MimeOf(filePath));
        // The part is named "file" and carries the local file name; the server may store it under
        // another name.
        form.Add(content, "file", Path.GetFileName(filePath));
        req.Content = form;
        using var res = await http.SendAsync(req, ct).ConfigureAwait(false);
        var json = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode)
        {
            // Carries the server's "code" string, or "" when the body is not JSON or has no such
            // field.
            throw new MelveLiaApiException((int)res.StatusCode, CodeOf(json), res.StatusCode + " attachment");
        }
        // When the response names no file, the local name is used, e.g. "C:\rec\a.m4a" gives
        // "a.m4a".
        return StoredName(json) ?? Path.GetFileName(filePath);
    }

    /// <summary>
    /// The same PUT endpoint serves append, replace and rename; only the body differs, here
    /// "append" set to true with the new block.
    /// </summary>
    public Task AppendAsync(long noteId, string block, CancellationToken ct) =>
        SendAsync(HttpMethod.Put, "/api/vault/notes/" + noteId.ToString(CultureInfo.InvariantCulture),
            JournalClient.EditsBody(new Dictionary<string, object?> { ["append"] = true, ["new"] = block }), ct);

    public Task ReplaceAsync(long noteId, string old, string replacement, CancellationToken ct) =>
        SendAsync(HttpMethod.Put, "/api/vault/notes/" + noteId.ToString(CultureInfo.InvariantCulture),
            JournalClient.EditsBody(new Dictionary<string, object?> { ["old"] = old, ["new"] = replacement }), ct);

    public Task RenameAsync(long noteId, string title, CancellationToken ct) =>
        SendAsync(HttpMethod.Put, "/api/vault/notes/" + noteId.ToString(CultureInfo.InvariantCulture),
            JsonSerializer.Serialize(new Dictionary<string, string> { ["title"] = title }), ct);

    public Task DeleteAsync(long noteId, CancellationToken ct) =>
        SendAsync(HttpMethod.Delete, "/api/vault/notes/" + noteId.ToString(CultureInfo.InvariantCulture), null, ct);

    public async Task<IReadOnlySet<long>> DeletedIdsAsync(CancellationToken ct) =>
        DeletedIds(await SendAsync(HttpMethod.Get, "/api/vault/notes/deleted", null, ct).ConfigureAwait(false));

    public string OpenUrl(long noteId) => _open.OpenUrl(noteId);

    /// <summary>vault_notes[].id to a set; empty or missing =&gt; empty set.</summary>
    internal static IReadOnlySet<long> DeletedIds(string json)
    {
        // Entries lacking an integer "id" are skipped, e.g. {"vault_notes":[{"id":5},{"id":"x"}]}
        // gives {5}.
        using var doc = JsonDocument.Parse(string.IsNullOrEmpty(json) ? "{}" : json);
        var ids = new HashSet<long>();
        if (doc.RootElement.TryGetProperty("vault_notes", out var list) && list.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in list.EnumerateArray())
            {
                if (item.TryGetProperty("id", out var id) && id.TryGetInt64(out var n))
                {
                    ids.Add(n);
                }
            }
        }
        return ids;
    }

    /// <summary>The server may rename the file on re-encode; the embed must follow.</summary>
    internal static string? StoredName(string json)
    {
        using var doc = JsonDocument.Parse(string.IsNullOrEmpty(json) ? "{}" : json);
        var root = doc.RootElement;
        // The filename may sit inside a "vault_attachment" object or at the top level, and both
        // shapes are read.
        var body = root.TryGetProperty("vault_attachment", out var inner) ? inner : root;
        return body.TryGetProperty("filename", out var f) && f.ValueKind == JsonValueKind.String ? f.GetString() : null;
    }

    private static string CodeOf(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrEmpty(json) ? "{}" : json);
            // A missing or non-string "code" yields "", as does a body that fails to parse.
            return doc.RootElement.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() ?? "" : "";
        }
        catch (JsonException)
        {
            return "";
        }
    }

    /// <summary>Extension to MIME type for the attachment upload.</summary>
    internal static string MimeOf(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".m4a" => "audio/mp4",
        ".mp4" => "audio/mp4",
        ".mp3" => "audio/mpeg",
        ".wav" => "audio/wav",
        ".aac" => "audio/aac",
        ".wma" => "audio/x-ms-wma",
        ".flac" => "audio/flac",
        ".3gp" => "audio/3gpp",
        ".oga" or ".ogg" or ".opus" => "audio/ogg",
        ".amr" => "audio/amr",
        ".webm" => "audio/webm",
        _ => "application/octet-stream",
    };

    private async Task<string> SendAsync(HttpMethod method, string path, string? json, CancellationToken ct)
    {
        // A token is ensured before every request, so each call may refresh it first.
        var session = await _account.EnsureAccessTokenAsync(ct).ConfigureAwait(false);
        // A new client per call, disposed in the finally block even when the send throws.
        var http = _account.CreateHttp();
        try
        {
            return await MelveLiaTaskClient.SendAsync(
                http, method, $"{session.Origin}{path}", session.AccessToken, json, ct).ConfigureAwait(false);
        }
        finally
        {
            http.Dispose();
        }
    }
}
