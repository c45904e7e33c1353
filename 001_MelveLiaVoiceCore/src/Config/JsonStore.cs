/*
 * Loads and saves one JSON file, optionally sealed with per-user protection, and writes through
 * DurableFile. The static Read retries IO and access failures, then decrypts and deserializes; a
 * file that fails to parse or decrypt is moved aside under a timestamped name. The generic store
 * wraps one path and remembers whether its last read ended Unreadable, so its Write will not
 * replace a file it could not read.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MelveLia.Voice.Core.OAuth;

namespace MelveLia.Voice.Core.Config;

internal static class JsonStore
{
    /// <summary>
    /// Delay before each retry: with three entries a read is tried four times, waiting 40, 120 then
    /// 250 ms, about 410 ms in all before reporting Unreadable.
    /// </summary>
    internal static readonly int[] RetryDelaysMs = [40, 120, 250];

    public static JsonReadState Read<T>(string path, JsonSerializerOptions options,
        string label, out T? value, out string? json, bool protect = false) where T : class
    {
        value = null;
        json = null;
        if (!File.Exists(path)) return JsonReadState.Missing;
        byte[]? sealedBytes = null;
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                if (protect) sealedBytes = File.ReadAllBytes(path);
                else json = File.ReadAllText(path);
                break;
            }
            catch (FileNotFoundException) { return JsonReadState.Missing; }
            catch (DirectoryNotFoundException) { return JsonReadState.Missing; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // On the fourth failure attempt is 3, equal to the array length, so the loop gives
                // up instead of sleeping again.
                if (attempt >= RetryDelaysMs.Length)
                {
                    VoiceLog.Write(label + " unreadable; saves paused", ex);
                    return JsonReadState.Unreadable;
                }
                Thread.Sleep(RetryDelaysMs[attempt]);
            }
        }
        try
        {
            if (sealedBytes != null)
            {
                var plain = UserProtection.Unprotect(sealedBytes);
                json = Encoding.UTF8.GetString(plain);
                // Wipes the decrypted byte buffer once it has been decoded into the string.
                CryptographicOperations.ZeroMemory(plain);
            }
            // A file holding the literal null deserializes to a null value yet still reports
            // Loaded.
            value = JsonSerializer.Deserialize<T>(json!, options);
            return JsonReadState.Loaded;
        }
        catch (Exception ex)
        {
            VoiceLog.Write(label + " corrupt", ex);
            json = null;
            // Corrupt only when the bad file was moved aside; if the move fails the result is
            // Unreadable, which makes JsonStore<T> block saves.
            return QuarantineCorrupt(path, label)
                ? JsonReadState.Corrupt
                : JsonReadState.Unreadable;
        }
    }

    public static void Write<T>(string path, T value, JsonSerializerOptions options,
        bool protect = false)
    {
        // Plain files are serialized to a string and then encoded as UTF-8; protected files are
        // serialized straight to bytes so they can be sealed and the plaintext wiped.
        if (!protect) { WriteJson(path, JsonSerializer.Serialize(value, options)); return; }
        var plain = JsonSerializer.SerializeToUtf8Bytes(value, options);
        var sealedBytes = UserProtection.Protect(plain);
        CryptographicOperations.ZeroMemory(plain);
        DurableFile.WriteAllBytes(path, sealedBytes);
    }

    public static void WriteJson(string path, string json) =>
        DurableFile.WriteAllBytes(path, Encoding.UTF8.GetBytes(json));

    private static bool QuarantineCorrupt(string path, string label)
    {
        try
        {
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            var target = path + ".corrupt-" + stamp;
            // Two corrupt files quarantined in the same second would share a name, so eight hex
            // characters from a new GUID keep the earlier copy.
            if (File.Exists(target)) target = target + "-" + Guid.NewGuid().ToString("N")[..8];
            File.Move(path, target);
            VoiceLog.Write(label + " corrupt; kept as " + Path.GetFileName(target));
            return true;
        }
        catch (Exception ex)
        {
            VoiceLog.Write(label + " corrupt backup failed; saves paused", ex);
            return false;
        }
    }
}

internal sealed class JsonStore<T> where T : class, new()
{
    private readonly Func<string> _path;
    private readonly JsonSerializerOptions _options;
    private readonly string _label;
    private readonly Action<T>? _normalize;
    private readonly bool _protect;
    /// <summary>
    /// Set by Read when the file was unreadable and cleared only by a later Read that gets past
    /// that state.
    /// </summary>
    private bool _writeBlocked;

    public JsonStore(Func<string> path, JsonSerializerOptions options, string label,
        Action<T>? normalize = null, bool protect = false)
    { _path = path; _options = options; _label = label; _normalize = normalize; _protect = protect; }

    public string Path => _path();

    public JsonReadState LastState { get; private set; }

    public T Read()
    {
        VoicePaths.EnsureRoot();
        var state = JsonStore.Read<T>(_path(), _options, _label, out var value, out _, _protect);
        LastState = state;
        _writeBlocked = state == JsonReadState.Unreadable;
        // A missing, corrupt or null file yields a fresh default object, normalized like a loaded
        // one.
        value ??= new T();
        _normalize?.Invoke(value);
        return value;
    }

    public bool Write(T value)
    {
        if (_writeBlocked)
        {
            VoiceLog.Write(_label + " save skipped; file unreadable");
            return false;
        }
        VoicePaths.EnsureRoot();
        JsonStore.Write(_path(), value, _options, _protect);
        LastState = JsonReadState.Loaded;
        return true;
    }
}
