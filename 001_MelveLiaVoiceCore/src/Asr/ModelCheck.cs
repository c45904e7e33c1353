using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelveLia.Voice.Core.Config;

namespace MelveLia.Voice.Core.Asr;

/// <summary>
/// The load-time gate for pinned model files. Hashing gigabytes on every load is too slow, so a
/// file verified once is stamped with its size and write time; a file whose stamp still matches
/// loads at once, and <see cref="RehashLater"/> re-hashes it in the background.
/// </summary>
public static class ModelCheck
{
    private sealed class Stamp
    {
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
        [JsonPropertyName("length")] public long Length { get; set; }
        [JsonPropertyName("written_ticks")] public long WrittenTicks { get; set; }
    }

    private sealed class StampFile
    {
        [JsonPropertyName("files")] public Dictionary<string, Stamp> Files { get; set; } = [];
    }

    private static readonly object Gate = new();

    private static readonly JsonStore<StampFile> Store = new(
        () => Path.Combine(VoicePaths.ModelsRoot, "model-check.json"),
        new JsonSerializerOptions { WriteIndented = true }, "model-check");

    /// <summary>Stamps a file just verified, so the next load skips re-hashing it.</summary>
    public static void Record(string path, string sha256)
    {
        var info = new FileInfo(path);
        lock (Gate)
        {
            var file = Store.Read();
            file.Files[Key(path)] = new Stamp { Sha256 = sha256.ToLowerInvariant(), Length = info.Length, WrittenTicks = info.LastWriteTimeUtc.Ticks };
            Store.Write(file);
        }
    }

    /// <summary>
    /// Checks each pinned file before a load and returns the paths that failed. A changed file is
    /// deleted, so the model reads as not installed and downloads again instead of loading bad bytes.
    /// </summary>
    public static IReadOnlyList<string> BeforeLoad(string id, IReadOnlyList<(string Path, string Sha256)> pinned)
    {
        var failed = new List<string>();
        foreach (var (path, sha) in pinned)
        {
            if (!File.Exists(path)) { failed.Add(path); continue; }
            if (StampMatches(path, sha)) continue;
            if (HashMatches(path, sha)) { Record(path, sha); continue; }
            VoiceLog.Write($"model check {id}: {Path.GetFileName(path)} changed on disk; removed");
            Forget(path);
            try { File.Delete(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { VoiceLog.Write("model check delete", ex); }
            failed.Add(path);
        }
        return failed;
    }

    /// <summary>
    /// Re-hashes the files in the background after a load trusted their stamps. A mismatch drops
    /// the stamp, so the next <see cref="BeforeLoad"/> hashes the file and removes it.
    /// </summary>
    public static void RehashLater(string id, IReadOnlyList<(string Path, string Sha256)> pinned) =>
        _ = Task.Run(() =>
        {
            try
            {
                foreach (var (path, sha) in pinned)
                {
                    if (!File.Exists(path) || HashMatches(path, sha)) continue;
                    VoiceLog.Write($"model check {id}: {Path.GetFileName(path)} failed its re-hash");
                    Forget(path);
                }
            }
            catch (Exception ex) { VoiceLog.Write("model check rehash " + id, ex); }
        });

    private static bool StampMatches(string path, string sha)
    {
        var info = new FileInfo(path);
        lock (Gate)
        {
            return Store.Read().Files.TryGetValue(Key(path), out var s)
                && s.Sha256.Equals(sha, StringComparison.OrdinalIgnoreCase)
                && s.Length == info.Length && s.WrittenTicks == info.LastWriteTimeUtc.Ticks;
        }
    }

    private static bool HashMatches(string path, string sha)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).Equals(sha, StringComparison.OrdinalIgnoreCase);
    }

    private static void Forget(string path)
    {
        lock (Gate)
        {
            var file = Store.Read();
            if (file.Files.Remove(Key(path))) Store.Write(file);
        }
    }

    private static string Key(string path) => Path.GetFullPath(path).ToLowerInvariant();
}
