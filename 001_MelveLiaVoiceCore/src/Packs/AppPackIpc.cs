using System.Runtime.InteropServices;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using MelveLia.Voice.Core;

namespace MelveLia.Voice.Core.Packs
{
    /// <summary>
    /// Turns an <see cref="AppPackMatch"/> into the native message(s) the target player
    /// understands, and reports truthfully whether it worked.
    ///
    /// Messages go through SendMessageTimeout so a propped-open dialog on the player
    /// cannot hang the voice service; every message is an ordinary cross-process
    /// window message, which is what makes standard players controllable at all.
    /// </summary>
    public static partial class AppPackIpc
    {
        /// <summary>
        /// Started is true only after the window was found and the message delivered; Detail
        /// carries the line to say or a log summary.
        /// </summary>
        public readonly record struct Result(bool Started, string Detail);

        // --- Messaging contract ------------------------------------------------

        /// <summary>Standard WM_COMMAND -- the universal path for "action" commands.</summary>
        public const uint WmCommand = 0x111;

        /// <summary>First message id private to the receiving application (WM_USER).</summary>
        public const uint WmUser = 0x400;

        // PotPlayer's user-message block.
        public const int PotGetTotalTime = 20482;
        /// <summary>
        /// Position values for the get/set time messages; SeekRelative reads and writes these.
        /// </summary>
        public const int PotGetCurrentTime = 20484;
        public const int PotSetCurrentTime = 20485;
        public const int PotGetPlayStatus = 20486;
        public const int PotSetPlayStatus = 20487;

        /// <summary>
        /// Values sent with PotSetPlayStatus to request a state.
        /// </summary>
        public const int PotPause = 1;
        public const int PotPlay = 2;

        /// <summary>
        /// Passed where a toggle is asked for rather than a fixed state.
        /// </summary>
        public const int PotToggle = 0;

        // Media-transport commands.
        public const int CmdPause = 20000;
        public const int CmdPlay = 20001;
        public const int CmdStop = 20002;

        // --- PotPlayer command table -------------------------------------------

        public const int CmdPrevious = 10123;
        public const int CmdNext = 10124;
        public const int CmdVolumeUp = 10035;
        public const int CmdVolumeDown = 10036;
        /// <summary>
        /// Mute and Unmute both send this, so saying "unmute" while already unmuted mutes the
        /// player.
        /// </summary>
        public const int CmdMute = 10037;           // a toggle: Mute and Unmute share it
        public const int CmdFullscreen = 10013;
        public const int CmdTogglePlaylist = 10011;
        public const int CmdToggleSubs = 10126;     // toggles the subtitle "screen"
        public const int CmdCapture = 10224;
        public const int CmdSpeedNormal = 10246;
        public const int CmdSpeedDown = 10247;
        public const int CmdSpeedUp = 10248;
        public const int Cmd5SecBack = 10059;
        public const int Cmd5SecForward = 10060;
        public const int Cmd30SecBack = 10061;
        public const int Cmd30SecForward = 10062;
        public const int Cmd1MinBack = 10063;
        public const int Cmd1MinForward = 10064;
        public const int Cmd5MinBack = 10065;
        public const int Cmd5MinForward = 10066;

        /// <summary>Hard cap on how long one message may block (SMTO_ABORTIFHUNG).</summary>
        public const uint SendTimeoutMs = 500;

        /// <summary>Test seams: window and message delivery without a real player.</summary>
        internal static Func<AppPack, nint>? FindWindowOverride { get; set; }
        /// <summary>
        /// Returns the message result, or null when delivery failed or timed out, matching
        /// NativeSend.
        /// </summary>
        internal static Func<nint, uint, nuint, nint, nint?>? SendOverride { get; set; }

        // --- Entry points ------------------------------------------------------

