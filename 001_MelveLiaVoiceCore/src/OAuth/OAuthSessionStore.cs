using System.Text.Json;
using MelveLia.Voice.Core.Config;

namespace MelveLia.Voice.Core.OAuth;

/// <summary>
/// The session file (<see cref="VoicePaths.MelveLiaSessionFile"/>), protected for the current
/// Windows user like the other per-user secrets: it holds bearer tokens.
/// </summary>
public static class OAuthSessionStore
{
    private static readonly JsonSerializerOptions Options = new();

    /// <summary>Null when nothing is stored, or what is stored cannot be read or names no origin.</summary>
    public static OAuthSession? Load(string path)
    {
        var state = JsonStore.Read<OAuthSession>(path, Options, "melvelia session", out var session, out _, protect: true);
        return state == JsonReadState.Loaded && !string.IsNullOrWhiteSpace(session?.Origin) ? session : null;
    }

    internal static void Save(string path, OAuthSession session)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        JsonStore.Write(path, session, Options, protect: true);
    }

    internal static void Delete(string path) => File.Delete(path);
}
