// Stands in for the MelveLia server's HTTP endpoints, answered in process from MelveLiaServer's
// memory: POST /oauth/token, GET /api/me, /api/lists, /api/tags, task items (create, tag, archive)
// and vault notes (search, create, edit, rename, delete, attachments, deleted ids). Every /api call
// needs a bearer token the stand-in issued and that has not expired.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Web;

namespace MelveLia.Voice.Stubs;

public sealed class MelveLiaServerHandler(MelveLiaServer server) : HttpMessageHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        if (server.Unreachable) throw new HttpRequestException("MelveLia stand-in: unreachable");
        var body = request.Content is null or MultipartFormDataContent ? "" : await request.Content.ReadAsStringAsync(ct);
        var path = request.RequestUri!.AbsolutePath;
        lock (server.Gate)
        {
            if (path == "/oauth/token") return Token(HttpUtility.ParseQueryString(body));
            var token = request.Headers.Authorization?.Parameter ?? "";
            if (!server.AccessTokens.TryGetValue(token, out var expires) || expires <= DateTimeOffset.UtcNow)
                return Json(401, new { error = "unauthorized" });
            var query = HttpUtility.ParseQueryString(request.RequestUri.Query);
            var s = path.Split('/', StringSplitOptions.RemoveEmptyEntries)[1..];
            return (request.Method.Method, s) switch
            {
                ("GET", ["me"]) => Json(200, new
                {
                    user = new { id = server.UserId, email = server.Email },
                    membership = new { features = server.FeatureSet.ToArray() },
                }),
                ("GET", ["lists"]) => Json(200, new { lists = server.ListRows.Select(l => new { id = l.Id, title = l.Title }) }),
                ("GET", ["tags"]) => Json(200, new { tags = server.TagRows.Select(t => new { id = t.Id, name = t.Name }) }),
                ("POST", ["items"]) => CreateItem(null, body),
                ("POST", ["lists", var list, "items"]) => CreateItem(int.Parse(list), body),
                ("PUT", ["items", var id, "tags", var tag]) => WithItem(id, i => i.TagIds.Add(int.Parse(tag))),
                ("POST", ["items", var id, "archive"]) => WithItem(id, i => i.Archived = true),
                ("GET", ["vault", "notes", "search"]) => Json(200, new
                {
                    vault_notes = server.NoteRows.Where(n => !n.Deleted && n.Title.Contains(query["q"] ?? "", StringComparison.OrdinalIgnoreCase))
                        .Take(int.Parse(query["limit"] ?? "50")).Select(n => new { id = n.Id, title = n.Title, folder = n.Folder }),
                }),
                ("GET", ["vault", "notes", "deleted"]) => Json(200, new { vault_notes = server.NoteRows.Where(n => n.Deleted).Select(n => new { id = n.Id }) }),
                ("POST", ["vault", "notes"]) => CreateNote(body),
                ("PUT", ["vault", "notes", var id]) => EditNote(id, body),
                ("DELETE", ["vault", "notes", var id]) => WithNote(id, n => { n.Deleted = true; return Json(200, new { }); }),
                ("POST", ["vault", "notes", var id, "attachments"]) => WithNote(id, n => Attach(n, (MultipartFormDataContent)request.Content!)),
                _ => Json(404, new { error = "not_found" }),
            };
        }
    }

    /// <summary>The sign-in service: a code it handed out (checked against its PKCE challenge), or a live refresh token.</summary>
    private HttpResponseMessage Token(System.Collections.Specialized.NameValueCollection form)
    {
        switch (form["grant_type"])
        {
            case "authorization_code" when form["code"] is { } code && server.Codes.Remove(code, out var issued)
                && issued.Redirect == form["redirect_uri"] && issued.Challenge == MelveLiaServer.Challenge(form["code_verifier"] ?? ""):
                break;
            case "refresh_token" when form["refresh_token"] is { } refresh && server.RefreshTokens.Remove(refresh):
                server.RefreshGrants++;
                break;
            default:
                return Json(400, new { error = "invalid_grant" });
        }
        var access = MelveLiaServer.Token("access");
        var next = MelveLiaServer.Token("refresh");
        server.AccessTokens[access] = DateTimeOffset.UtcNow.AddHours(1);
        server.RefreshTokens.Add(next);
        return Json(200, new { access_token = access, refresh_token = next, expires_in = 3600 });
    }

    private HttpResponseMessage CreateItem(int? listId, string body)
    {
        server.ItemCreates++;
        if (server.ItemRows.Count >= server.TaskCap) return Json(402, new { code = "task_cap" });
        using var doc = JsonDocument.Parse(body);
        var r = doc.RootElement;
        var item = new MelveLiaServer.Item
        {
            Id = server.NextId(),
            ListId = listId,
            Title = r.GetProperty("title").GetString() ?? "",
            DueDate = r.GetProperty("due_date").GetString(),
            Priority = r.GetProperty("priority").GetInt32(),
            ClientId = r.GetProperty("client_id").GetString() ?? "",
        };
        server.ItemRows.Add(item);
        return Json(201, new { data = new { item = new { id = item.Id, list_id = item.ListId ?? 0, title = item.Title } } });
    }

    private HttpResponseMessage WithItem(string id, Action<MelveLiaServer.Item> change)
    {
        if (server.ItemRows.FirstOrDefault(i => i.Id == int.Parse(id)) is not { } item) return Json(404, new { error = "not_found" });
        change(item);
        return Json(200, new { });
    }

    private HttpResponseMessage CreateNote(string body)
    {
        using var doc = JsonDocument.Parse(body);
        var r = doc.RootElement;
        var note = new MelveLiaServer.Note
        {
            Id = server.NextId(),
            Title = r.GetProperty("title").GetString() ?? "",
            Folder = r.GetProperty("folder").GetString() ?? "",
            Content = r.GetProperty("content").GetString() ?? "",
        };
        server.NoteRows.Add(note);
        return NoteJson(201, note);
    }

    /// <summary>A title, or edits: an append, or an "old" that has to stand in the note exactly once.</summary>
    private HttpResponseMessage EditNote(string id, string body) => WithNote(id, note =>
    {
        using var doc = JsonDocument.Parse(body);
        var r = doc.RootElement;
        if (r.TryGetProperty("title", out var title)) note.Title = title.GetString() ?? "";
        if (!r.TryGetProperty("edits", out var edits)) return NoteJson(200, note);
        foreach (var edit in edits.EnumerateArray())
        {
            var text = edit.GetProperty("new").GetString() ?? "";
            if (edit.TryGetProperty("append", out var append) && append.GetBoolean())
            {
                note.Content += text;
                continue;
            }
            var old = edit.GetProperty("old").GetString() ?? "";
            var at = note.Content.IndexOf(old, StringComparison.Ordinal);
            if (old.Length == 0 || at < 0 || note.Content.IndexOf(old, at + 1, StringComparison.Ordinal) >= 0)
                return Json(400, new { code = "edit_not_unique" });
            note.Content = note.Content.Remove(at, old.Length).Insert(at, text);
        }
        return NoteJson(200, note);
    });

    private HttpResponseMessage Attach(MelveLiaServer.Note note, MultipartFormDataContent form)
    {
        var file = form.First(p => p.Headers.ContentDisposition?.Name?.Trim('"') == "file");
        var name = file.Headers.ContentDisposition!.FileName!.Trim('"');
        note.Attachments.Add(name);
        return Json(201, new { vault_attachment = new { filename = name } });
    }

    private HttpResponseMessage WithNote(string id, Func<MelveLiaServer.Note, HttpResponseMessage> answer)
        => server.NoteRows.FirstOrDefault(n => n.Id == long.Parse(id) && !n.Deleted) is { } note
            ? answer(note)
            : Json(404, new { error = "not_found" });

    private static HttpResponseMessage NoteJson(int status, MelveLiaServer.Note n)
        => Json(status, new { vault_note = new { id = n.Id, title = n.Title, folder = n.Folder, content = n.Content } });

    private static HttpResponseMessage Json(int status, object value) => new((HttpStatusCode)status)
    {
        Content = new StringContent(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json"),
    };
}
