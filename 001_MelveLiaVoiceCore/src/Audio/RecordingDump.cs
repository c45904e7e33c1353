using System.Globalization;
using MelveLia.Voice.Core.Config;

namespace MelveLia.Voice.Core.Audio;

/// <summary>Saves whatever the mic captured to disk as a timestamped 16 kHz mono WAV, so you
/// can listen to what the app heard. Recordings sit in a size window, over 40 the oldest go,
/// any write failure is best-effort.</summary>
/// <remarks>
/// Only the last 40 recordings are kept. voice.log keeps the text of every transcript
/// regardless, so cleaning recordings is never losing the history of your dictation.
/// Delete wipes every file in one pass.
/// </remarks>
public static class RecordingDump
{
    /// <summary>How many recordings the cleanup keeps, the newest files by timestamp.</summary>
    public const int KeepNewest = 40;

    /// <summary>Shown in the window after Delete, since the recordings vanish with it.</summary>
    public const string DeletedNotice = "Recordings deleted. voice.log still has the text of your takes.";

    /// <summary>Action title the footer uses in place of "Delete" on the recordings panel.</summary>
    public const string ClearLogVerb = "Clear log";

    /// <summary>Writes the clip when VoiceDebug.SaveRecordings is on.</summary>
    /// <returns>Path of the saved WAV, or null when disabled or the clip was empty.</returns>
    public static string? TrySave(float[] samples16kHzMono)
    {
        if (!VoiceDebug.SaveRecordings)
        {
            return null;
        }

        if (samples16kHzMono == null || samples16kHzMono.Length == 0)
        {
            return null;
        }

        try
        {
            VoicePaths.EnsureRoot();
            Directory.CreateDirectory(VoicePaths.RecordingsRoot);
            // Millisecond stamps with fixed-width fields sort by name in time order, which Prune
            // relies on; two saves in one millisecond would share a name.
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
            var path = Path.Combine(VoicePaths.RecordingsRoot, stamp + ".wav");
            // The rate is fixed at 16000 because callers pass 16 kHz mono samples.
            Pcm.WriteWavPcm16Mono(path, samples16kHzMono, Pcm.TargetRate);
            var peak = 0f;
            // The peak is logged so a silent take shows up as a value near 0.
            foreach (var s in samples16kHzMono)
            {
                var a = MathF.Abs(s);
                if (a > peak)
                {
                    peak = a;
                }
            }

            VoiceLog.Write(
                "recording-saved path=" + path +
                " samples=" + samples16kHzMono.Length +
                " peak=" + peak.ToString("0.000", CultureInfo.InvariantCulture) +
                " duration=" + (samples16kHzMono.Length / 16000.0).ToString("0.00", CultureInfo.InvariantCulture));
            // Pruning runs after the save, so the new file counts toward the 40 kept.
            Prune();
            return path;
        }
        catch (Exception ex)
        {
            // Diagnostics only, a recorded take reaches the backend no matter what.
            VoiceLog.Write("recording-save failed", ex);
            return null;
        }
    }

    /// <summary>Writes the WAV's sibling .txt once the transcript is known: the transcript itself
    /// and which model produced it, the two things a recording needs to be readable later.
    /// Sharing the stem is what makes a wav and its transcript one entry in the debug window.</summary>
    public static void TryNote(string? wavPath, string transcript, string model, int transcriptionMs, bool redact = false)
    {
        // A null path means TrySave skipped or failed, so there is no WAV to annotate.
        if (string.IsNullOrEmpty(wavPath))
        {
            return;
        }

        try
        {
            // Delete and Prune both remove the .txt, so notes follow their wav out.
            var notePath = Path.ChangeExtension(wavPath, ".txt");
            File.WriteAllText(
                notePath,
                "model=" + model + Environment.NewLine +
                "asr_ms=" + transcriptionMs + Environment.NewLine +
                "transcript=" + (redact ? "redacted" : (transcript ?? "")) + Environment.NewLine);
        }
        catch (Exception ex)
        {
            VoiceLog.Write("recording-note failed", ex);
        }
    }

    /// <summary>Removes every recording and its transcript note.</summary>
    /// <returns>True when the folder is gone afterwards, recreated on the next save.</returns>
    public static bool DeleteAll()
    {
        var root = VoicePaths.RecordingsRoot;
        try
        {
            if (Directory.Exists(root))
            {
                // Removes the folder itself; TrySave recreates it on the next save.
                Directory.Delete(root, recursive: true);
            }

            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            VoiceLog.Write("recordings delete failed", ex);
            return false;
        }
    }

    // Beyond the cap the oldest files go (timestamped names sort oldest first),
    // each take's wav takes its txt with it.
    internal static void Prune()
    {
        var root = VoicePaths.RecordingsRoot;
        if (!Directory.Exists(root))
        {
            return;
        }

        var files = Directory.GetFiles(root, "*.wav");
        if (files.Length <= KeepNewest)
        {
            return;
        }

        // Ordinal sort of the timestamp names is oldest first. Example: 45 wavs remove the first
        // 5.
        Array.Sort(files, StringComparer.OrdinalIgnoreCase);
        var removeCount = files.Length - KeepNewest;
        for (var i = 0; i < removeCount; i++)
        {
            TryDelete(files[i]);
            TryDelete(Path.ChangeExtension(files[i], ".txt"));
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception)
        {
            // Being held open is fine, the next prune takes it.
        }
    }
}
