/*
 * Keeps a saved list of spoken cues, each tied to a script or program path with arguments, a
 * window mode and a hands-free flag. Upsert and Remove normalize the cue, read the list from the
 * JSON store under Gate, change it, write it back, and raise Changed after the lock is released.
 * MatchWholeTake reduces both the transcript and each cue to lowercase letters and digits before
 * comparing them, and can also compare after dictionary replacements. Path and argument checks
 * refuse line breaks and the characters | & ; < >, and a path must be rooted, have an allowed
 * extension and exist on disk.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.RegularExpressions;
using MelveLia.Voice.Core.Config;

namespace MelveLia.Voice.Core.Text;

/// <summary>
/// Approved commands: speak a cue to run a listed script.
/// Each entry holds a cue, a rooted path, arguments, a window mode and a hands-free flag.
/// Only .ps1/.cmd/.bat/.exe paths that exist are accepted.
/// </summary>
public static partial class RunCommandStore
{
    /// <summary>
    /// The cap is checked only when a new cue is added, so an existing cue can still be updated
    /// when the list is full.
    /// </summary>
    public const int MaxEntries = 32;

    /// <summary>Window style values persisted on each run command entry.</summary>
    public const string WindowHidden = "hidden";
    public const string WindowInteractive = "interactive";

    /// <summary>
    /// Compared case-insensitively with Path.GetExtension, so "Run.PS1" passes and a file with no
    /// extension is refused.
    /// </summary>
    public static readonly string[] AllowedExtensions = [".ps1", ".cmd", ".bat", ".exe"];

    /// <summary>
    /// Serializes each read-modify-write, so two concurrent Upserts cannot both read the old list
    /// and overwrite each other's change.
    /// </summary>
    static readonly object Gate = new();
    static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNamingPolicy = null };

    static readonly JsonStore<RunCommandFile> Store = new(
        static () => VoicePaths.CommandsFile, JsonOptions, "commands", Normalize, false);

    /// <summary>Raised after Upsert or Remove changes the list.</summary>
    public static event EventHandler? Changed;

    public static IReadOnlyList<RunCommandEntry> List()
    {
        lock (Gate)
        {
            // Skips entries with an empty cue or a blank path, and returns copies sorted by cue
            // ignoring case, so callers who edit the result do not change the stored entries.
            return ReadLocked().Commands
                .Where(Valid)
                .Select(Clone)
                .OrderBy(static e => e.Cue, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }

    public static bool Upsert(string cue, string path, string? arguments = null, string? window = null,
                              bool handsFree = false)
    {
        // Whitespace runs collapse to a single space, so "open   notes" and "open notes" count as
        // the same cue.
        cue = NormalizeCue(cue);
        path = (path ?? "").Trim();
        arguments = SanitizeArguments(arguments);
        var win = NormalizeWindow(window);
        if (cue.Length == 0 || SpokenCommands.IsReservedPhrase(cue))
            return false;
        // The stored path is the resolved full path, not the raw input.
        if (!TryResolvePath(path, out var full) || full is null)
            return false;

        lock (Gate)
        {
            var file = ReadLocked();
            // The match ignores case and spacing, so upserting "Open Notes" replaces an entry
            // stored as "open  notes" and also rewrites its cue spelling.
            var existing = file.Commands.FirstOrDefault(e =>
                NormalizeCue(e.Cue).Equals(cue, StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
            {
                existing.Cue = cue;
                existing.Path = full;
                existing.Arguments = arguments;
                existing.Window = win;
                existing.HandsFree = handsFree;
            }
            else
            {
                if (file.Commands.Count >= MaxEntries)
                    return false;
                file.Commands.Add(new RunCommandEntry
                {
                    Cue = cue,
                    Path = full,
                    Arguments = arguments,
                    Window = win,
                    HandsFree = handsFree
                });
            }

            // A failed write returns false and raises no Changed event.
            if (!WriteLocked(file))
                return false;
        }

        // Raised outside the lock, so handlers run without holding Gate.
        RaiseChanged();
        return true;
    }

    public static bool Remove(string cue)
    {
        cue = NormalizeCue(cue);
        if (cue.Length == 0)
            return false;
        var changed = false;
        lock (Gate)
        {
            var file = ReadLocked();
            // Removes every entry whose normalized cue matches, so duplicate entries read from the
            // file all go.
            var removed = file.Commands.RemoveAll(e =>
                NormalizeCue(e.Cue).Equals(cue, StringComparison.OrdinalIgnoreCase));
            if (removed > 0)
            {
                WriteLocked(file);
                changed = true;
            }
        }

        if (changed)
            RaiseChanged();
        return changed;
    }

    /// <summary>
    /// Whole-take match: the take's letters and digits (lowercased) equal the cue's,
    /// either as spoken or after applying the dictionary replacements. Not substring/contains.
    /// </summary>
    public static RunCommandEntry? MatchWholeTake(string text, Config.VoiceConfig cfg, bool password,
                                                  IReadOnlyList<DictionaryEntry>? dictionary = null)
    {
        // Nothing matches for password input or while the RunCommands setting is off.
        if (password || !cfg.RunCommands)
            return null;
        // Spaces and punctuation are dropped, so "Open Notes!" and "open notes" both become
        // "opennotes".
        var key = CueKey(text);
        if (key.Length == 0)
            return null;
        var replacedKey = key;
        if (dictionary is not null && dictionary.Count > 0)
        {
            // Replacements run on the original text, and the result is keyed again, so a cue
            // written in a dictionary entry's target form still matches when the transcript
            // contains the From form.
            var replaced = text ?? "";
            foreach (var d in dictionary)
            {
                if (!string.IsNullOrWhiteSpace(d.From))
                    replaced = TranscriptPost.ReplaceWord(replaced, d.From, d.To);
            }

            replacedKey = CueKey(replaced);
        }

        // The first entry in cue order wins, so two cues that differ only in spacing or
        // punctuation, such as "re start" and "restart", share one key and only the first of them
        // can ever match.
        foreach (var entry in List())
        {
            var c = CueKey(entry.Cue);
            if (c == key || c == replacedKey)
                return entry;
        }

        return null;
    }

    public static string NormalizeCue(string cue)
        => ExtraSpace().Replace((cue ?? "").Trim(), " ");

    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant)]
    private static partial Regex ExtraSpace();

    public static bool TryResolvePath(string path, out string? full)
    {
        full = null;
        // Outer quotes are removed so that a pasted quoted path still resolves.
        var p = (path ?? "").Trim().Trim('"');
        if (p.Length == 0 || p.IndexOfAny(['\r', '\n', '|', '&', ';', '<', '>']) >= 0)
            return false;
        // Relative paths are refused before GetFullPath, so they never resolve against the current
        // directory.
        if (!Path.IsPathRooted(p))
            return false;
        try
        {
            var f = Path.GetFullPath(p);
            if (!Path.IsPathRooted(f))
                return false;
            var ext = Path.GetExtension(f);
            if (AllowedExtensions.All(e => !e.Equals(ext, StringComparison.OrdinalIgnoreCase)))
                return false;
            if (!File.Exists(f))
                return false;
            full = f;
            return true;
        }
        catch
        {
            // Exceptions from GetFullPath on malformed paths become a plain refusal.
            return false;
        }
    }

    /// <summary>Normalizes window mode; returns <see cref="WindowHidden"/> only when explicitly hidden.</summary>
    public static string NormalizeWindow(string? window)
        => string.Equals((window ?? "").Trim(), WindowHidden, StringComparison.OrdinalIgnoreCase)
            ? WindowHidden : WindowInteractive;

    /// <summary>True when the entry's window mode is hidden.</summary>
    public static bool IsHidden(RunCommandEntry entry) => NormalizeWindow(entry.Window) == WindowHidden;

    /// <summary>No shell metacharacters; trim whitespace. Empty is allowed.</summary>
    public static string SanitizeArguments(string? arguments)
    {
        var a = (arguments ?? "").Trim();
        // Any forbidden character discards the whole argument string instead of removing just that
        // character.
        if (a.IndexOfAny(['\r', '\n', '|', '&', ';', '<', '>']) >= 0)
            return "";
        return a;
    }

    static bool Valid(RunCommandEntry e) => NormalizeCue(e.Cue).Length > 0 && !string.IsNullOrWhiteSpace(e.Path);

    /// <summary>
    /// Null arguments become "" and the window mode becomes one of the two constants, so readers of
    /// List never see other values.
    /// </summary>
    static RunCommandEntry Clone(RunCommandEntry e) => new()
    {
        Cue = e.Cue,
        Path = e.Path,
        Arguments = e.Arguments ?? "",
        Window = NormalizeWindow(e.Window),
        HandsFree = e.HandsFree
    };

    /// <summary>Key for whole-take command match: letters and digits only, lowercased.</summary>
    public static string CueKey(string text)
    {
        var raw = text ?? "";
        var sb = new System.Text.StringBuilder(raw.Length);
        foreach (var ch in raw)
        {
            if (char.IsLetterOrDigit(ch))
                sb.Append(char.ToLowerInvariant(ch));
        }

        return sb.ToString();
    }

    /// <summary>Take normalization: NormalizeCue, then peel trailing . ! ?</summary>
    public static string NormalizeTake(string text)
    {
        var n = NormalizeCue(text);
        // Example: "Open notes. !" loses the "!", then the trailing space, then the ".", and ends
        // as "Open notes".
        while (n.Length > 0 && n[^1] is '.' or '!' or '?')
            n = n[..^1].TrimEnd();
        return NormalizeCue(n);
    }

    static RunCommandFile ReadLocked() => Store.Read();

    static bool WriteLocked(RunCommandFile file) => Store.Write(file);

    static void Normalize(RunCommandFile file)
    {
        // Repairs a file whose command list is missing or contains null items.
        file.Commands ??= [];
        file.Commands.RemoveAll(static e => e is null);
    }

    static void RaiseChanged()
    {
        // Exceptions from handlers are swallowed, so a failing subscriber cannot turn a completed
        // save into an error for the caller.
        try
        {
            Changed?.Invoke(null, EventArgs.Empty);
        }
        catch
        {
        }
    }
}
