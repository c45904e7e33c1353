using System.Diagnostics;
using System.Globalization;
using MelveLia.Voice.Core.Config;

namespace MelveLia.Voice.Core.Transcribe;

/// <summary>
/// Who speaks when. Each stretch of speech is cut into short windows, each window becomes a
/// voice print through the speaker model, and prints close enough to one heard before are
/// taken as the same speaker.
/// </summary>
/// <remarks>
/// The model runs in a child process of the app's own exe (<see cref="IsChild"/>,
/// <see cref="RunChild"/>), handed the audio through a file in
/// <see cref="StoreSweep.SpeakerTempDir"/>: a native fault in the model then ends the child,
/// not the app, and its memory goes back when it exits. Labels are a help, not the transcript:
/// when they cannot be had the transcript goes on without speakers.
/// </remarks>
public sealed class SpeakerLabels : ISpeakerLabeller
{
    /// <summary>The flag the child is started with, before its input and output files.</summary>
    public const string ChildArg = "--speaker-labels";

    /// <summary>Seconds of speech per voice print: long enough to hold a voice, short enough to catch a turn.</summary>
    internal const double Window = 1.5;

    /// <summary>Cosine similarity from which two prints are one speaker.</summary>
    internal const float SameSpeaker = 0.5f;

    public async Task<IReadOnlyList<SpeakerTurn>> LabelAsync(
        float[] samples16k, IReadOnlyList<SpeechSpan> speech, Action<int, int> progress, CancellationToken ct)
    {
        try
        {
            await SpeakerModels.EnsureAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            VoiceLog.Write("speaker model not ready", ex);
            return [];
        }

        var stem = Path.Combine(StoreSweep.SpeakerTempDir, Guid.NewGuid().ToString("N"));
        var input = stem + ".in";
        var output = stem + ".out";
        try
        {
            Directory.CreateDirectory(StoreSweep.SpeakerTempDir);
            WriteInput(input, samples16k, speech);
            var psi = new ProcessStartInfo(Environment.ProcessPath ?? throw new InvalidOperationException("no exe to start"))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            };
            psi.ArgumentList.Add(ChildArg);
            psi.ArgumentList.Add(input);
            psi.ArgumentList.Add(output);
            using var child = Process.Start(psi) ?? throw new InvalidOperationException("child not started");
            // A removed row or a closing app takes the child down with it.
            using var stop = ct.Register(() => { try { child.Kill(entireProcessTree: true); } catch (Exception) { } });
            while (await child.StandardOutput.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
                if (ParseProgress(line) is { } p) progress(p.Done, p.Total);
            await child.WaitForExitAsync(ct).ConfigureAwait(false);
            if (child.ExitCode != 0)
            {
                VoiceLog.Write($"speaker labels child exit={child.ExitCode}");
                return [];
            }
            return ReadTurns(output);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            VoiceLog.Write("speaker labels", ex);
            return [];
        }
        finally
        {
            foreach (var file in new[] { input, output })
                try { File.Delete(file); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Whether this process was started as the labelling child.</summary>
    public static bool IsChild(string[] args) => args is [ChildArg, _, _];

    /// <summary>
    /// The child's whole run: read the input file, label, write the turns, and say how far it
    /// is on standard output. 0 when the turns were written, 1 otherwise.
    /// </summary>
    public static int RunChild(string[] args)
    {
        try
        {
            var (samples, spans) = ReadInput(args[1]);
            var turns = Label(samples, spans, (done, total) =>
            {
                Console.Out.WriteLine(string.Create(CultureInfo.InvariantCulture, $"progress {done} {total}"));
                Console.Out.Flush();
            });
            WriteTurns(args[2], turns);
            return 0;
        }
        catch (Exception ex)
        {
            VoiceLog.Write("speaker labels child", ex);
            return 1;
        }
    }

    /// <summary>Labels every window of speech, in time order, joining a speaker's neighbouring windows into one turn.</summary>
    internal static List<SpeakerTurn> Label(float[] samples16k, IReadOnlyList<SpeechSpan> speech, Action<int, int> progress)
    {
        if (!SpeakerModels.IsReady()) throw new FileNotFoundException("speaker model missing", SpeakerModels.PathOf(SpeakerModels.Embedding));
        var config = new SherpaOnnx.SpeakerEmbeddingExtractorConfig
        {
            Model = SpeakerModels.PathOf(SpeakerModels.Embedding),
            NumThreads = 1,
            Provider = "cpu",
        };
        using var extractor = new SherpaOnnx.SpeakerEmbeddingExtractor(config);
        var windows = Windows(speech);
        var voices = new List<float[]>();
        var turns = new List<SpeakerTurn>();
        for (var i = 0; i < windows.Count; i++)
        {
            var (start, end) = windows[i];
            using var stream = extractor.CreateStream();
            stream.AcceptWaveform(16000, SpeechFinder.Slice(samples16k, start, end));
            stream.InputFinished();
            // A window too short for a print gets no turn; SpeechPieces gives it its neighbour's.
            if (extractor.IsReady(stream))
            {
                var speaker = Speaker(voices, extractor.Compute(stream));
                if (turns.Count > 0 && turns[^1].Speaker == speaker && turns[^1].End >= start)
                    turns[^1] = turns[^1] with { End = end };
                else
                    turns.Add(new SpeakerTurn(start, end, speaker));
            }
            progress(i + 1, windows.Count);
        }
        return turns;
    }

    /// <summary>Each span cut into <see cref="Window"/>-second windows; a tail under a third of one joins the window before it.</summary>
    internal static List<(double Start, double End)> Windows(IReadOnlyList<SpeechSpan> speech)
    {
        var windows = new List<(double, double)>();
        foreach (var span in speech.Where(s => s.End > s.Start).OrderBy(s => s.Start))
        {
            var at = span.Start;
            while (span.End - at > Window + Window / 3)
            {
                windows.Add((at, at + Window));
                at += Window;
            }
            windows.Add((at, span.End));
        }
        return windows;
    }

    /// <summary>
    /// The speaker a print belongs to: the closest voice heard so far when close enough, else a
    /// new one. The voice kept is the running sum of its prints, so it settles as it is heard.
    /// </summary>
    internal static int Speaker(List<float[]> voices, float[] print)
    {
        var unit = Unit(print);
        var best = -1;
        var bestScore = SameSpeaker;
        for (var v = 0; v < voices.Count; v++)
        {
            var score = Dot(Unit(voices[v]), unit);
            if (score >= bestScore) { best = v; bestScore = score; }
        }
        if (best < 0)
        {
            voices.Add(unit);
            return voices.Count - 1;
        }
        for (var k = 0; k < unit.Length; k++) voices[best][k] += unit[k];
        return best;
    }

    private static float[] Unit(float[] v)
    {
        var norm = MathF.Sqrt(Dot(v, v));
        return norm > 0 ? v.Select(x => x / norm).ToArray() : (float[])v.Clone();
    }

    private static float Dot(float[] a, float[] b)
    {
        var sum = 0f;
        for (var i = 0; i < Math.Min(a.Length, b.Length); i++) sum += a[i] * b[i];
        return sum;
    }

    internal static (int Done, int Total)? ParseProgress(string line) =>
        line.Split(' ') is ["progress", var d, var t]
        && int.TryParse(d, NumberStyles.None, CultureInfo.InvariantCulture, out var done)
        && int.TryParse(t, NumberStyles.None, CultureInfo.InvariantCulture, out var total)
            ? (done, total) : null;

    /// <summary>The spans, then the samples, little-endian.</summary>
    internal static void WriteInput(string path, float[] samples16k, IReadOnlyList<SpeechSpan> speech)
    {
        using var w = new BinaryWriter(File.Create(path));
        w.Write(speech.Count);
        foreach (var s in speech) { w.Write(s.Start); w.Write(s.End); }
        w.Write(samples16k.Length);
        foreach (var x in samples16k) w.Write(x);
    }

    internal static (float[] Samples, List<SpeechSpan> Spans) ReadInput(string path)
    {
        using var r = new BinaryReader(File.OpenRead(path));
        var spans = new List<SpeechSpan>();
        for (var n = r.ReadInt32(); n > 0; n--) spans.Add(new SpeechSpan(r.ReadDouble(), r.ReadDouble()));
        var samples = new float[r.ReadInt32()];
        for (var i = 0; i < samples.Length; i++) samples[i] = r.ReadSingle();
        return (samples, spans);
    }

    /// <summary>One turn a line: start, end, speaker.</summary>
    internal static void WriteTurns(string path, IEnumerable<SpeakerTurn> turns) =>
        File.WriteAllLines(path, turns.Select(t => string.Create(CultureInfo.InvariantCulture, $"{t.Start:R} {t.End:R} {t.Speaker}")));

    internal static List<SpeakerTurn> ReadTurns(string path) =>
        File.ReadAllLines(path).Select(l => l.Split(' ')).Select(p => new SpeakerTurn(
            double.Parse(p[0], CultureInfo.InvariantCulture),
            double.Parse(p[1], CultureInfo.InvariantCulture),
            int.Parse(p[2], CultureInfo.InvariantCulture))).ToList();
}