        /// <summary>
        /// Finds the running player's window and delivers the command. If the player is
        /// not running this is a gentle failure supplying the honest line to say -- it
        /// never launches anything.
        /// </summary>
        public static Result Run(AppPackMatch match)
        {
            // Lookup trims and lower-cases the id, so "PotPlayer" and "potplayer" find the same
            // pack.
            var pack = AppPackCatalog.Named(match.PackId);
            if (pack is null)
                return new Result { Started = false, Detail = "unknown pack" };

            // The test seam replaces only the window lookup; delivery still goes through Send.
            var hwnd = FindWindowOverride is { } f ? f(pack) : FindWindow(pack);
            // A missing window ends here, before any message is sent, so nothing is launched.
            if (hwnd == nint.Zero)
                return new Result { Started = false, Detail = pack.Label + " is not running" };

            // Send returns false when SendMessageTimeout fails or the player is hung past
            // SendTimeoutMs.
            if (!Send(hwnd, match))
                return new Result { Started = false, Detail = pack.Label + " is not responding" };

            // Example detail: "potplayer seek-forward ms=-30000" for a 30-second backward seek;
            // the ms part appears only for a nonzero delta.
            return new Result
            {
                Started = true,
                Detail = match.PackId + " " + match.Command.Id +
                         (match.SeekDeltaMs != 0 ? " ms=" + match.SeekDeltaMs : ""),
            };
        }

        /// <summary>True when the pack's player is running and reachable.</summary>
        public static bool IsRunning(AppPack pack)
        {
            // With the seam set, the process-name fallback is skipped so tests never depend on
            // real processes.
            if (FindWindowOverride is not null)
                return FindWindowOverride(pack) != nint.Zero;
            // A visible window is enough; the process scan below runs only when none is found.
            if (FindWindow(pack) != nint.Zero)
                return true;

            // The window class is the precise test; the process name is a broader one.
            foreach (var name in pack.ProcessNames)
            {
                // Process enumeration can throw, for example on access limits; one failing name
                // must not stop the rest being tried.
                try
                {
                    // This also counts a process with no visible window, so IsRunning can be true
                    // while FindWindow returns zero and Run reports "not running".
                    if (Process.GetProcessesByName(name).Length > 0) return true;
                }
                catch (Exception)
                {
                }
            }
            // Neither a visible window nor a process with any declared name was found.
            return false;
        }

        /// <summary>The pack's window, or zero. Tries the class path first then a scan.</summary>
        public static nint FindWindow(AppPack pack)
        {
            // Classes are tried in declared order, so "PotPlayer64" wins over "PotPlayer" when
            // both exist.
            foreach (var cls in pack.WindowClasses)
            {
                // A null window name matches any caption, so translated or skinned titles do not
                // matter.
                var hwnd = Native.FindWindow(cls, null);
                // Hidden windows are skipped so an invisible instance is not chosen over a visible
                // one.
                if (hwnd != nint.Zero && Native.IsWindowVisible(hwnd))
                    return hwnd;
            }

            // Fallback: enumerate every top-level window and match its class string.
            var found = nint.Zero;
            // The closure writes to found; EnumWindows runs it synchronously, so found is set when
            // the call returns.
            Native.EnumWindows((hwnd, _) =>
            {
                // Returning true keeps enumerating; only a match stops it.
                if (!Native.IsWindowVisible(hwnd)) return true;
                var cls = WindowClass.Name(hwnd);
                // An empty class name means the name could not be read; it cannot match, so the
                // window is skipped.
                if (cls.Length == 0) return true;
                foreach (var want in pack.WindowClasses)
                {
                    // Case-insensitive here, while the first path relies on FindWindow's own class
                    // matching.
                    if (cls.Equals(want, StringComparison.OrdinalIgnoreCase))
                    {
                        found = hwnd;
                        // Stops at the first visible match, so with several players the one
                        // earlier in z-order is used.
                        return false; // stop
                    }
                }
                // No declared class matched this window; continue to the next.
                return true;
            }, nint.Zero);
            // Zero when neither path found a visible window of a declared class.
            return found;
        }

