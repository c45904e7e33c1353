namespace MelveLia.Voice.Core.TryIt;

/// <summary>
/// What the phrase picker shows: the built-in dictation tests, plus tests built from your own dictionary.
/// </summary>
public static class TryItSentences
{
    /// <summary>Label for the rows built from your own corrections.</summary>
    public const string VocabularyTests = "your Vocabulary";

    /// <summary>The corrections worth testing spoken, in the order laid down.</summary>
    public static IReadOnlyList<string> VocabularyWords(IReadOnlyList<MelveLia.Voice.Core.Text.DictionaryEntry> dictionary)
        => (dictionary ?? Array.Empty<MelveLia.Voice.Core.Text.DictionaryEntry>())
                     .Select(e => (e.To ?? "").Trim()).Where(w => w.Length > 0 && w.Length <= 40)
                     .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// The built-ins, then tests shaped around the dictionary: two names a sentence, so finding the
    /// wronged word costs nothing. With no corrections laid down the set is just the built-ins.
    /// </summary>
    public static IReadOnlyList<TryItSentence> All(IReadOnlyList<MelveLia.Voice.Core.Text.DictionaryEntry> dictionary)
    {
        // A copy, so adding vocabulary rows never touches the shared BuiltIn list.
        var all = BuiltIn.ToList();
        // Entries are trimmed, empty ones and ones over 40 characters dropped, and repeats that
        // differ only in case kept once, so each name is tested a single time.
        var names = VocabularyWords(dictionary);
        // Names go two to a sentence; with an odd count the last one stands alone, so five names
        // make three sentences, the third with one name.
        for (var i = 0; i < names.Count; i += 2)
        {
            var text = i + 1 < names.Count
                ? $"Remind me to check {names[i]} and {names[i + 1]} before lunch."
                : $"Remind me to check {names[i]} before lunch.";
            // Every dictionary row shares one label, so the picker can group them apart from the
            // built-ins.
            all.Add(new TryItSentence(text, VocabularyTests));
        }
        return all;
    }

    /// <summary>The next phrase index, wrapping.</summary>
    public static int Next(int index, int count) => count > 0 ? (index + 1) % count : 0;

    /// <summary>
    /// The built-in test sentences: names, numbers, an email, code, punctuation and money.
    /// </summary>
    public static IReadOnlyList<TryItSentence> BuiltIn { get; } =
    [
        new("Send the 3 invoices to priya.raman@example.com by 4:30 on Friday.", "names, numbers and an email"),
        new("Open settings.json and set the timeout to 30 seconds.", "code"),
        new("Wait, are you sure? I thought we said Thursday, not Tuesday.", "punctuation"),
        new("Ask Siobhan and Joaquin to meet us at the station at noon.", "names"),
        new("The order came to $1,249.50 and it ships on March 3rd.", "numbers and money"),
    ];
}
