/*
 * Runs the rewrite tool's entry point in-process through an extern alias and checks its rescore
 * and rewrite commands by exit code. The rescore test builds a throwaway folder with a two-case
 * corpus, saved results and a baseline, then reads back the Markdown and JSON reports.
 */
extern alias rewrite;
using RewriteProgram = rewrite::MelveLia.Voice.Rewrite.Program;

namespace MelveLia.Voice.Tests;

public class RescoreTests
{
    /// <summary>name-1's saved output lost the name: a regression only while the baseline has it passing.</summary>
    [Theory]
    [InlineData("[\"filler-1\",\"name-1\"]", "[]", 2)]
    [InlineData("[\"filler-1\"]", "[\"name-1\"]", 0)]
    public void RescoreWritesTheReportAndExitsTwoOnARegression(string passing, string failing, int exit)
    {
        var dir = Directory.CreateTempSubdirectory("voice-rescore").FullName;
        Directory.CreateDirectory(Path.Combine(dir, "corpus"));
        File.WriteAllLines(Path.Combine(dir, "corpus", "cases.jsonl"),
        [
            """{"id":"filler-1","category":"filler","input":"so um we ship it tomorrow","must_not":["um"]}""",
            """{"id":"name-1","category":"invariant","input":"call Priya at noon","must":["Priya"]}""",
        ]);
        // filler-1 passes because its output has no "um". name-1 fails because "Priya" became
        // "her", so the score is 1 of 2 in both rows.
        File.WriteAllText(Path.Combine(dir, "results.json"), """
            [{"id":"filler-1","category":"filler","output":"So we ship it tomorrow.","rewrite_ran":true,"ms":400},
             {"id":"name-1","category":"invariant","output":"Call her at noon.","rewrite_ran":true,"ms":380}]
            """);
        // The $$ raw string uses doubled braces for holes, so the JSON's single braces stay
        // literal. The row decides whether name-1 is listed as passing, which makes it a
        // regression and exit 2, or as failing, which is already known and gives exit 0.
        File.WriteAllText(Path.Combine(dir, "baseline.json"), $$"""{"passing":{{passing}},"failing":{{failing}},"target":"t"}""");

        var code = RewriteProgram.Main(["rescore", "--results", Path.Combine(dir, "results.json"),
            "--corpus", Path.Combine(dir, "corpus"), "--out", Path.Combine(dir, "out"),
            "--baseline", Path.Combine(dir, "baseline.json"), "--name", "run"]);

        Assert.Equal(exit, code);
        var report = File.ReadAllText(Path.Combine(dir, "out", "run.md"));
        Assert.Contains("**1/2 pass (50.0%)**", report);
        Assert.Equal(exit == 2, report.Contains("`name-1` **REGRESSION**"));
        Assert.True(File.Exists(Path.Combine(dir, "out", "run.json")));
    }

    [Fact]
    public void RewriteWithoutAModelFolderFailsWithExitOne()
    {
        var missing = Path.Combine(Path.GetTempPath(), "voice-no-model-" + Guid.NewGuid().ToString("N"));
        // A model folder that does not exist ends the rewrite command with exit code 1.
        Assert.Equal(1, RewriteProgram.Main(["rewrite", "--model", missing, "--device", "cpu", "--text", "hi there"]));
    }
}
