using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.Text;

namespace MelveLia.Voice.Core.Insert;

// Context / insertion modes ("styles").
// What a mode gates here is the posture around the insert: how line breaks type, whether
// punctuation and polish apply, and the trailing space.

/// <summary>
/// A named posture for one dictation target. Every decision is resolved against
/// <see cref="VoiceConfig"/> so a mode is always an overlay on the global settings — nothing
/// is re-authored, and an unknown mode id can never strand transcription.
/// </summary>
public sealed class ContextMode
{
    public const string DefaultId = "default";
    public const string ChatId = "chat";
    public const string EmailId = "email";
    public const string CodeId = "code";

    public string Id { get; }
    public string Label { get; }
    /// <summary>
    /// Null means the mode has no opinion and the user's global setting applies in Overlay.
    /// </summary>
    public bool? AutoPunctuate { get; }
    public bool? LocalPolish { get; }
    /// <summary>
    /// Stored per mode, but Overlay copies the user's rewrite setting and does not read this value.
    /// </summary>
    public bool LocalAiRewrite { get; }
    public bool TrailingSpace { get; }

    private ContextMode(string id, string label, bool? autoPunctuate, bool? localPolish, bool localAiRewrite, bool trailingSpace)
    {
        Id = id;
        Label = label;
        AutoPunctuate = autoPunctuate;
        LocalPolish = localPolish;
        LocalAiRewrite = localAiRewrite;
        TrailingSpace = trailingSpace;
    }

    /// <summary>No punctuation/polish opinions — inherits those. The baseline every other mode overlays.</summary>
    public static readonly ContextMode Default = new(DefaultId, "Default", null, null, true, true);

    /// <summary>Chat / messaging. Line breaks must NOT submit the message, so they type as
    /// Shift+Enter, and the chaining trailing space keeps consecutive dictations from running
    /// together.</summary>
    public static readonly ContextMode Chat = new(ChatId, "Chat / messaging", false, null, false, true);

    /// <summary>Email / docs. Full punctuation + the local polish model for grammar and tone.</summary>
    public static readonly ContextMode Email = new(EmailId, "Email / docs", true, true, true, true);

    /// <summary>Code / terminal. Verbatim: no punctuation guessing, no polish, no trailing
    /// space — the utterance becomes exactly what was said.</summary>
    public static readonly ContextMode Code = new(CodeId, "Code / terminal", false, false, false, false);

    /// <summary>
    /// Order matters to Named, which returns the first mode whose id matches.
    /// </summary>
    public static IReadOnlyList<ContextMode> All { get; } = [Default, Chat, Email, Code];

