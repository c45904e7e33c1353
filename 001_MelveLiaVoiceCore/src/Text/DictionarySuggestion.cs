/*
 * An immutable spoken-form and correct-spelling pair proposed for review.
 */
namespace MelveLia.Voice.Core.Text;

public readonly record struct DictionarySuggestion(string From, string To);
