using System;
using System.Collections.Generic;
using System.Linq;
using MelveLia.Voice.Core;

namespace MelveLia.Voice.Core.Packs
{
    /// <summary>
    /// One controllable application. Declared data: the allowed actions are a closed
    /// enum, so a pack can never hold a raw keystroke, shell line or write command.
    ///
    /// Dispatch is window messages, not typed keys.
    /// </summary>
    public sealed class AppPack
    {
        /// <summary>
        /// Compared as-is against the trimmed, lower-cased key in Named, so it must be lower-case.
        /// </summary>
        public required string Id { get; init; }
        /// <summary>
        /// Spoken back in failure lines such as "PotPlayer is not running".
        /// </summary>
        public required string Label { get; init; }
        /// <summary>
        /// Free text for display; it plays no part in dispatch.
        /// </summary>
        public required string Summary { get; init; }

        /// <summary>Win32 window class names, tried in order. The reliable path.</summary>
        public required string[] WindowClasses { get; init; }

        /// <summary>Process executable names (no path, no extension), the fallback.</summary>
        public required string[] ProcessNames { get; init; }

        /// <summary>
        /// Holds the playable commands; SeekForward and SeekBack are kept separately in
        /// AppPackCatalog.
        /// </summary>
        public required IReadOnlyList<AppPackCommand> Commands { get; init; }
    }

    /// <summary>One command a pack understands.</summary>
    public sealed class AppPackCommand
    {
        /// <summary>
        /// Appears in Run's success detail after the pack id.
        /// </summary>
        public required string Id { get; init; }
        /// <summary>
        /// Display text only; matching uses Cues.
        /// </summary>
        public required string Label { get; init; }
        /// <summary>
        /// The only field that decides which native message goes out.
        /// </summary>
        public required AppPackAction Action { get; init; }

        /// <summary>Spoken phrases this command answers.</summary>
        public required string[] Cues { get; init; }
    }

    /// <summary>
    /// The allow-list. An action is a fixed verb, not text: the IPC layer turns it
    /// into a native message, and there is no enum value for "run this", "type this",
    /// "execute this" or "write this". A new capability means a new enum value.
    /// </summary>
    public enum AppPackAction
    {
        // Playback
        Play, Pause, Stop, Next, Previous,

        /// <summary>Seek by a duration carried on the match, forwards or backwards.</summary>
        SeekRelative,

        // Audio and display
        Mute, Unmute, VolumeUp, VolumeDown, Fullscreen,

        // Speed
        SpeedUp, SpeedDown, SpeedNormal,

        // Tracks and screens
        Subtitles, Playlist, Screenshot,

        // Fixed skips
        SkipForward5, SkipBack5, SkipForward30, SkipBack30,
        /// <summary>
        /// Each fixed skip maps to its own command number in CommandId, not to SeekRelative.
        /// </summary>
        SkipForward1m, SkipBack1m, SkipForward5m, SkipBack5m,
    }

    /// <summary>
    /// What one utterance resolved to: which pack, which command, and -- for a relative
    /// seek -- the signed distance in milliseconds.
    /// </summary>
    public readonly record struct AppPackMatch(
        string PackId,
        string PackLabel,
        AppPackCommand Command,
        int SeekDeltaMs = 0);

    /// <summary>
    /// The declared standard players. Window classes are the reliable identity: they
    /// survive translation, icons and skins, where the caption does not.
    /// </summary>
    public static class AppPackCatalog
    {
        /// <summary>
        /// Lower-case, because Named lower-cases its key before comparing.
        /// </summary>
        public const string PotPlayerId = "potplayer";

