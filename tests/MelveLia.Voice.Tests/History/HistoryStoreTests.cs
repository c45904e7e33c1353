/*
 * Checks HistoryStore in a temp data folder: appending, searching, editing, removing, restoring,
 * totalling and pruning takes, recovering from a corrupt file, and what is kept when history is
 * off. Entries are addressed by timestamp plus current text.
 */
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.History;

namespace MelveLia.Voice.Tests;

[Collection("VoicePaths")]
public class HistoryStoreTests
{
    private readonly string _root = Directory.CreateTempSubdirectory("voice-history").FullName;

    public HistoryStoreTests()
    {
        VoicePaths.SetRootForTests(_root);
        // The cache is reset after the root moves, so each test reads its own folder's file.
        HistoryStore.ResetCache();
    }

    /// <summary>
    /// Each take counts its words with CountWords, lasts 6 s by default and comes from notepad.
    /// </summary>
    private static HistoryEntry Take(string text, DateTimeOffset at, double seconds = 6) => new()
    { Text = text, RawText = text, WordCount = HistoryStore.CountWords(text), DurationSeconds = seconds, Timestamp = at, ApplicationId = "notepad" };

    [Fact]
    public void TakesAreAppendedSearchedEditedRemovedRestoredPrunedAndTotalled()
    {
        VoiceConfig.Update(c => c.HistoryRetentionDays = 30);
        var now = DateTimeOffset.UtcNow;
        Assert.True(HistoryStore.Append(Take("ship the release notes", now.AddMinutes(-2))));
        Assert.True(HistoryStore.Append(Take("call the dentist", now)));

        Assert.Equal("call the dentist", HistoryStore.Latest()!.Text);
        Assert.Single(HistoryStore.Search("release"));
        // Search also matches the application id, ignoring case.
        Assert.Equal(2, HistoryStore.Search("Notepad").Count);

        // Update finds the take by timestamp and old text, replaces the text, recounts words (4)
        // and stores the engine label.
        Assert.True(HistoryStore.Update(now, "call the dentist", "Call the dentist today.", markEnhanced: true, enhanceEngine: "GPU, 1.0 s"));
        var edited = HistoryStore.Find(now, "Call the dentist today.")!;
        Assert.Equal((4, "GPU, 1.0 s"), (edited.WordCount, edited.EnhanceEngine));

        Assert.True(HistoryStore.Remove(now, "Call the dentist today."));
        Assert.Single(HistoryStore.Load());
        // Restore puts the removed take back in newest-first order.
        HistoryStore.Restore(edited);
        Assert.Equal(["Call the dentist today.", "ship the release notes"], HistoryStore.Load().Select(e => e.Text));

        var totals = HistoryStore.Totals();
        // Two 4-word takes of 6 s each: 8 words over 12 s is 40 words per minute.
        Assert.Equal((8, 12.0, 2, 40.0), (totals.Words, totals.SpeakingSeconds, totals.Recordings, totals.AverageWpm));

        // Thirty-one days on, both takes are past the 30-day retention and removed.
        Assert.Equal(2, HistoryStore.Prune(now.AddDays(31)));
        Assert.Empty(HistoryStore.Load());
    }

    [Fact]
    public void ACorruptFileIsMovedAsideAndNeverOverwritten()
    {
        Directory.CreateDirectory(_root);
        File.WriteAllText(VoicePaths.HistoryFile, "{ not json");
        Assert.Empty(HistoryStore.Load());
        var aside = Assert.Single(Directory.GetFiles(_root, "history.json.corrupt-*"));

        // A fresh file is written while the aside copy keeps the original bad text.
        Assert.True(HistoryStore.Append(Take("a new take", DateTimeOffset.UtcNow)));
        Assert.Equal("{ not json", File.ReadAllText(aside));
        Assert.Contains("\"text\": \"a new take\"", File.ReadAllText(VoicePaths.HistoryFile));
    }

    [Theory]
    [InlineData(false, null, false)]
    [InlineData(false, "not_inserted", true)]
    [InlineData(true, null, true)]
    public void HistoryOffKeepsOnlyForcedOrFailedTakes(bool force, string? insertStatus, bool stored)
    {
        // With history off, a plain take is dropped, one with insert status not_inserted is kept,
        // and force keeps it regardless.
        VoiceConfig.Update(c => c.HistoryEnabled = false);
        var take = Take("secret words", DateTimeOffset.UtcNow);
        take.InsertStatus = insertStatus;
        Assert.Equal(stored, HistoryStore.Append(take, force));
        Assert.Equal(stored ? 1 : 0, HistoryStore.Load().Count);
        // The take held back still shows as the latest, for the home card.
        Assert.Equal("secret words", HistoryStore.Latest()!.Text);
    }
}
