using System.Globalization;
using System.Text;

namespace MelveLia.Voice.Core.Transcribe;

/// <summary>
/// The typed query under the transcript list: the recordings whose title, name
/// or words carry every word of it. A recording's words are folded once and
/// kept for as long as its transcript is unchanged: the query arrives once per
/// typed character and a day holds hundreds of recordings, so the read runs
/// once per recording rather than once per character.
/// </summary>
public sealed class TranscriptSearch
{
    private readonly object _gate = new();
    private readonly Dictionary<string, (DateTime Stamp, string Words)> _words =
        new(StringComparer.Ordinal);

    /// <summary>The ids of <paramref name="jobs"/> the query finds, in any order.</summary>
    public HashSet<string> Find(IReadOnlyList<TranscribeJob> jobs, string query)
    {
        // A blank query gives no terms, and with none every job matches.
        string[] terms = Fold(query).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var found = new HashSet<string>(StringComparer.Ordinal);
        lock (_gate)
        {
            foreach (var job in jobs)
            {
                if (Matches(job, terms)) found.Add(job.Id);
            }
            // Entries for jobs no longer passed in are dropped, but only when the cache holds more
            // than the list, so a same-size swap keeps stale entries until it grows.
            if (_words.Count > jobs.Count)
            {
                var kept = jobs.Select(j => j.Id).ToHashSet(StringComparer.Ordinal);
                foreach (string gone in _words.Keys.Where(k => !kept.Contains(k)).ToList())
                    _words.Remove(gone);
            }
        }
        return found;
    }

    /// <summary>
    /// Forgets every folded body, so the next search reads each recording
    /// afresh.
    /// </summary>
    public void Clear()
    {
        lock (_gate) _words.Clear();
    }

    private bool Matches(TranscribeJob job, string[] terms)
    {
        string title = Fold(job.DisplayTitle);
        string name = Fold(job.Name);
        string? words = null;
        foreach (string term in terms)
        {
            // The transcript is read only when a term is missing from both title and name.
            if (title.Contains(term, StringComparison.Ordinal)
                || name.Contains(term, StringComparison.Ordinal)) continue;
            words ??= WordsOf(job.Id);
            if (!words.Contains(term, StringComparison.Ordinal)) return false;
        }
        return true;
    }

    private string WordsOf(string id)
    {
        var stamp = TranscribeStore.TranscriptStamp(id);
        // A cached body is reused only while the transcript's stamp is the same one it was read
        // under.
        if (_words.TryGetValue(id, out var known) && known.Stamp == stamp) return known.Words;
        var transcript = TranscribeStore.Transcript(id);
        string words = transcript is null ? ""
            : Fold(transcript.SpokenText + "\n" + string.Join("\n", transcript.SpeakerNames.Values));
        _words[id] = (stamp, words);
        return words;
    }

    /// <summary>
    /// How transcript text and a query are compared: case, accents and the
    /// curly quote the model writes an apostrophe as are none of the comparison.
    /// </summary>
    internal static string Fold(string text)
    {
        string decomposed;
        try { decomposed = text.Normalize(NormalizationForm.FormD); }
        // Lone surrogates from a mangled title cannot be normalized; comparing
        // them unfolded is all there is to do.
        catch (ArgumentException) { decomposed = text; }
        var plain = new StringBuilder(decomposed.Length);
        foreach (char c in decomposed)
        {
            // After FormD decomposition an accent is a separate mark, so dropping the marks turns
            // "é" into "e".
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            plain.Append(c is '’' or '‘' ? '\'' : char.ToLowerInvariant(c));
        }
        return plain.ToString();
    }
}