        /// <summary>
        /// Window class order matters: FindWindow tries "PotPlayer64" first.
        /// </summary>
        public static readonly AppPack PotPlayer = new()
        {
            Id = PotPlayerId,
            Label = "PotPlayer",
            Summary = "Pause, play, skip, mute, fullscreen, speed, subs, playlist, screenshot, and "
                    + "seek by duration on the running player. Uses window messages, not typed keys.",
            WindowClasses = ["PotPlayer64", "PotPlayer"],
            ProcessNames = ["PotPlayerMini64", "PotPlayerMini", "PotPlayer64", "PotPlayer"],
            Commands =
            [
                Cmd("pause", "Pause", AppPackAction.Pause, "pause pot player", "pause potplayer", "pot player pause", "potplayer pause"),
                Cmd("play", "Play", AppPackAction.Play, "play pot player", "play potplayer", "pot player play", "potplayer play"),
                Cmd("stop", "Stop", AppPackAction.Stop, "stop pot player", "stop potplayer", "pot player stop", "potplayer stop"),
                Cmd("next", "Next", AppPackAction.Next, "next pot player", "next potplayer", "skip pot player", "pot player next", "potplayer next"),
                Cmd("previous", "Previous", AppPackAction.Previous, "previous pot player", "previous potplayer", "pot player previous", "potplayer previous"),
                Cmd("mute", "Mute", AppPackAction.Mute, "mute pot player", "mute potplayer", "pot player mute", "potplayer mute"),
                Cmd("unmute", "Unmute", AppPackAction.Unmute, "unmute pot player", "unmute potplayer", "pot player unmute", "potplayer unmute"),
                Cmd("volume-up", "Volume up", AppPackAction.VolumeUp, "volume up pot player", "volume up potplayer", "pot player volume up"),
                Cmd("volume-down", "Volume down", AppPackAction.VolumeDown, "volume down pot player", "volume down potplayer", "pot player volume down"),
                CmdPlayer("fullscreen", "Fullscreen", AppPackAction.Fullscreen, "fullscreen", "full screen"),
                CmdPlayer("speed-up", "Speed up", AppPackAction.SpeedUp, "speed up", "faster"),
                CmdPlayer("speed-down", "Slow down", AppPackAction.SpeedDown, "slow down", "speed down", "slower"),
                CmdPlayer("speed-normal", "Normal speed", AppPackAction.SpeedNormal, "normal speed", "speed normal"),
                CmdPlayer("subtitles", "Subtitles", AppPackAction.Subtitles, "subtitles", "subs", "toggle subtitles"),
                CmdPlayer("playlist", "Playlist", AppPackAction.Playlist, "playlist", "toggle playlist"),
                CmdPlayer("screenshot", "Screenshot", AppPackAction.Screenshot, "screenshot", "screen shot"),
                CmdPlayer("skip-forward-5", "Skip forward 5 seconds", AppPackAction.SkipForward5,
                    "skip 5 seconds", "skip five seconds", "fast forward 5 seconds", "fast forward five seconds"),
                CmdPlayer("skip-back-5", "Skip back 5 seconds", AppPackAction.SkipBack5,
                    "rewind 5 seconds", "rewind five seconds", "skip back 5 seconds", "go back 5 seconds"),
                CmdPlayer("skip-forward-30", "Skip forward 30 seconds", AppPackAction.SkipForward30,
                    "skip 30 seconds", "skip thirty seconds", "fast forward 30 seconds", "fast forward thirty seconds"),
                CmdPlayer("skip-back-30", "Skip back 30 seconds", AppPackAction.SkipBack30,
                    "rewind 30 seconds", "rewind thirty seconds", "skip back 30 seconds", "go back 30 seconds"),
                CmdPlayer("skip-forward-1m", "Skip forward 1 minute", AppPackAction.SkipForward1m,
                    "skip 1 minute", "skip one minute", "fast forward 1 minute", "fast forward one minute"),
                CmdPlayer("skip-back-1m", "Skip back 1 minute", AppPackAction.SkipBack1m,
                    "rewind 1 minute", "rewind one minute", "skip back 1 minute", "go back 1 minute"),
                CmdPlayer("skip-forward-5m", "Skip forward 5 minutes", AppPackAction.SkipForward5m,
                    "skip 5 minutes", "skip five minutes", "fast forward 5 minutes", "fast forward five minutes"),
                CmdPlayer("skip-back-5m", "Skip back 5 minutes", AppPackAction.SkipBack5m,
                    "rewind 5 minutes", "rewind five minutes", "skip back 5 minutes", "go back 5 minutes"),
            ],
        };

        /// <summary>
        /// A command whose cues are its phrases with the player's name spoken around them.
        /// </summary>
        private static AppPackCommand CmdPlayer(string id, string label, AppPackAction action, params string[] phrases) =>
            Cmd(id, label, action, PlayerCues(phrases));

