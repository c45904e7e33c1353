using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace MelveLia.Voice.Eval;

internal static partial class RewriteEval
{
	public const double DefaultMaxGrowth = 1.25;
	public const int MinPerCategory = 15;

	public static readonly JsonSerializerOptions Json = new()
	{
		WriteIndented = true,
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
		// The corpus and reports are dumped for reading, so literal unicode.
		Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
	};

	/// <summary>One JSON object per line for the pipeline dump — diffable and streamable, unlike the pretty print above.</summary>
	private static readonly JsonSerializerOptions JsonLine = new()
	{
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
		Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
	};

	[GeneratedRegex(@"\s+", RegexOptions.CultureInvariant)]
	private static partial Regex Space();

	/// <summary>Every *.jsonl in the directory, in name order, so the corpus is deterministic.</summary>
	public static List<EvalCase> LoadCorpus(string dir)
	{
		var cases = new List<EvalCase>();
		foreach (var file in Directory.GetFiles(dir, "*.jsonl").OrderBy(f => f, StringComparer.Ordinal))
		{
			// Counts every physical line, including skipped blanks and comments, so the reported
			// position matches the file as opened in an editor.
			var n = 0;
			foreach (var raw in File.ReadLines(file))
			{
				n++;
				var line = raw.Trim();
				// Trimmed lines starting with // are comments, letting corpus files annotate
				// cases.
				if (line.Length == 0 || line.StartsWith("//", StringComparison.Ordinal))
					continue;
				EvalCase? c;
				try
				{
					c = JsonSerializer.Deserialize<EvalCase>(line);
				}
				catch (JsonException e)
				{
					throw new InvalidDataException($"{Path.GetFileName(file)}:{n}: {e.Message}", e);
				}
				// A literal null line deserializes to null rather than throwing, hence the
				// separate check.
				if (c is null)
					throw new InvalidDataException($"{Path.GetFileName(file)}:{n}: empty");
				c.File = Path.GetFileName(file);
				c.Line = n;
				cases.Add(c);
			}
		}
		return cases;
	}

	/// <summary>
	/// Whitespace-insensitive comparison of two outputs. Word order, punctuation and wording still
	/// count - only spacing is ignored, so a formatting nit never fails a case on its own.
	/// </summary>
	public static string Normalize(string s) => Space().Replace(s ?? "", " ").Trim();

	/// <summary>Failures for one case; empty list means pass.</summary>
	public static List<string> Check(EvalCase c, string output)
	{
		var failures = new List<string>();
		var got = Normalize(output);

		// Unchanged compares against the normalized input, so a rewrite that only reflows spacing
		// still counts as unchanged.
		if (c.Unchanged && !string.Equals(got, Normalize(c.Input), StringComparison.Ordinal))
			failures.Add("unchanged");
		// Exact is only enforced when an expected text exists; a case with exact set but no expect
		// never fails here.
		if (c.Exact && c.Expect is not null && !string.Equals(got, Normalize(c.Expect), StringComparison.Ordinal))
			failures.Add("exact");
		foreach (var must in c.Must ?? [])
		{
			// A must with a line break in it means "keep the paragraph structure" - only the PARAGRAPH
			// rewriter has a reason to produce one. Everywhere else, a break in the output is the same
			// phrase wrapped differently, which is not a regression. Checked against the raw output, not
			// the normalized one, because normalize() deliberately erases exactly this distinction.
			var ok = must.Contains('\n', StringComparison.Ordinal)
				? output.Replace("\r\n", "\n", StringComparison.Ordinal).Contains(must, StringComparison.Ordinal)
				: got.Contains(Normalize(must), StringComparison.Ordinal);
			if (!ok)
				failures.Add("must:" + must.Replace("\n", "\\n", StringComparison.Ordinal));
		}
		foreach (var bad in c.MustNot ?? [])
			if (ContainsWord(got, bad))
				failures.Add("must_not:" + bad);
		var growth = c.MaxGrowth ?? DefaultMaxGrowth;
		// The +10 slack keeps very short inputs from failing on a few added characters: a
		// 4-character input at 1.25 allows up to 15, not 5.
		if (got.Length > growth * Normalize(c.Input).Length + 10)
			failures.Add("growth:" + (got.Length / (double) Math.Max(1, Normalize(c.Input).Length)).ToString("0.00", CultureInfo.InvariantCulture));
		return failures;
	}