    /// <summary>
    /// Built-in app→mode table, applied when the user has no explicit
    /// <see cref="VoiceConfig.AppModes"/> entry. Keys are lower-cased process names without the
    /// .exe (also lower-cased at lookup). Explicit per-app assignments win.
    /// </summary>
    public static readonly Dictionary<string, string> BuiltinApps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["slack"] = ChatId, ["discord"] = ChatId, ["discordptb"] = ChatId, ["discordcanary"] = ChatId,
        ["telegram"] = ChatId, ["telegramdesktop"] = ChatId, ["signal"] = ChatId, ["whatsapp"] = ChatId,
        ["messenger"] = ChatId, ["skype"] = ChatId, ["teams"] = ChatId, ["msteams"] = ChatId,
        ["ms-teams"] = ChatId, ["zoom"] = ChatId, ["element"] = ChatId,
        ["outlook"] = EmailId, ["olk"] = EmailId, ["hxoutlook"] = EmailId, ["thunderbird"] = EmailId,
        ["winword"] = EmailId, ["wordpad"] = EmailId, ["onenote"] = EmailId, ["onenotem"] = EmailId,
        ["soffice"] = EmailId,
        ["windowsterminal"] = CodeId, ["windowsterminalpreview"] = CodeId, ["openconsole"] = CodeId,
        ["wt"] = CodeId, ["powershell"] = CodeId, ["pwsh"] = CodeId, ["cmd"] = CodeId,
        ["windowspowershell"] = CodeId, ["devenv"] = CodeId, ["code"] = CodeId, ["cursor"] = CodeId,
        ["windsurf"] = CodeId, ["notepad++"] = CodeId, ["rider64"] = CodeId, ["idea64"] = CodeId,
        ["pycharm64"] = CodeId, ["webstorm64"] = CodeId, ["rustrover64"] = CodeId, ["mintty"] = CodeId,
    };

    /// <summary>True for hosts that are browsers. A browser has no inherent mode — it follows
    /// the global default.</summary>
    public static readonly IReadOnlySet<string> Browsers = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    { "chrome", "msedge", "firefox", "brave", "opera", "vivaldi", "arc", "iexplore" };

    /// <summary>Mode id for a normalized id string; <see cref="Default"/> on anything unknown.</summary>
    public static ContextMode Named(string? id)
    {
        // Normalize already maps unknown ids to Default, so the loop always finds a match.
        var n = Normalize(id);
        foreach (var m in All)
            if (m.Id == n) return m;
        return Default;
    }

    /// <summary>Lower-cased, whitespace-trimmed id; empty / unknown maps to <see cref="DefaultId"/>.</summary>
    public static string Normalize(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return DefaultId;
        var n = id.Trim().ToLowerInvariant();
        // Anything outside the four known ids becomes Default, so a typo in config never leaves
        // dictation without a mode.
        return n == ChatId || n == EmailId || n == CodeId || n == DefaultId ? n : DefaultId;
    }

    /// <summary>Lower-cased process key: whitespace-trimmed, ".exe" suffix stripped
    /// ("Slack" == "slack" == "SLACK.exe").</summary>
    public static string NormalizeProcess(string? process)
    {
        if (string.IsNullOrWhiteSpace(process)) return "";
        var n = process.Trim();
        // Only one trailing ".exe" is stripped, case-insensitively; "app.exe.exe" becomes
        // "app.exe".
        if (n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) n = n[..^4];
        return n.ToLowerInvariant();
    }

    /// <summary>
    /// Resolve the mode for the foreground process. Precedence: explicit per-app assignment →
    /// built-in app table → global default mode → Default.
    /// </summary>
    public static ContextMode Resolve(string? processName, VoiceConfig cfg)
    {
        var p = NormalizeProcess(processName);
        // User entries are normalized on each lookup, so "Slack.exe" in config still matches the
        // "slack" process; the first matching entry wins.
        if (p.Length > 0 && cfg.AppModes is { Count: > 0 })
            foreach (var kv in cfg.AppModes)
                if (NormalizeProcess(kv.Key) == p)
                    return Named(kv.Value);
        // Browsers are not in the built-in table, so they fall through to the global insert mode.
        if (p.Length > 0 && BuiltinApps.TryGetValue(p, out var builtin))
            return Named(builtin);
        // An empty process name always lands here, on the configured global mode.
        return Named(cfg.InsertMode);
    }

    /// <summary>
    /// Config for one dictation under this mode: the mode's punctuation / polish choices where
    /// it has them, the user's settings otherwise, and this mode's id as the insert mode.
    /// </summary>
    public VoiceConfig Overlay(VoiceConfig src)
    {
        // A fresh config is built each time so a mode never mutates the user's settings; Insert is
        // the same reference as the source's.
        return new VoiceConfig
        {
            RemoveFillers = src.RemoveFillers,
            AutoPunctuate = AutoPunctuate ?? src.AutoPunctuate,
            LocalPolish = LocalPolish ?? src.LocalPolish,
            SpokenCommands = src.SpokenCommands,
            SpokenSendIt = src.SpokenSendIt,
            RunCommands = src.RunCommands,
            LocalAiRewrite = src.LocalAiRewrite,
            LocalAiRewriteForceCpu = src.LocalAiRewriteForceCpu,
            LocalAiRewriteTimeoutMs = src.LocalAiRewriteTimeoutMs,
            InsertMode = Id,
            Insert = src.Insert,
        };
    }

    /// <summary>Apply the mode's trailing-space posture to finalized text (no-op when off).</summary>
    public string ApplyTrailingSpace(string text) => TrailingSpace ? TranscriptPost.EnsureTrailingSpace(text) : text;

    /// <summary>
    /// Whether typed-insert line breaks become Shift+Enter instead of Enter: always for the Chat
    /// mode, and by heuristic for browsers (Default mode typed into a browser).
    /// </summary>
    public static bool TypesLineBreaksAsShiftEnter(ContextMode mode, string? processName, bool password)
    {
        ArgumentNullException.ThrowIfNull(mode);
        // Password fields always get plain Enter, whatever the mode or host.
        if (password) return false;
        // Browsers only get Shift+Enter under Default mode; an explicit Email or Code assignment
        // to a browser keeps plain Enter.
        return mode.Id == ChatId || (mode.Id == DefaultId && Browsers.Contains(NormalizeProcess(processName)));
    }
}
