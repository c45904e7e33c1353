/*
 * Pins down, one input per row, the two text checks around the local rewrite. LocalRewriteGate
 * names the first problem that makes a raw take worth rewriting. LocalRewriteGuard decides whether
 * a rewritten output may replace its input and names why not. Each pairs a reason-returning method
 * with a boolean wrapper that must agree with it.
 */
using MelveLia.Voice.Core.Text;

namespace MelveLia.Voice.Tests;

public class LocalRewriteRulesTests
{
    /// <summary>
    /// Clean sentences get a null reason, including the deliberate "so so". Every other row carries
    /// one defect named by a short code: a doubled "the the" gives "repeat" and a dangling "sta-"
    /// gives "cut-off".
    /// </summary>
    [Theory]
    [InlineData("We shipped it on Friday.", null)]
    [InlineData("That is done. No problem.", null)]
    [InlineData("It is so so good.", null)]
    [InlineData("Send it to the, report.", "orphan-comma")]
    [InlineData("We shipped it.. on Friday.", "stray-punct")]
    [InlineData("We shipped the the build.", "repeat")]
    [InlineData("We prob probably shipped it.", "repeat")]
    [InlineData("We shipped the sta- build.", "cut-off")]
    [InlineData("So um we shipped it.", "filler")]
    [InlineData("Meet on Thursday. No, Friday.", "correction")]
    [InlineData("I think its going well.", "homophone")]
    [InlineData("We shipped it. then we left.", "lowercase")]
    [InlineData("Can you send it today.", "question")]
    [InlineData("We left early and tomorrow I'll send it.", "run-on")]
    [InlineData("We asked. Whether it ships is open.", "fragment")]
    [InlineData("Write to sales at example dot com today.", "spoken-address")]
    [InlineData("Call me at 555, 123, 4567 today.", "phone")]
    public void GateNamesWhyATakeNeedsARewrite(string text, string? reason)
    {
        Assert.Equal(reason, LocalRewriteGate.Reason(text));
        // NeedsRewrite must be true exactly when Reason returns a code, so the two cannot drift
        // apart.
        Assert.Equal(reason is not null, LocalRewriteGate.NeedsRewrite(text));
    }

    /// <summary>
    /// The first two rows are accepted: capitalizing, punctuating and dropping the spoken-over
    /// "Thursday, no," all count as cleanup. An output that changes a digit, turns "cannot" into
    /// "can", swaps a name for a pronoun or rewords "ship" into "deliver" is refused with its code.
    /// </summary>
    [Theory]
    [InlineData("so we should ship it tomorrow", "So we should ship it tomorrow.", null)]
    [InlineData("Meet on Thursday, no, Friday.", "Meet on Friday.", null)]
    [InlineData("Ship it.", "  ", "empty")]
    [InlineData("We ship it tomorrow.", "We ship it tomorrow", "truncated")]
    [InlineData("We ship, sorry, tomorrow at noon.", "We ship tomorrow at noon.", "correction")]
    [InlineData("We should ship the build tomorrow morning.", "Ship it.", "length")]
    [InlineData("we ship it tomorrow", "Sure: we ship it tomorrow", "preamble")]
    [InlineData("we ship it tomorrow and test it", "We ship it tomorrow\nand test it.", "linebreak")]
    [InlineData("we ship 3 builds today", "We ship 4 builds today.", "number")]
    [InlineData("we cannot ship it today", "We can ship it today.", "negation")]
    [InlineData("maybe we ship it today", "We ship it today.", "hedge")]
    [InlineData("we ship it with Priya today", "We ship it with her today.", "name")]
    [InlineData("can we ship it today?", "We can ship it today.", "question")]
    [InlineData("can we ship it today?", "Yes, we can ship it today?", "answer")]
    [InlineData("I said I will ship the new build today", "The speaker will ship the new build today.", "person")]
    [InlineData("we ship the build tomorrow morning", "We deliver the release next day.", "reworded")]
    public void GuardAcceptsACleanupAndNamesWhatItRejects(string input, string output, string? reason)
    {
        Assert.Equal(reason, LocalRewriteGuard.RejectReason(input, output));
        // Accept must be the exact negation of a non-null RejectReason.
        Assert.Equal(reason is null, LocalRewriteGuard.Accept(input, output));
    }
}
