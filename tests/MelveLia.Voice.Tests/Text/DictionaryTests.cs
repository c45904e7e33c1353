/*
 * Exercises the spelling dictionary: adding, renaming and removing aliases, turning edited history
 * takes into review suggestions, and deciding which edits are worth suggesting. Each test starts
 * from a fresh temporary root and a cleared history cache, so earlier entries cannot leak in.
 */
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.History;
using MelveLia.Voice.Core.Text;

namespace MelveLia.Voice.Tests;

[Collection("VoicePaths")]
public class DictionaryTests
{
    public DictionaryTests()
    {
        VoicePaths.SetRootForTests(Directory.CreateTempSubdirectory("voice-dictionary").FullName);
        HistoryStore.ResetCache();
    }

    /// <summary>
    /// Finds the replacement for a spoken form ignoring case, or null when there is none.
    /// </summary>
    private static string? ToOf(string from) =>
        DictionaryStore.List().FirstOrDefault(e => e.From.Equals(from, StringComparison.OrdinalIgnoreCase))?.To;

    [Fact]
    public void AliasesAreAddedRenamedAndRemoved()
    {
        // Two aliases of one name are added. Renaming one keeps its target, and the old spelling
        // no longer resolves.
        Assert.Equal(2, DictionaryStore.AddAliases("Siobhan", ["shivon", "chevonne"]));
        Assert.True(DictionaryStore.RenameFrom("chevonne", "shavon"));
        Assert.Equal(("Siobhan", "Siobhan", null), (ToOf("shivon"), ToOf("shavon"), ToOf("chevonne")));
        Assert.Equal("Ask Siobhan.", TranscriptPost.Apply("ask shavon", new VoiceConfig { AutoPunctuate = true }, DictionaryStore.Load()).Text);

        Assert.True(DictionaryStore.RemoveFrom("shivon"));
        // RemoveTo drops every remaining alias whose target is Siobhan, case-insensitively, and
        // returns how many went.
        Assert.Equal(1, DictionaryStore.RemoveTo("siobhan"));
        Assert.Null(ToOf("shavon"));
    }

    [Fact]
    public void AnEditedHistoryTakeBecomesASuggestionThenAcceptedOrDismissed()
    {
        HistoryStore.Append(new HistoryEntry { RawText = "ask wah keen about lunch", Text = "Ask Joaquin about lunch.", Timestamp = DateTimeOffset.UtcNow });
        HistoryStore.Append(new HistoryEntry { RawText = "meet sha von at noon", Text = "Meet Siobhan at noon.", Timestamp = DateTimeOffset.UtcNow });
        // Each history entry whose cleaned text differs from its raw text yields one suggestion.
        // Accepting a suggestion writes it into the dictionary, and a dismissed pair cannot be
        // queued again.
        Assert.Equal(2, DictionaryReviewStore.IngestHistory());
        Assert.Equal(2, DictionaryReviewStore.List().Count);

        var joaquin = DictionaryReviewStore.List().Single(i => i.To == "Joaquin");
        Assert.Equal(1, DictionaryReviewStore.Accept(joaquin.From, joaquin.To));
        Assert.Equal("Joaquin", ToOf(joaquin.From));

        var siobhan = Assert.Single(DictionaryReviewStore.List());
        Assert.True(DictionaryReviewStore.Dismiss(siobhan.From, siobhan.To));
        Assert.False(DictionaryReviewStore.Enqueue(siobhan.From, siobhan.To));
        Assert.Empty(DictionaryReviewStore.List());
    }

    /// <summary>
    /// Only a short word swap is suggested. A spoken command, a spelled-out address or a wholesale
    /// change of five words yields none.
    /// </summary>
    [Theory]
    [InlineData("send it to wah keen", "send it to Joaquin", "wah keen", "Joaquin")]
    [InlineData("open the file new line", "open the file newline", null, null)]
    [InlineData("mail bob at example dot com", "mail bob@example.com", null, null)]
    [InlineData("list alpha beta gamma delta epsilon", "list one two three four five", null, null)]
    public void OnlyAShortSpellingFixIsSuggested(string before, string after, string? from, string? to)
    {
        var s = DictionarySuggest.FromEdit(before, after);
        Assert.Equal((from, to), (s?.From, s?.To));
    }
}
