using System.Text.RegularExpressions;
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.Insert;

namespace MelveLia.Voice.Core.Text;

/// <summary>
/// Which takes the local AI rewrite may touch: one paragraph of at least four words, with no
/// URL, e-mail address or path the model could mangle, and never a password field.
/// </summary>
public static partial class LocalRewritePolicy
{
    public const int MinWords = 4;

    // A URL, an e-mail address, a drive, UNC or slashed path, or a file name with a common extension.
    [GeneratedRegex(@"\b(?:https?://|www\.)|[\w.+-]+@[\w-]+\.\w|\b[A-Za-z]:[\\/]|\\\\\w|(?:^|\s)(?:~|\.{1,2})?/\w|\w[\\/]\w+[\\/]|\b\w+\.(?:json|md|txt|cs|csproj|sln|ps1|exe|dll|py|js|ts|html?|xml|ya?ml|csv|log|pdf)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex NotPlainText();

    public static bool CanRewrite(string text, bool password) =>
        !password
        && !string.IsNullOrWhiteSpace(text)
        && text.Trim().IndexOfAny(['\r', '\n']) < 0
        && WordCount(text) >= MinWords
        && !NotPlainText().IsMatch(text);

    /// <summary>The automatic rewrite of a take: on in Settings, on in the take's mode, and a text it may touch.</summary>
    public static bool ShouldRun(VoiceConfig cfg, ContextMode mode, string text, bool password) =>
        cfg.LocalAiRewrite && mode.LocalAiRewrite && CanRewrite(text, password);

    /// <summary>Words are runs of letters or digits, so "3.5" counts as two.</summary>
    private static int WordCount(string text)
    {
        var n = 0;
        var inWord = false;
        foreach (var ch in text)
        {
            if (char.IsLetterOrDigit(ch)) { if (!inWord) n++; inWord = true; }
            else inWord = false;
        }
        return n;
    }
}
