using System.Text.RegularExpressions;

// Source-generated regexes used by the transcript cleanup passes.
internal static partial class VoiceTextCommon
{
    [GeneratedRegex(@"[^.!?]+[.!?]+", RegexOptions.CultureInvariant)]
    public static partial Regex SentenceRegex();

    [GeneratedRegex(
        @"^(?:can|could|would|will|are|is|do|does|did|have|has|why|what|where|when|who|whose|how|which|should|shall)\s",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    public static partial Regex QuestionStartRegex();

    [GeneratedRegex(
        @"^(?:let me know|i wonder|(?:he|she|they|i|we) asked)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    public static partial Regex ReportedSpeechRegex();

    [GeneratedRegex(
        @"\b[\p{L}\d-]+ dot (?:com|io|org|net|dev|app|co|ai)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    public static partial Regex DottedDomainRegex();

    [GeneratedRegex(@"\b\d{3}, \d{3}, \d{4}\b", RegexOptions.CultureInvariant)]
    public static partial Regex PhoneNumberRegex();
}