        /// <summary>Each phrase with the player spoken around it: suffix, then prefix. Four
        /// cues per phrase.</summary>
        private static string[] PlayerCues(params string[] phrases)
        {
            // Capacity is exact: four cues per phrase, so 3 phrases give 12 cues.
            var cues = new List<string>(phrases.Length * 4);
            // Duplicate phrases produce duplicate cues; nothing removes them.
            foreach (var p in phrases)
            {
                // Both spellings of the player name, in both positions; "fullscreen" gives
                // "fullscreen pot player", "fullscreen potplayer", "pot player fullscreen",
                // "potplayer fullscreen".
                cues.Add(p + " pot player");
                cues.Add(p + " potplayer");
                cues.Add("pot player " + p);
                cues.Add("potplayer " + p);
            }
            // A fresh array each call, so commands never share one cue array.
            return cues.ToArray();
        }

        /// <summary>
        /// With no cues, as for the seek commands, a command cannot be matched by phrase alone.
        /// </summary>
        private static AppPackCommand Cmd(string id, string label, AppPackAction action, params string[] cues) =>
            new()
            {
                Id = id, Label = label, Action = action,
                Cues = cues,
            };

        /// <summary>Lower-cased, extension-stripped process name for matching.</summary>
        private static string NormalizeProcess(string name)
        {
            // Null becomes empty, which OwnsProcess rejects before comparing.
            var n = (name ?? "").Trim();
            // Only a trailing ".exe" is removed, in any case: "PotPlayer64.EXE" becomes
            // "potplayer64".
            if (n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                n = n[..^4];
            // The invariant lower-case form keeps the comparison the same in every culture.
            return n.ToLowerInvariant();
        }

        /// <summary>The declared player packs.</summary>
        public static IReadOnlyList<AppPack> All { get; } =
        [
            PotPlayer,
        ];

        /// <summary>Bare seek command; the duration travels on the match as a delta.</summary>
        public static readonly AppPackCommand SeekForward = Cmd(
            "seek-forward", "Seek forward", AppPackAction.SeekRelative);

        /// <summary>See <see cref="SeekForward"/>.</summary>
        public static readonly AppPackCommand SeekBack = Cmd(
            "seek-back", "Seek back", AppPackAction.SeekRelative);

        /// <summary>
        /// Null or blank ids give null, never an exception.
        /// </summary>
        public static AppPack? Named(string id)
        {
            // "  PotPlayer " becomes "potplayer", which matches PotPlayerId.
            var key = (id ?? "").Trim().ToLowerInvariant();
            // A linear scan; the first pack with this id wins if two share one.
            foreach (var p in All)
            {
                // Ordinal equality, so declared ids must already be trimmed and lower-case.
                if (p.Id == key)
                    return p;
            }
            return null;
        }

        /// <summary>True when a process name belongs to a declared app pack.</summary>
        public static bool OwnsProcess(string processName)
        {
            // Both sides are normalised the same way, so case and an ".exe" suffix are ignored.
            var p = NormalizeProcess(processName);
            // Empty or blank names never match, even if a pack declared an empty one.
            if (p.Length == 0)
                return false;

            // Any declared pack counts, not only the one currently targeted.
            foreach (var pack in All)
            foreach (var name in pack.ProcessNames)
            {
                // Declared names are normalised on every call, so they may be written in any case.
                if (NormalizeProcess(name) == p)
                    return true;
            }

            // No pack declares this process.
            return false;
        }

        /// <summary>True when a live class name is one of a declared pack's windows.</summary>
        public static bool OwnsClass(string className)
        {
            // Surrounding spaces are trimmed, but internal text must match exactly apart from
            // case.
            var c = (className ?? "").Trim();
            // An empty class name, which WindowClass.Name can return, never counts as a pack
            // window.
            if (c.Length == 0)
                return false;

            // Same case-insensitive rule as the EnumWindows fallback in AppPackIpc.FindWindow.
            foreach (var pack in All)
            foreach (var cls in pack.WindowClasses)
            {
                // Declared classes are compared untrimmed, so they must be stored without spaces.
                if (cls.Equals(c, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            // No declared pack uses this window class.
            return false;
        }
    }
}
