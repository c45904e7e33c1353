// Stands in for the MelveLia server the clients talk to: its data (lists, tags, task items, vault
// notes with their attachments, the signed-in account's "me") and its sign-in service (codes and
// tokens), kept in memory. Tests reach it through MelveLiaServerHandler. The plan grants no feature
// until a test's own call to Grant sets one.
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace MelveLia.Voice.Stubs;

public sealed class MelveLiaServer
{
    public sealed record ListRow(int Id, string Title);
    public sealed record TagRow(int Id, string Name);

    public sealed class Item
    {
        public int Id { get; init; }
        public int? ListId { get; init; }
        public string Title { get; init; } = "";
        public string? DueDate { get; init; }
        public int Priority { get; init; }
        public string ClientId { get; init; } = "";
        public List<int> TagIds { get; } = [];
        public bool Archived { get; set; }
    }

    public sealed class Note
    {
        public long Id { get; init; }
        public string Title { get; set; } = "";
        public string Folder { get; init; } = "";
        public string Content { get; set; } = "";
        public List<string> Attachments { get; } = [];
        public bool Deleted { get; set; }
    }

    internal readonly object Gate = new();
    internal readonly List<ListRow> ListRows = [];
    internal readonly List<TagRow> TagRows = [];
    internal readonly List<Item> ItemRows = [];
    internal readonly List<Note> NoteRows = [];
    internal readonly HashSet<string> FeatureSet = new(StringComparer.Ordinal);
    internal readonly Dictionary<string, DateTimeOffset> AccessTokens = new(StringComparer.Ordinal);
    internal readonly HashSet<string> RefreshTokens = new(StringComparer.Ordinal);
    internal readonly Dictionary<string, (string Challenge, string Redirect)> Codes = new(StringComparer.Ordinal);
    private int _nextId = 100;

    public long UserId { get; } = 7;
    public string Email { get; } = "sam@example.com";

    /// <summary>Every request fails as a network failure would.</summary>
    public bool Unreachable { get; set; }

    /// <summary>How many tasks the plan holds; a create past it answers 402. No cap unless set.</summary>
    public int? TaskCap { get; set; }

    public int RefreshGrants { get; internal set; }
    public int ItemCreates { get; internal set; }

    public HttpMessageHandler CreateHandler() => new MelveLiaServerHandler(this);

    public void Grant(string feature) { lock (Gate) FeatureSet.Add(feature); }

    /// <summary>The grant ends: no refresh token it issued is taken any more.</summary>
    public void RevokeRefreshTokens() { lock (Gate) RefreshTokens.Clear(); }

    public int AddList(string title) { lock (Gate) { var id = NextId(); ListRows.Add(new ListRow(id, title)); return id; } }

    public int AddTag(string name) { lock (Gate) { var id = NextId(); TagRows.Add(new TagRow(id, name)); return id; } }

    public IReadOnlyList<Item> Items { get { lock (Gate) return [.. ItemRows]; } }

    public IReadOnlyList<Note> Notes { get { lock (Gate) return [.. NoteRows.Where(n => !n.Deleted)]; } }

    /// <summary>A note removed on another device.</summary>
    public void DeleteNote(long id) { lock (Gate) NoteRows.First(n => n.Id == id).Deleted = true; }

    /// <summary>
    /// The browser's part of a sign-in: opens the authorize address, "signs in", and returns the
    /// address the sign-in page redirects to, with a fresh code and the state it was given.
    /// </summary>
    public string Authorize(string authorizeUrl)
    {
        var q = HttpUtility.ParseQueryString(new Uri(authorizeUrl).Query);
        var code = Token("code");
        lock (Gate) Codes[code] = (q["code_challenge"] ?? "", q["redirect_uri"] ?? "");
        return q["redirect_uri"] + "?code=" + code + "&state=" + Uri.EscapeDataString(q["state"] ?? "");
    }

    internal int NextId() => ++_nextId;

    internal static string Token(string kind) => kind + "_" + Guid.NewGuid().ToString("N");

    internal static string Challenge(string verifier) => Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)))
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
