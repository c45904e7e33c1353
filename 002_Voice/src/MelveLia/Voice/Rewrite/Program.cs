/*
 * Runs a command-line helper that loads a local language model through ONNX Runtime GenAI and uses
 * it to rewrite dictated text. It can rewrite once, run a benchmark, act as a line-based JSON
 * server, or run a scored evaluation against a corpus and a baseline. Main picks a command from
 * the first argument, and each command reads its options through Opt and builds a RewriteEngine
 * from the model path, device and adapter index. Results go to standard output as JSON or a
 * report, and diagnostics go to standard error. Eval and rescore share RewriteEval scoring, the
 * baseline comparison and the RunStats summary.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelveLia.Voice.Core.Text;
using MelveLia.Voice.Eval;
using Microsoft.ML.OnnxRuntimeGenAI;

namespace MelveLia.Voice.Rewrite;

static class Program
{
    /// <summary>
    /// Used for human-readable output from adapters, dll-check, rewrite and bench: indented
    /// camelCase JSON.
    /// </summary>
    static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Used by the serve protocol. It is not indented, so each message fits on one line, and it is
    /// case-insensitive, so a parent may send "op" or "Op".
    /// </summary>
    static readonly JsonSerializerOptions ServeJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Returns the process exit code: 0 on success or help, 1 for a failed command, and 2 from eval
    /// or rescore when regressions are found and the baseline is not being updated.
    /// </summary>
    public static int Main(string[] args)
    {
        // With no arguments the usage text is printed and the exit code is still 0.
        if (args.Length == 0 || args[0] is "-h" or "--help")
        {
            Console.WriteLine(
                """
                MelveLia.Voice.Rewrite — local LLM helper (issue #48). Separate process so
                GenAI's onnxruntime.dll does not collide with sherpa-onnx.

                adapters
                dll-check [--sherpa PATH]
                rewrite --model PATH --device gpu|cpu [--device-id N] [--text TEXT]
                bench --model PATH --device gpu|cpu [--device-id N] [--corpus FILE] [--history FILE]
                serve --model PATH --device gpu|cpu [--device-id N]
                eval --model PATH --device gpu|cpu --corpus DIR --pipeline FILE --out DIR --baseline FILE [--update] [--timeout-ms N]
                rescore --results FILE --corpus DIR --out DIR --baseline FILE [--update]
                """);
            return 0;
        }

        try
        {
            // Any exception type outside the filter below is not caught here and leaves Main
            // unhandled.
            return args[0] switch
            {
                "adapters" => CmdAdapters(),
                "dll-check" => CmdDllCheck(args),
                "rewrite" => CmdRewrite(args),
                "bench" => CmdBench(args),
                "serve" => CmdServe(args),
                "eval" => CmdEval(args),
                "rescore" => CmdRescore(args),
                _ => Fail("unknown command " + args[0])
            };
        }
        // A missing option, file, model folder or DXGI (off Windows) is the user's to fix: say
        // what it is, not where it was thrown.
        catch (Exception ex) when (ex is ArgumentException or IOException or InvalidDataException
            or DllNotFoundException or OnnxRuntimeGenAIException)
        {
            return Fail(ex.Message);
        }
    }

    /// <summary>
    /// Prints the DXGI adapter list next to the adapter the high-performance pick chose and the
    /// last factory and enumeration results, so a device choice can be checked without loading a
    /// model.
    /// </summary>
    static int CmdAdapters()
    {
        var pick = GpuAdapters.PickHighPerformance();
        var adapters = GpuAdapters.List();
        // vramMb divides bytes by 1048576 and rounds to one decimal, so 4294967296 bytes shows as
        // 4096.0.
        var diag = new
        {
            adapters = adapters.Select(a => new
            {
                a.Index,
                a.Name,
                vramMb = Math.Round(a.DedicatedBytes / 1048576.0, 1),
                a.Software,
                a.HighPerformanceFirst,
                matchesDefaultOrder = pick is not null && pick.Index == a.Index
            }),
            defaultFactory = pick,
            factoryHResult = GpuAdapters.LastFactoryHr,
            enumHResult = GpuAdapters.LastEnumHr,
            factoryMethod = GpuAdapters.LastFactoryHow
        };
        Console.WriteLine(JsonSerializer.Serialize(diag, JsonOpts));
        return 0;
    }

    /// <summary>
    /// Reports whether the onnxruntime DLLs beside this helper match the one the speech app loads,
    /// either as the same file by path or as the same build by version and size.
    /// </summary>
    static int CmdDllCheck(string[] args)
    {
        // Without --sherpa, the copy is searched for in the sibling app's build output. If neither
        // gives a path, the sherpa fields stay null and both match flags are false.
        var sherpa = Opt(args, "--sherpa") ?? FindSherpaOnnx();
        string? genAi = null;
        try
        {
            // If reading the location throws, the exception text is reported in place of the path
            // and the check goes on.
            genAi = typeof(Model).Assembly.Location;
        }
        catch (Exception ex)
        {
            genAi = ex.GetType().Name + ": " + ex.Message;
        }

        var loaded = Directory.GetFiles(AppContext.BaseDirectory, "onnxruntime*.dll")
            .Select(p => FileVersion(p))
            .ToList();
        var sherpaInfo = sherpa is null ? null : FileVersion(sherpa);
        // Paths are compared after full-path normalisation and case-insensitively.
        var samePath = sherpa is not null &&
            loaded.Any(l => string.Equals(l.path, Path.GetFullPath(sherpa), StringComparison.OrdinalIgnoreCase));
        // A matching version string is not enough on its own; the byte length must match too, so
        // two files with the same version string but different sizes count as different builds.
        var sameVersion = sherpaInfo is not null &&
            loaded.Any(l => l.fileVersion == sherpaInfo.fileVersion && l.length == sherpaInfo.length);
        var diag = new
        {
            appDir = AppContext.BaseDirectory,
            genAi,
            localOnnxruntimeDlls = loaded,
            sherpa = sherpaInfo,
            samePath,
            sameVersion,
            message = (samePath || sameVersion)
                ? "versions match; still keep a helper so an LLM crash cannot take down dictation"
                : "DLL conflict: run the LLM in this helper process"
        };
        Console.WriteLine(JsonSerializer.Serialize(diag, JsonOpts));
        return 0;
    }

    /// <summary>
    /// One-shot rewrite. Text comes from --text or, failing that, from redirected standard input,
    /// and the engine is disposed when the method returns.
    /// </summary>
    static int CmdRewrite(string[] args)
    {
        var model = Opt(args, "--model") ?? throw new ArgumentException("--model is required");
        var device = Opt(args, "--device") ?? "gpu";
        var deviceId = ParseDeviceId(args, device);
        // When stdin is not redirected, ReadStdin returns an empty string, which the next check
        // turns into a "no text" failure instead of blocking on a console.
        var text = Opt(args, "--text") ?? ReadStdin();
        if (string.IsNullOrWhiteSpace(text)) return Fail("no text");

        using var engine = new RewriteEngine(model, device, deviceId);
        var result = engine.Rewrite(text);
        Console.WriteLine(JsonSerializer.Serialize(result, JsonOpts));
        return 0;
    }

    /// <summary>
    /// Serves requests over stdin and stdout until end of input or a quit request. It writes one
    /// "ready" line first, then one response line per request line, so the parent can pair them in
    /// order.
    /// </summary>
    static int CmdServe(string[] args)
    {
        var model = Opt(args, "--model") ?? throw new ArgumentException("--model is required");
        var device = Opt(args, "--device") ?? "gpu";
        var deviceId = ParseDeviceId(args, device);

        // one JSON line per request/response so the parent can read it with a plain
        // StreamReader — no length prefix, and no BinaryWriter text encoding to trip over
        Console.Out.NewLine = "\n";
        // Declared outside the inner try so the finally below disposes whichever engine was
        // created, GPU or CPU fallback.
        RewriteEngine? engine = null;
        try
        {
            try
            {
                engine = new RewriteEngine(model, device, deviceId);
            }
            catch (Exception ex) when (!string.Equals(device, "cpu", StringComparison.OrdinalIgnoreCase)
                && ex is not DirectoryNotFoundException)
            {
                // if the GPU engine cannot be created, fall back to the CPU provider; a missing
                // model folder is missing on the CPU too
                Console.Error.WriteLine(ex);
                engine = new RewriteEngine(model, "cpu", 0);
            }
            // The ready message carries the device actually in use. After a fallback that is "cpu"
            // even when gpu was requested, so the parent learns of the downgrade.
            WriteServe(new RewriteResponse { Op = "ready", Device = engine.Device, Adapter = engine.AdapterName });
            while (true)
            {
                // A leading byte-order mark from the writer would otherwise make the first request
                // fail to parse as JSON.
                var line = Console.In.ReadLine()?.TrimStart('\uFEFF');
                // Null means the parent closed the pipe; the loop then ends normally with exit
                // code 0.
                if (line is null) return 0;
                RewriteRequest? req = null;
                try
                {
                    req = JsonSerializer.Deserialize<RewriteRequest>(line, ServeJson);
                }
                catch (Exception ex)
                {
                    // A malformed line gets an error response naming only the exception type, and
                    // the loop continues, so one bad request does not end the session.
                    WriteServe(new RewriteResponse { Op = "error", Error = ex.GetType().Name });
                    continue;
                }
                // A JSON literal null deserialises to null and is treated like quit. Op
                // comparisons are case-sensitive, so "Quit" falls through to the bad request
                // reply.
                if (req is null || req.Op == "quit") return 0;
                if (req.Op == "ping")
                {
                    WriteServe(new RewriteResponse { Op = "pong", Device = engine.Device });
                    continue;
                }
                // A title request with empty text is not handled here and falls through to the bad
                // request reply below.
                if (req.Op == "title" && !string.IsNullOrWhiteSpace(req.Text))
                {
                    var title = engine.Title(req.Text);
                    WriteServe(new RewriteResponse { Op = "title", Text = title.Output, Device = title.Device,
                        Ms = (int)Math.Round(title.ElapsedMs) });
                    continue;
                }
                if (req.Op != "rewrite" || string.IsNullOrWhiteSpace(req.Text))
                {
                    WriteServe(new RewriteResponse { Op = "error", Error = "bad request" });
                    continue;
                }
                // The request's MaxNewTokens is passed through. Elapsed time is rounded to whole
                // milliseconds in the reply, so 812.6 is sent as 813.
                var result = engine.Rewrite(req.Text, req.MaxNewTokens);
                WriteServe(new RewriteResponse
                {
                    Op = "rewrite", Text = result.Output, Rejected = result.Rejected,
                    Device = result.Device, Ms = (int)Math.Round(result.ElapsedMs)
                });
            }
        }
        finally { engine?.Dispose(); }
    }

    /// <summary>
    /// Flushing after each line matters because stdout is a pipe here; without it, a response could
    /// sit in the buffer while the parent waits for it.
    /// </summary>
    static void WriteServe(RewriteResponse response)
    {
        Console.Out.WriteLine(JsonSerializer.Serialize(response, ServeJson));
        Console.Out.Flush();
    }

    /// <summary>
    /// Measures load time, memory and per-take latency over a set of takes, then prints a report
    /// with a speed gate verdict.
    /// </summary>
    static int CmdBench(string[] args)
    {
        var model = Opt(args, "--model") ?? throw new ArgumentException("--model is required");
        var device = Opt(args, "--device") ?? "gpu";
        var deviceId = ParseDeviceId(args, device);
        var corpus = Opt(args, "--corpus");
        var history = Opt(args, "--history") ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MelveLia", "Voice", "history.json");
        var takes = LoadTakes(corpus, history);
        // When the corpus and history give fewer than 30 takes, synthetic takes not already
        // present are appended until the list reaches 40. For example, 25 loaded takes gain up to
        // 15 more, limited by how many synthetic takes are new.
        if (takes.Count < 30)
        {
            foreach (var s in SyntheticTakes)
            {
                if (takes.Count >= 40) break;
                if (!takes.Contains(s)) takes.Add(s);
            }
        }

        // Working set and GPU memory are sampled before and after engine construction. The
        // stopwatch covers construction only, so pipelineMs is the model load time, not rewrite
        // time.
        var before = Process.GetCurrentProcess().WorkingSet64;
        var nvidiaBefore = NvidiaUsedMb();
        var sw = Stopwatch.StartNew();
        using var engine = new RewriteEngine(model, device, deviceId);
        sw.Stop();
        var afterLoad = Process.GetCurrentProcess().WorkingSet64;
        var nvidiaLoad = NvidiaUsedMb();

        var rows = new List<BenchRow>();
        var peak = afterLoad;
        foreach (var take in takes)
        {
            var r = engine.Rewrite(take);
            var ws = Process.GetCurrentProcess().WorkingSet64;
            // Peak is the largest working set seen after any rewrite, starting from the post-load
            // value. It is sampled between calls, not during them.
            peak = Math.Max(peak, ws);
            rows.Add(new BenchRow(LocalRewritePolicyWordCount(take), r.ElapsedMs, r.Rejected, r.Device, take, r.RawOutput));
        }
        // Percentile needs ascending lists, so accepted-only and all-take latencies are both
        // sorted.
        var latencies = rows.Where(r => r.Rejected is null).Select(r => r.Ms).OrderBy(x => x).ToList();
        var allMs = rows.Select(r => r.Ms).OrderBy(x => x).ToList();
        // The speed gate needs the gpu device, a median over all takes of at most 2000 ms, a 95th
        // percentile of at most 3500 ms and at least 90% accepted (36 of 40). With no takes, the
        // percentiles are null, which fails the "is <=" patterns, so the gate reports false.
        var report = new
        {
            model,
            device = engine.Device,
            deviceId = engine.DeviceId,
            // DXGI is Windows only; a CPU bench elsewhere reports no adapter instead of failing.
            adapter = OperatingSystem.IsWindows() ? GpuAdapters.PickHighPerformance() : null,
            count = rows.Count,
            accepted = rows.Count(r => r.Rejected is null),
            acceptRate = rows.Count == 0 ? 0 : Math.Round(100.0 * rows.Count(r => r.Rejected is null) / rows.Count, 1),
            rejects = rows.Where(r => r.Rejected is not null).GroupBy(r => r.Rejected!)
                .ToDictionary(g => g.Key, g => g.Count()),
            slowest = rows.Where(r => r.Rejected is not null).Select(r => new
            {
                reason = r.Rejected,
                input = r.Input.Length > 160 ? r.Input[..160] + "..." : r.Input,
                output = r.Output.Length > 160 ? r.Output[..160] + "..." : r.Output
            }),
            pipelineMs = sw.Elapsed.TotalMilliseconds,
            latencyP50Ms = Percentile(allMs, 0.5),
            latencyP95Ms = Percentile(allMs, 0.95),
            acceptedLatencyP50Ms = Percentile(latencies, 0.5),
            acceptedLatencyP95Ms = Percentile(latencies, 0.95),
            processWorkingSetBeforeMb = Mb(before),
            processWorkingSetAfterLoadMb = Mb(afterLoad),
            processWorkingSetPeakMb = Mb(peak),
            nvidiaMemoryAfterRunMb = NvidiaUsedMb(),
            nvidiaMemoryBeforeLoadMb = nvidiaBefore,
            nvidiaMemoryAfterLoadMb = nvidiaLoad,
            gpuLimitMs = 2000,
            cpuLimitMs = 3500,
            passesSpeedGate = engine.Device == "gpu" &&
                Percentile(allMs, 0.5) is <= 2000.0 &&
                Percentile(allMs, 0.95) is <= 3500.0 &&
                rows.Count(r => r.Rejected is null) >= 0.9 * rows.Count
        };
        Console.WriteLine(JsonSerializer.Serialize(report, JsonOpts));
        return 0;
    }

    /// <summary>
    /// Counts runs of letters or digits as words, so "don't" counts as two and so does "555-0199".
    /// </summary>
    static int LocalRewritePolicyWordCount(string text)
    {
        var n = 0; var inWord = false;
        foreach (var ch in text)
        {
            if (char.IsLetterOrDigit(ch)) { if (!inWord) { n++; inWord = true; } }
            else inWord = false;
        }
        return n;
    }

    /// <summary>
    /// Corpus lines come first, skipping blank lines and lines that begin with '#'; history entries
    /// are added after them.
    /// </summary>
    static List<string> LoadTakes(string? corpusPath, string historyPath)
    {
        var takes = new List<string>();
        if (corpusPath is not null && File.Exists(corpusPath))
        {
            foreach (var line in File.ReadAllLines(corpusPath))
            {
                var t = line.Trim();
                if (t.Length > 0 && !t.StartsWith('#')) takes.Add(t);
            }
        }
        if (File.Exists(historyPath))
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(historyPath));
                var root = doc.RootElement;
                // History may be a bare array or an object with an "entries" array; any other
                // shape adds nothing.
                var arr = root.ValueKind == JsonValueKind.Object &&
                    root.TryGetProperty("entries", out var entries) ? entries : root;
                if (arr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in arr.EnumerateArray())
                    {
                        // An item whose "text" is not a JSON string makes GetString throw, and the
                        // catch below then skips the rest of the history.
                        var text = item.TryGetProperty("text", out var t) ? t.GetString() : null;
                        // Entries under four words are skipped.
                        if (string.IsNullOrWhiteSpace(text) || LocalRewritePolicyWordCount(text) < 4) continue;
                        takes.Add(text.Trim());
                        // This cap counts the corpus lines already added, so history stops at 40
                        // takes in total. Corpus lines themselves are not capped.
                        if (takes.Count >= 40) break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any history read or parse failure is reported, and the takes gathered so far are
                // still used.
                Console.Error.WriteLine("history skipped: " + ex.Message);
            }
        }
        return takes;
    }

    /// <summary>
    /// Runs the model over the evaluation corpus, starting from each case's saved pipeline output.
    /// It scores every case, compares with the baseline and writes a report.
    /// </summary>
    static int CmdEval(string[] args)
    {
        var model = Opt(args, "--model") ?? throw new ArgumentException("--model is required");
        var device = Opt(args, "--device") ?? "gpu";
        var deviceId = ParseDeviceId(args, device);
        var corpusDir = Opt(args, "--corpus") ?? throw new ArgumentException("--corpus is required");
        var pipelinePath = Opt(args, "--pipeline") ?? throw new ArgumentException("--pipeline is required");
        var outDir = Opt(args, "--out") ?? throw new ArgumentException("--out is required");
        var baselinePath = Opt(args, "--baseline") ?? throw new ArgumentException("--baseline is required");
        // The default timeout is 5000 ms. Zero or a negative value turns off both the token cap
        // and the timeout verdict, and adds "-untimed" to the config name.
        var timeoutMs = int.Parse(Opt(args, "--timeout-ms") ?? "5000", NumberStyles.Integer, CultureInfo.InvariantCulture);
        var updateBaseline = args.Contains("--update");
        var idsPath = Opt(args, "--ids");
        var promptFile = Opt(args, "--system-prompt-file");
        var name = Opt(args, "--name");
        // Flags such as --update and --no-gate are detected by exact match anywhere in args,
        // including where one sits as another option's value.
        var useGate = !args.Contains("--no-gate");

        var cases = RewriteEval.LoadCorpus(corpusDir);
        if (idsPath is not null)
        {
            // ablation helper: judge only a targeted subset so a prompt/gate experiment does
            // not pay for the whole corpus
            var ids = File.ReadAllLines(idsPath).Select(l => l.Trim()).Where(l => l.Length > 0)
                .ToHashSet(StringComparer.Ordinal);
            cases = cases.Where(c => ids.Contains(c.Id)).ToList();
        }
        var pipeline = RewriteEval.ReadPipelineRows(pipelinePath);
        // Every selected case must have a pipeline row. Otherwise the run stops before loading the
        // model and names up to five missing ids.
        var stale = cases.Where(c => !pipeline.ContainsKey(c.Id)).Select(c => c.Id).ToList();
        if (stale.Count > 0)
            return Fail("pipeline output is stale (rerun the pipeline step); missing " +
                string.Join(", ", stale.Take(5)));

        var loadSw = Stopwatch.StartNew();
        using var engine = new RewriteEngine(model, device, deviceId);
        loadSw.Stop();
        // Prompt and length overrides are set after construction and before the first rewrite, so
        // they apply to every case.
        if (promptFile is not null) engine.Prompt = File.ReadAllText(promptFile).Trim();
        var fixedMax = Opt(args, "--max-length");
        if (fixedMax is not null)
            engine.FixedMaxLength = int.Parse(fixedMax, NumberStyles.Integer, CultureInfo.InvariantCulture);
        var reuse = Opt(args, "--reuse");
        if (reuse is not null)
            engine.ReuseMaxLength = int.Parse(reuse, NumberStyles.Integer, CultureInfo.InvariantCulture);
        // Without --name the config is, for example, "local-gpu", or "local-cpu-untimed" with
        // --timeout-ms 0 on the CPU.
        var configName = name ?? "local-" + engine.Device + (timeoutMs <= 0 ? "-untimed" : "");

        var results = new List<EvalResult>();
        foreach (var c in cases)
        {
            var prow = pipeline[c.Id];
            var rewrite = prow.Output;
            string? rejected = null;
            double? ms = null;
            RewriteResult? raw = null;
            // The model runs only on rows the pipeline marked local, and only when the gate says
            // the text needs rewriting or --no-gate is given. Other rows are scored on the
            // pipeline output with no timing.
            if (prow.Local && (!useGate || LocalRewriteGate.NeedsRewrite(prow.Output)))
            {
                // A timed run caps generation at 96 new tokens; an untimed run passes null.
                raw = engine.Rewrite(prow.Output, maxNewTokens: timeoutMs <= 0 ? null : 96);
                ms = raw.ElapsedMs;
                // The timeout is judged after the call returns. A 6200 ms rewrite under the
                // default 5000 ms limit is rejected as "timeout" and its output discarded.
                rejected = timeoutMs > 0 && raw.ElapsedMs > timeoutMs ? "timeout" : raw.Rejected;
                // An accepted but blank model output keeps the pipeline text and is recorded as
                // "empty".
                if (rejected is null && !string.IsNullOrWhiteSpace(raw.Output)) rewrite = raw.Output;
                else if (rejected is null) rejected = "empty";
            }
            // Score receives the chosen text and the pipeline text; the run details are attached
            // to the result afterwards.
            var r = RewriteEval.Score(c, rewrite, prow.Output);
            r.RewriteRan = raw is not null;
            r.Rejected = rejected;
            r.Ms = ms is null ? null : Math.Round(ms.Value, 1);
            if (raw is not null)
            {
                r.Raw = raw.RawOutput;
                r.PromptTokens = raw.PromptTokens;
                r.NewTokens = raw.NewTokens;
                r.PrefillMs = Math.Round(raw.PrefillMs, 1);
            }
            results.Add(r);
            // Progress marks go to stderr, so stdout carries only the report output.
            Console.Error.Write(r.Pass ? "." : "x");
        }
        Console.Error.WriteLine();

        // With --update the baseline is rewritten from this run before comparing, and the exit
        // code below is then 0 whatever the comparison finds.
        if (updateBaseline) RewriteEval.WriteBaseline(baselinePath, RewriteEval.ToBaseline(configName, results));
        var comparison = RewriteEval.Compare(results, RewriteEval.ReadBaseline(baselinePath));
        var stats = RunStats(results, cases.Count, loadSw.Elapsed.TotalSeconds);
        Console.WriteLine(RewriteEval.WriteReport(outDir, configName, results, comparison, stats));
        return comparison.Regressions.Count > 0 && !updateBaseline ? 2 : 0;
    }

    /// <summary>
    /// Re-scores a saved results file against the current corpus without loading a model. With
    /// --policy it applies the shipping gate and guard to the saved raw output.
    /// </summary>
    static int CmdRescore(string[] args)
    {
        var resultsPath = Opt(args, "--results") ?? throw new ArgumentException("--results is required");
        var corpusDir = Opt(args, "--corpus") ?? throw new ArgumentException("--corpus is required");
        var outDir = Opt(args, "--out") ?? throw new ArgumentException("--out is required");
        var baselinePath = Opt(args, "--baseline") ?? throw new ArgumentException("--baseline is required");
        var updateBaseline = args.Contains("--update");
        var policyGate = args.Contains("--policy");
        var name = Opt(args, "--name") ?? Path.GetFileNameWithoutExtension(resultsPath);

        // Results are keyed by id with ordinal comparison, and duplicate ids in the file make
        // ToDictionary throw.
        var saved = JsonSerializer.Deserialize<List<EvalResult>>(File.ReadAllText(resultsPath))!
            .ToDictionary(r => r.Id, StringComparer.Ordinal);
        var cases = RewriteEval.LoadCorpus(corpusDir);
        // Cases added to the corpus since the saved run have no output. They are left out of
        // scoring and listed in the stats text.
        var unscored = cases.Where(c => !saved.ContainsKey(c.Id)).Select(c => c.Id).ToList();

        var rescored = new List<EvalResult>();
        foreach (var c in cases.Where(c => saved.ContainsKey(c.Id)))
        {
            var r = saved[c.Id];
            var output = r.Output;
            var ran = r.RewriteRan;
            string? rejected = r.Rejected;
            double? ms = r.Ms;
            // Policy rescoring applies only to rows where the model ran and pipeline text was
            // saved; other rows keep their stored output and verdict.
            if (policyGate && ran == true && r.Pipeline is not null)
            {
                // the saved run measured the raw model; judge the policy that would actually ship
                if (!LocalRewriteGate.NeedsRewrite(r.Pipeline))
                {
                    output = r.Pipeline;
                    ran = false;
                    rejected = null;
                    ms = null;
                }
                else if (r.Raw is not null)
                {
                    // A saved timeout stays a timeout. Otherwise the guard decides from the
                    // pipeline text and the raw output, so a guard change shows up without
                    // rerunning the model.
                    rejected = rejected == "timeout" ? rejected
                        : LocalRewriteGuard.RejectReason(r.Pipeline, r.Raw);
                    // Rejected or blank raw output falls back to the pipeline text, as in eval.
                    output = rejected is null && !string.IsNullOrWhiteSpace(r.Raw) ? r.Raw : r.Pipeline;
                }
            }
            var row = RewriteEval.Score(c, output, r.Pipeline);
            row.RewriteRan = ran;
            row.Rejected = rejected;
            row.Ms = ms;
            row.Raw = r.Raw;
            rescored.Add(row);
        }

        if (updateBaseline) RewriteEval.WriteBaseline(baselinePath, RewriteEval.ToBaseline(name, rescored));
        var comparison = RewriteEval.Compare(rescored, RewriteEval.ReadBaseline(baselinePath));
        // Rescore has no model load, so the stats omit load time and instead name the source file
        // and any unscored ids.
        var stats = RunStats(rescored, cases.Count, null) +
            "\n\nRescored saved outputs from " + Path.GetFileName(resultsPath) +
            (unscored.Count == 0 ? "" : "; not scored (new since that run, rerun the model): " + string.Join(", ", unscored));
        Console.WriteLine(RewriteEval.WriteReport(outDir, name, rescored, comparison, stats));
        return comparison.Regressions.Count > 0 && !updateBaseline ? 2 : 0;
    }

    /// <summary>
    /// Builds the run summary line from how many cases ran the model, the latency percentiles of
    /// those runs, and how many kept pipeline text by reason. Token figures are appended when
    /// present.
    /// </summary>
    static string RunStats(IReadOnlyList<EvalResult> results, int caseCount, double? loadSeconds)
    {
        // Only rows where the model ran contribute latencies, and each of them is expected to have
        // Ms set.
        var ms = results.Where(r => r.RewriteRan == true).Select(r => r.Ms!.Value).Order().ToList();
        // Rejection reasons are listed most frequent first, for example " (timeout 3, empty 1)".
        var rejected = results.Where(r => r.Rejected is not null)
            .GroupBy(r => r.Rejected!, StringComparer.Ordinal)
            .OrderByDescending(g => g.Count())
            .ToList();
        var inv = CultureInfo.InvariantCulture;
        // The invariant culture keeps decimal points as '.' on any machine locale, and a null
        // percentile prints as nothing.
        return string.Create(inv, $"Rewrite ran on {ms.Count}/{caseCount} cases") +
            (loadSeconds is null ? "" : string.Create(inv, $" · model load {loadSeconds:0.0} s")) +
            string.Create(inv, $" · p50 {Percentile(ms, 0.5)} ms · p95 {Percentile(ms, 0.95)} ms · guard/timeout kept pipeline text: {rejected.Sum(g => g.Count())}") +
            (rejected.Count == 0 ? "" :
                " (" + string.Join(", ", rejected.Select(g => g.Key + " " + g.Count())) + ")") +
            TokenStats(results);
    }

    /// <summary>
    /// Adds token and throughput figures for rows that recorded a prompt token count, and returns
    /// an empty string when no row did.
    /// </summary>
    static string TokenStats(IReadOnlyList<EvalResult> results)
    {
        var ran = results.Where(r => r.PromptTokens is not null).ToList();
        if (ran.Count == 0) return "";
        var prompt = ran.Select(r => (double)r.PromptTokens!.Value).Order().ToList();
        var output = ran.Select(r => (double)r.NewTokens!.Value).Order().ToList();
        var prefill = ran.Select(r => r.PrefillMs!.Value).Order().ToList();
        // Decode time is each row's total time minus its prefill, summed. Throughput is total new
        // tokens over that time, so 300 tokens in 6000 ms of decode gives 50.0 tok/s.
        var decodeMs = ran.Sum(r => r.Ms!.Value - r.PrefillMs!.Value);
        var tokensPerSecond = decodeMs > 0 ? ran.Sum(r => r.NewTokens!.Value) * 1000.0 / decodeMs : 0;
        return string.Create(CultureInfo.InvariantCulture,
                $"\n\nTokens: prompt p50 {Percentile(prompt, 0.5)} · prefill p50 {Percentile(prefill, 0.5)} ms · ") +
            string.Create(CultureInfo.InvariantCulture,
                $"output p50 {Percentile(output, 0.5)} (p95 {Percentile(output, 0.95)}) · decode {tokensPerSecond:0.0} tok/s");
    }

    /// <summary>
    /// An explicit --device-id wins. Non-GPU devices such as cpu get 0, and gpu or dml use the
    /// high-performance adapter's index, or 0 when none is found.
    /// </summary>
    static int ParseDeviceId(string[] args, string device)
    {
        var opt = Opt(args, "--device-id");
        if (opt is not null) return int.Parse(opt, NumberStyles.Integer, CultureInfo.InvariantCulture);
        if (!string.Equals(device, "gpu", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(device, "dml", StringComparison.OrdinalIgnoreCase)) return 0;
        return GpuAdapters.PickHighPerformance()?.Index ?? 0;
    }

    /// <summary>
    /// Returns the argument after the first exact match of name. The loop stops one short of the
    /// end, so a name given as the last argument yields null and is treated as absent.
    /// </summary>
    static string? Opt(string[] args, string name)
    {
        for (int i = 0; i < args.Length - 1; i++)
            if (args[i] == name) return args[i + 1];
        return null;
    }

    /// <summary>
    /// Trims the whole of redirected input.
    /// </summary>
    static string ReadStdin() => Console.IsInputRedirected ? Console.In.ReadToEnd().Trim() : "";

    static int Fail(string msg)
    {
        Console.Error.WriteLine(msg);
        return 1;
    }

    /// <summary>
    /// Looks six directories above this helper's base directory for the speech app's win-x64 Debug
    /// build output, then its Release output, and returns the first onnxruntime.dll found or null.
    /// </summary>
    static string? FindSherpaOnnx()
    {
        string[] candidates =
        [
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "..",
                "MelveLia.Voice.App", "bin", "x64", "Debug", "net10.0-windows10.0.19041.0", "win-x64", "onnxruntime.dll")),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "..",
                "MelveLia.Voice.App", "bin", "x64", "Release", "net10.0-windows10.0.19041.0", "win-x64", "onnxruntime.dll"))
        ];
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Captures the normalised full path, the file version string (which may be null) and the size
    /// in bytes, for the dll-check comparison.
    /// </summary>
    static FileVer FileVersion(string path)
    {
        var full = Path.GetFullPath(path);
        var info = FileVersionInfo.GetVersionInfo(full);
        return new FileVer(full, info.FileVersion, new FileInfo(full).Length);
    }

    /// <summary>
    /// Nearest-rank percentile on an ascending list, rounded to one decimal, or null when the list
    /// is empty. With 40 values, p95 gives index round(39 × 0.95) = round(37.05) = 37.
    /// </summary>
    static double? Percentile(List<double> sorted, double p)
    {
        if (sorted.Count == 0) return null;
        var i = (int)Math.Round((sorted.Count - 1) * p);
        i = Math.Clamp(i, 0, sorted.Count - 1);
        return Math.Round(sorted[i], 1);
    }

    static double Mb(long bytes) => Math.Round(bytes / 1048576.0, 1);

    /// <summary>
    /// Reads used GPU memory in MB from the first line of nvidia-smi's CSV output. Returns null
    /// when the tool is missing, fails to start, or prints something that does not parse.
    /// </summary>
    static double? NvidiaUsedMb()
    {
        try
        {
            var psi = new ProcessStartInfo("nvidia-smi")
            {
                Arguments = "--query-gpu=memory.used --format=csv,noheader,nounits",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var proc = Process.Start(psi);
            if (proc is null) return null;
            var output = proc.StandardOutput.ReadToEnd();
            // Output has already been read to the end here; the exit wait is bounded to three
            // seconds.
            proc.WaitForExit(3000);
            // When several GPUs are listed, only the first line is used.
            var first = output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (double.TryParse(first, NumberStyles.Float, CultureInfo.InvariantCulture, out var mb)) return mb;
        }
        catch
        {
            // nvidia-smi is optional
        }
        return null;
    }

    // Realistic dictation micro-takes with known issues, used when there is no usable local corpus.
    static readonly string[] SyntheticTakes =
    [
        "so um we should ship it tomorrow yeah",
        "Meet Sarah at 3 pm at the office",
        "the the file is on the desktop",
        "can you send the report to Bob by Friday",
        "I think I think we need a new line of products",
        "okay well let's meet on Tuesday at 10",
        "please call Mike at 555-0199 after lunch",
        "the invoice for 49 dollars went out yesterday",
        "we should probably just merge it and publish",
        "remind me to email Alice about the vault notes",
        "this take has a false start I mean we should go",
        "put the keys on the hook by the door",
        "the build failed on PR 47 last night",
        "schedule lunch with Priya next Wednesday",
        "don't forget the 2.5 second timeout",
        "yeah I want the overlay to stay on the taskbar",
        "open the dashboard and check history for today",
        "the RTX 2060 should beat the AMD iGPU",
        "keep the original if the model times out",
        "nothing leaves the PC after the model download"
    ];

    /// <summary>
    /// One onnxruntime file as reported by dll-check; length is the size in bytes that is checked
    /// together with fileVersion.
    /// </summary>
    sealed record FileVer(string path, string? fileVersion, long length);

    /// <summary>
    /// One bench take: its word count, elapsed ms, rejection reason (null when accepted), the
    /// device used, the input and the model's raw output.
    /// </summary>
    sealed record BenchRow(int Words, double Ms, string? Rejected, string Device, string Input, string Output);
}
