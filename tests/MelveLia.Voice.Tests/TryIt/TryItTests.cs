/*
 * Checks that TryItSentences appends vocabulary sentences to the built-in list, that Next wraps
 * past the end, and that a reading is scored and its wrong words marked.
 */
using MelveLia.Voice.Core.Text;
using MelveLia.Voice.Core.TryIt;

namespace MelveLia.Voice.Tests;

public class TryItTests
{
    [Fact]
    public void SentencesAreBuiltInPlusTwoVocabularyWordsEachAndAReadingIsScored()
    {
        // Four entries, one a case variant of another, give three distinct target words.
        var dictionary = new[] { "Siobhan", "Joaquin", "siobhan", "Kubernetes" }
            .Select(to => new DictionaryEntry { From = "x" + to, To = to }).ToList();
        var all = TryItSentences.All(dictionary);
        // Two sentences are added, and the last holds Kubernetes.
        Assert.Equal(TryItSentences.BuiltIn.Count + 2, all.Count);
        Assert.Equal(new TryItSentence("Remind me to check Kubernetes before lunch.", TryItSentences.VocabularyTests), all[^1]);
        // From the last index, Next wraps round to 0.
        Assert.Equal(0, TryItSentences.Next(all.Count - 1, all.Count));

        var score = TryItWords.Score("ask shivon and Joaquin to meet us at the station at noon", TryItSentences.BuiltIn[3].Text);
        // Twelve words with one wrong gives 11/12, shown rounded as 92 %, with a no-break space
        // before the sign.
        Assert.Equal("1 word wrong out of 12 (92\u00A0% right)", score.Label);
        Assert.Equal(["shivon"], TryItWords.Marks("ask shivon and Joaquin", "Ask Siobhan and Joaquin").Where(w => w.Changed).Select(w => w.Text.Trim()));
    }
}
