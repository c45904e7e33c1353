/*
 * Feeds raw spoken text through TranscriptPost.Apply and checks the cleaned result and its
 * counters, plus the reserved-phrase and email checks. Cfg turns filler removal on and lets each
 * test choose punctuation and spoken commands.
 */
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.Text;

namespace MelveLia.Voice.Tests;

public class TranscriptPostTests
{
    private static VoiceConfig Cfg(bool punctuate = true, bool commands = true) => new()
    { RemoveFillers = true, AutoPunctuate = punctuate, SpokenCommands = commands, SpokenSendIt = commands };

    [Fact]
    public void ASpokenTakeIsCleanedWithDictionarySnippetsCommandsNumbersEmailsAndPaths()
    {
        var dictionary = new[] { new DictionaryEntry { From = "melvy", To = "MelveLia" } };
        var snippets = new[] { new SnippetEntry { Cue = "my sig", Expansion = "Best, anna" } };
        // The leading "um" is dropped and "melvy" becomes MelveLia. The spelled-out address and
        // "notes dot md" are joined, and "comma" and "twenty five" become symbols. "new line" ends
        // the sentence and breaks the line, "my sig" expands, and the final "send it" is removed
        // and sets SendEnter.
        var post = TranscriptPost.Apply(
            "um ask melvy to mail anna dot lee at example dot com comma she has twenty five files in notes dot md new line my sig send it",
            Cfg(), dictionary, snippets);
        Assert.Equal("Ask MelveLia to mail anna.lee@example.com, she has 25 files in notes.md.\nBest, anna", post.Text);
        Assert.True(post.SendEnter);
        Assert.Equal(1, post.FillersRemoved);
        Assert.Equal(1, post.SnippetHits);
        Assert.Equal(["melvy→MelveLia"], post.Hits);
    }

    /// <summary>
    /// A filler's commas go with it unless a leading word such as "Well" keeps one. Without
    /// punctuation, "three, um, four" collapses to "34", yet "zero seven four two" stays spelled
    /// out. A "dot" with nothing after it stays a word.
    /// </summary>
    [Theory]
    [InlineData("hello new paragraph how are you question mark", true, "Hello.\n\nHow are you?")]
    [InlineData("first new line second", false, "first\nsecond")]
    [InlineData("sign here new line", true, "Sign here.\n")]
    [InlineData("open notes period md", true, "Open notes.md.")]
    [InlineData("stop here period then go on", true, "Stop here. Then go on.")]
    [InlineData("I think, um, we should go", true, "I think we should go.")]
    [InlineData("Well, um, we should go", true, "Well, we should go.")]
    [InlineData("three, um, four", false, "34")]
    [InlineData("the code is zero seven four two", true, "The code is zero seven four two.")]
    [InlineData("Done. Um. Next one", true, "Done. Next one.")]
    [InlineData("reach me at bob at mail dot example dot org tonight", false, "reach me at bob@mail.example.org tonight")]
    [InlineData("meet me at noon dot", false, "meet me at noon dot")]
    public void SpokenCommandsFillersAndEmails(string raw, bool punctuate, string expected) =>
        Assert.Equal(expected, TranscriptPost.Apply(raw, Cfg(punctuate)).Text);

    /// <summary>
    /// "send it" only counts at the very end, and with spoken commands off "new line" stays as
    /// text.
    /// </summary>
    [Theory]
    [InlineData("please send it", true, "please")]
    [InlineData("send it to Bob tomorrow", false, "send it to Bob tomorrow")]
    [InlineData("new line", false, "new line")]
    public void SendItOnlyClosesATakeAndCommandsWaitForTheSetting(string raw, bool enter, string expected)
    {
        var cfg = raw == "new line" ? Cfg(false, commands: false) : Cfg(false);
        var post = TranscriptPost.Apply(raw, cfg);
        Assert.Equal((expected, enter), (post.Text, post.SendEnter));
    }

    [Theory]
    [InlineData("New  Line", true)]
    [InlineData("press enter.", true)]
    [InlineData("new lines", false)]
    [InlineData("", false)]
    public void ReservedPhrasesIgnoreCaseSpacingAndPunctuation(string phrase, bool reserved) =>
        Assert.Equal(reserved, SpokenCommands.IsReservedPhrase(phrase));

    /// <summary>
    /// Only text that is entirely one address with a dotted domain counts.
    /// </summary>
    [Theory]
    [InlineData("anna.lee@example.com", true)]
    [InlineData("mail anna.lee@example.com", false)]
    [InlineData("anna@localhost", false)]
    public void AnEmailIsTheWholeText(string text, bool email) => Assert.Equal(email, SpokenEmail.LooksLikeEmail(text));
}
