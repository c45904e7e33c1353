using System.Text.RegularExpressions;
using MelveLia.Voice.Core.Capture;
using MelveLia.Voice.Core.Packs;
using MelveLia.Voice.Core.Text;

namespace MelveLia.Voice.Core.Session;

// Per-take decisions: routing, payload shaping, and delivery ordering.
// Pure static rules with injected matchers, unit-testable without a
// window or engine.
public static partial class TakePipeline
{
    /// <summary>
    /// Collapse a transcript to one physical line. Enter inside a transcript is
    /// not an edit: a terminal runs the first line on its own and holds the rest
    /// as a half-typed command.
    /// </summary>
    public static string OneLine(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Runs of breaks plus the spaces and tabs beside them become one space, so "a \r\n\r\n b"
        // turns into "a b".
        return LineBreaks().Replace(text, " ");
    }

    /// <summary>Any line break, with the spaces and tabs around it.</summary>
    [GeneratedRegex(@"[ \t]*[\r\n\v\f\u0085\u2028\u2029]+[ \t]*")]
    private static partial Regex LineBreaks();

    /// <summary>
    /// Resolve the route a take takes. <paramref name="password"/> bypasses
    /// run and pack matching.
    /// <paramref name="captureHotkey"/> is the speak-to-task hotkey.
    /// </summary>
    public static TakeRoute Route(
        string text,
        bool password,
        bool captureHotkey,
        bool sayMelveLiaTask,
        string? targetProcess,
        ITakeMatchers matchers,
        bool typeOnly = false)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(matchers);

        // Prefix routing: a take that leads with the capture keyword is a
        // task even off the hotkey. Mid and trailing "task" stay dictation
        // (the verb can end a sentence). Passwords never route this way.
        if (!password
            && sayMelveLiaTask
            && CapturePipeline.StartsWithCapturePrefix(text))
        {
            // The prefix only forces capture when the setting is on; after that it takes the same
            // path as the hotkey.
            captureHotkey = true;
        }

        if (captureHotkey)
        {
            // A password is sent on unchanged, with no prefix stripped.
            return new TakeRoute(TakeRouteKind.Capture, password
                ? text
                : CapturePipeline.StripCapturePrefix(text));
        }

        if (typeOnly)
        {
            // typeOnly skips run, pack and surface matching, but capture still wins over it.
            return new TakeRoute(TakeRouteKind.Dictate, text);
        }

        if (!password)
        {
            // Run commands are tried before packs, so a take matching both becomes a run.
            var run = matchers.MatchRun(text);
            if (run is not null)
            {
                return new TakeRoute(TakeRouteKind.Run, text, Run: run);
            }

            var pack = matchers.MatchPack(text);
            if (pack is not null)
            {
                return new TakeRoute(TakeRouteKind.AppPack, text, Pack: pack);
            }
        }

        // Pack-owned surface: the take is forwarded verbatim rather than typed.
        if (matchers.IsPackSurface(targetProcess))
        {
            // Passwords still reach this check, so a pack surface receives them verbatim too.
            return new TakeRoute(TakeRouteKind.PackForward, text, PackApp: targetProcess);
        }

        return new TakeRoute(TakeRouteKind.Dictate, text);
    }

    /// <summary>
    /// Insert methods to attempt in order. A live-typed take syncs in place;
    /// copy and paste fall back to typing; passwords are always typed.
    /// </summary>
    public static IReadOnlyList<InsertMethod> InsertAttempts(
        bool liveTyped, bool password, bool useCopy, bool usePaste)
    {
        // Copy turns off live sync, because the take then has to end up on the clipboard.
        if (liveTyped && !password && !useCopy)
        {
            return new[] { InsertMethod.LiveSync };
        }

        if (useCopy && !password)
        {
            return new[] { InsertMethod.Copy, InsertMethod.Type };
        }

        if (usePaste && !password)
        {
            return new[] { InsertMethod.Paste, InsertMethod.Type };
        }

        // Passwords reach only this path, so they are typed and never copied or pasted.
        return new[] { InsertMethod.Type };
    }

    /// <summary>
    /// What to do with an empty take: a whisper-only press still submits a
    /// form, so Enter goes out alone, anywhere but a password or clipboard
    /// delivery (where the message tells the user nothing was typed).
    /// </summary>
    public static EmptyPayloadAction OnEmptyPayload(bool sendEnter, bool password, bool useCopy)
        => sendEnter && !password && !useCopy
            ? EmptyPayloadAction.EnterOnly
            : EmptyPayloadAction.Skip;

    /// <summary>
    /// Whether Enter may ride the insert. A copy delivery leaves the text on the
    /// clipboard, where a trailing Enter would submit nothing useful; passwords
    /// never carry one.
    /// </summary>
    public static bool PressEnterAfter(bool inserted, bool sendEnter, bool password, bool useCopy)
        => inserted && sendEnter && !password && !useCopy;
}