	/// <summary>
	/// Word-boundary containment. `must_not: ["as of"]` should trip on "push as of 9", never on
	/// "last as of late" - the regression gate would flap otherwise.
	/// </summary>
	public static bool ContainsWord(string text, string word)
	{
		var w = Normalize(word);
		// A blank or whitespace-only entry would otherwise match everywhere and fail every case.
		if (w.Length == 0)
			return false;
		// Lookarounds on letters and digits rather than \b, so a phrase starting or ending in
		// punctuation still anchors correctly and digits count as part of a word.
		var pattern = @"(?<![\p{L}\p{N}])" + Regex.Escape(w) + @"(?![\p{L}\p{N}])";
		return Regex.IsMatch(text, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
	}

	public static EvalResult Score(EvalCase c, string output, string? pipeline = null)
	{
		var failures = Check(c, output);
		return new EvalResult
		{
			Id = c.Id, Category = c.Category, Pass = failures.Count == 0, Failures = failures,
			ExpectMatch = c.Expect is null
				? (bool?) null
				: string.Equals(Normalize(output), Normalize(c.Expect), StringComparison.Ordinal),
			Input = c.Input, Pipeline = pipeline, Output = output, Expect = c.Expect,
		};
	}

	/// <summary>
	/// Compares a run against a committed baseline. A regression is a case the baseline had
	/// passing that fails now; a fix is the reverse. Cases absent from the baseline are new and
	/// neither - they only show up in the report.
	/// </summary>
	public static EvalComparison Compare(IReadOnlyList<EvalResult> results, EvalBaseline? baseline)
	{
		// A missing baseline yields empty sets, so every failure lands in NewFailing and nothing
		// counts as a regression or fix.
		var passing = new HashSet<string>(baseline?.Passing ?? [], StringComparer.Ordinal);
		var failing = new HashSet<string>(baseline?.Failing ?? [], StringComparer.Ordinal);
		// ToDictionary throws on a duplicate id, so ids must be unique across all corpus files.
		var now = results.ToDictionary(r => r.Id, StringComparer.Ordinal);
		return new EvalComparison(
			Regressions: results.Where(r => !r.Pass && passing.Contains(r.Id)).Select(r => r.Id).ToList(),
			Fixed: results.Where(r => r.Pass && failing.Contains(r.Id)).Select(r => r.Id).ToList(),
			NewFailing: results.Where(r => !r.Pass && !passing.Contains(r.Id) && !failing.Contains(r.Id)).Select(r => r.Id).ToList(),
			Removed: passing.Concat(failing).Where(id => !now.ContainsKey(id)).OrderBy(id => id, StringComparer.Ordinal).ToList());
	}

	/// <summary>
	/// Sorted ids keep the committed baseline stable so diffs show only real status changes.
	/// </summary>
	public static EvalBaseline ToBaseline(string target, IReadOnlyList<EvalResult> results) => new()
	{
		Target = target,
		Passing = results.Where(r => r.Pass).Select(r => r.Id).OrderBy(id => id, StringComparer.Ordinal).ToList(),
		Failing = results.Where(r => !r.Pass).Select(r => r.Id).OrderBy(id => id, StringComparer.Ordinal).ToList(),
	};

	/// <summary>
	/// Returns null when the file is absent, which Compare treats as an empty baseline.
	/// </summary>
	public static EvalBaseline? ReadBaseline(string path)
		=> File.Exists(path) ? JsonSerializer.Deserialize<EvalBaseline>(File.ReadAllText(path)) : null;

	public static void WriteBaseline(string path, EvalBaseline baseline)
		=> File.WriteAllText(path, JsonSerializer.Serialize(baseline, Json) + "\n");

	/// <summary>Write one pipeline-dump row per case, JSON-lines.</summary>
	public static void WritePipelineRows(string path, IEnumerable<PipelineRow> rows)
	{
		var dir = Path.GetDirectoryName(path);
		if (!string.IsNullOrEmpty(dir))
			Directory.CreateDirectory(dir);
		// Parent directory is created first because dumps may target a fresh nested folder.
		File.WriteAllLines(path, rows.Select(r => JsonSerializer.Serialize(r, JsonLine)));
	}

	/// <summary>
	/// Read a <see cref="WritePipelineRows"/> file back into a case-keyed map, for callers that want
	/// the intermediate stage without the JSON shape.
	/// </summary>
	public static Dictionary<string, PipelineRow> ReadPipelineRows(string path)
		=> File.ReadLines(path).Where(l => l.Trim().Length > 0).Select(l => JsonSerializer.Deserialize<PipelineRow>(l)!)
			.ToDictionary(r => r.Id, StringComparer.Ordinal);

	public static string WriteReport(string outDir, string target, IReadOnlyList<EvalResult> results, EvalComparison cmp, string? extra = null)
	{
		Directory.CreateDirectory(outDir);
		File.WriteAllText(Path.Combine(outDir, target + ".json"), JsonSerializer.Serialize(results, Json));
		var md = Summary(target, results, cmp, extra);
		File.WriteAllText(Path.Combine(outDir, target + ".md"), md);
		return md;
	}

	public static string Summary(string target, IReadOnlyList<EvalResult> results, EvalComparison cmp, string? extra = null)
	{
		var inv = CultureInfo.InvariantCulture;
		var sb = new StringBuilder();
		var pass = results.Count(r => r.Pass);
		sb.Append(inv, $"## Rewrite eval: {target}\n\n");
		// Invariant culture keeps percentages and separators identical on every machine so reports
		// diff cleanly.
		sb.Append(inv, $"**{pass}/{results.Count} pass ({Pct(pass, results.Count)})**");
		var withExpect = results.Where(r => r.ExpectMatch.HasValue).ToList();
		if (withExpect.Count > 0)
			sb.Append(inv, $" · exact match with `expect` {withExpect.Count(r => r.ExpectMatch == true)}/{withExpect.Count}");
		sb.Append('\n');
		if (extra is not null)
			sb.Append('\n').Append(extra).Append('\n');
		sb.Append(inv, $"\nRegressions: **{cmp.Regressions.Count}** · fixed: {cmp.Fixed.Count} · new failing: {cmp.NewFailing.Count} · removed: {cmp.Removed.Count}\n");
		if (cmp.Regressions.Count > 0)
			sb.Append("\nRegressed: ").Append(string.Join(", ", cmp.Regressions)).Append('\n');
		if (cmp.Fixed.Count > 0)
			sb.Append("\nNow passing: ").Append(string.Join(", ", cmp.Fixed)).Append('\n');

		sb.Append("\n| Category | Pass | Rate |\n|---|---|---|\n");
		// Ordinal key order keeps category rows stable between runs.
		foreach (var g in results.GroupBy(r => r.Category).OrderBy(g => g.Key, StringComparer.Ordinal))
		{
			var p = g.Count(r => r.Pass);
			sb.Append(inv, $"| {g.Key} | {p}/{g.Count()} | {Pct(p, g.Count())} |\n");
		}

		var failing = results.Where(r => !r.Pass).ToList();
		if (failing.Count > 0)
		{
			sb.Append("\n### Failing cases\n");
			foreach (var r in failing)
			{
				// List Contains is linear per failing case; fine at corpus sizes but quadratic in
				// principle.
				var mark = cmp.Regressions.Contains(r.Id) ? " **REGRESSION**" : "";
				sb.Append(inv, $"\n- `{r.Id}`{mark}: {string.Join("; ", r.Failures)}");
				if (r.Rejected is not null)
					sb.Append(inv, $" (guard rejected: {r.Rejected})");
				sb.Append(inv, $"\n  - in:  {Clip(r.Input)}\n");
				// Show the dump stage only when it differs from the final output - when they agree it
				// is pure noise and doubles the size of the report.
				if (r.Pipeline is not null && !string.Equals(r.Pipeline, r.Output, StringComparison.Ordinal))
					sb.Append(inv, $"  - pipeline: {Clip(r.Pipeline)}\n");
				sb.Append(inv, $"  - out: {Clip(r.Output)}\n");
				if (r.Expect is not null)
					sb.Append(inv, $"  - want: {Clip(r.Expect)}\n");
			}
		}
		return sb.ToString();
	}

	/// <summary>
	/// Returns "-" for an empty group instead of dividing by zero; 3 of 8 gives "37.5%".
	/// </summary>
	private static string Pct(int n, int of) => of == 0 ? "-" : (100.0 * n / of).ToString("0.0", CultureInfo.InvariantCulture) + "%";
	/// <summary>
	/// Clip normalizes first, so line breaks in multi-line outputs collapse and the report line
	/// stays on one row; 240 is counted after normalization.
	/// </summary>
	private static string Clip(string s) { var t = Normalize(s); return t.Length <= 240 ? t : t[..240] + "…"; }
}