        /// <summary>Marshals one match to window messages. Resolves relative seeks itself.</summary>
        public static bool Send(nint hwnd, AppPackMatch match)
        {
            // Only SeekRelative uses SeekDeltaMs; every other action ignores it.
            if (match.Command.Action == AppPackAction.SeekRelative)
                return SeekRelative(hwnd, match.SeekDeltaMs);

            // This calls the overload that takes an AppPackAction rather than recursing on the
            // match.
            return Send(hwnd, match.Command.Action);
        }

        /// <summary>
        /// The command number a PotPlayer action posts. Exposed so a contract test can
        /// pin actions to the native command numbers without needing a live player.
        /// Play and Pause have no entry here.
        /// </summary>
        public static int? CommandId(AppPackAction action) => action switch
        {
            AppPackAction.Stop => CmdStop,
            AppPackAction.Next => CmdNext,
            AppPackAction.Previous => CmdPrevious,
            AppPackAction.Mute or AppPackAction.Unmute => CmdMute,
            AppPackAction.VolumeUp => CmdVolumeUp,
            AppPackAction.VolumeDown => CmdVolumeDown,
            AppPackAction.Fullscreen => CmdFullscreen,
            AppPackAction.SpeedUp => CmdSpeedUp,
            AppPackAction.SpeedDown => CmdSpeedDown,
            AppPackAction.SpeedNormal => CmdSpeedNormal,
            AppPackAction.Subtitles => CmdToggleSubs,
            AppPackAction.Playlist => CmdTogglePlaylist,
            AppPackAction.Screenshot => CmdCapture,
            AppPackAction.SkipForward5 => Cmd5SecForward,
            AppPackAction.SkipBack5 => Cmd5SecBack,
            AppPackAction.SkipForward30 => Cmd30SecForward,
            AppPackAction.SkipBack30 => Cmd30SecBack,
            AppPackAction.SkipForward1m => Cmd1MinForward,
            AppPackAction.SkipBack1m => Cmd1MinBack,
            AppPackAction.SkipForward5m => Cmd5MinForward,
            AppPackAction.SkipBack5m => Cmd5MinBack,
            _ => null,
        };

        /// <summary>
        /// SMTO_ABORTIFHUNG returns at once if the target is hung; otherwise the wait is capped at
        /// SendTimeoutMs.
        /// </summary>
        private static nint? NativeSend(nint hwnd, uint msg, nuint wParam, nint lParam)
        {
            // The flag and timeout bound how long the voice service can block on a stuck player.
            var ok = Native.SendMessageTimeout(hwnd, msg, wParam, lParam,
                Native.SmtoAbortIfHung, SendTimeoutMs, out var result);
            // A zero return means timeout or failure; returning null keeps it apart from a
            // legitimate zero result.
            return ok != 0 ? result : null;
        }

        // --- P/Invoke ----------------------------------------------------------

        /// <summary>user32 surface.</summary>
        private static class Native
        {
            /// <summary>
            /// SMTO_ABORTIFHUNG from winuser.h.
            /// </summary>
            public const uint SmtoAbortIfHung = 0x2;

            /// <summary>
            /// Unicode so class names outside ASCII reach FindWindowW unchanged.
            /// </summary>
            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            public static extern nint FindWindow(string? lpClassName, string? lpWindowName);

            /// <summary>
            /// Used on both lookup paths so hidden windows never count as the player.
            /// </summary>
            [DllImport("user32.dll")]
            public static extern bool IsWindowVisible(nint hWnd);

            /// <summary>
            /// Return true to continue enumeration, false to stop.
            /// </summary>
            public delegate bool EnumWindowsProc(nint hWnd, nint lParam);

            /// <summary>
            /// The delegate must stay alive for the call; it does here because EnumWindows is
            /// synchronous.
            /// </summary>
            [DllImport("user32.dll")]
            public static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, nint lParam);

            /// <summary>
            /// SetLastError lets a caller read the error after a zero return.
            /// </summary>
            [DllImport("user32.dll", SetLastError = true)]
            public static extern nint SendMessageTimeout(
                nint hWnd, uint msg, nuint wParam, nint lParam,
                uint fuFlags, uint uTimeout, out nint lpdwResult);
        }
    }
}
