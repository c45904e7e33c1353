/*
 * Mutes the audio sessions of other processes on every active playback device during dictation,
 * and later undoes only the changes it made. After each pass it also unmutes this process's own
 * sessions. Each public entry point takes the shared Gate, opens the default render endpoint on
 * first use, and takes a deduplicated snapshot of sessions wrapped as IPlaybackSession. That
 * snapshot goes to the shared PlaybackMuteEngine, whose results drive the muting, restoring and
 * healing. Keys still waiting for an unmute are saved as a JSON array in VoicePaths.MuteHealFile,
 * so a later pass or a later run can heal them. The name predicates near the end classify the
 * processes that ShouldMuteSession leaves alone.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using MelveLia.Voice.Core.Config;

namespace MelveLia.Voice.Core.Audio;

/// <summary>Mutes every process's audio session except ours while dictating, and
/// restores exactly what it changed (per session mute, not master).</summary>
public static class PlaybackMuter
{
    internal const int StartChimeAfterMuteMs = 220;

    /// <summary>
    /// Serializes every use of Engine, the cached device fields and the pending file. This includes
    /// OnSessionCreated, which arrives on a notification thread rather than the caller's.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly PlaybackMuteEngine Engine = new();

    /// <summary>
    /// Created once by EnsureDeviceLocked and kept for the rest of the process. New-session
    /// notifications come only from _speakers.
    /// </summary>
    private static MMDeviceEnumerator? _enumerator;
    private static MMDevice? _speakers;
    /// <summary>
    /// Makes LoadPendingLocked read the heal file at most once per process, so the file is not
    /// re-read on every pass.
    /// </summary>
    private static bool _pendingLoaded;
    /// <summary>
    /// Number of active endpoints seen by the most recent SnapshotLocked; it is only written to the
    /// mute-others log line.
    /// </summary>
    private static int _lastDeviceCount;

    /// <summary>
    /// Adapts one NAudio session control to IPlaybackSession. Each audio call is wrapped so that a
    /// COM failure becomes a false result or a "gone" answer instead of an exception.
    /// </summary>
    private sealed class NAudioPlaybackSession : IPlaybackSession
    {
        private readonly AudioSessionControl _session;

        public NAudioPlaybackSession(AudioSessionControl session, string key, uint processId, string processName)
        {
            _session = session;
            Key = key;
            ProcessId = processId;
            ProcessName = processName;
            try
            {
                // Read once when the wrapper is built. If the query throws, the session is treated
                // as an ordinary session rather than the system-sounds one.
                IsSystemSounds = session.IsSystemSoundsSession;
            }
            catch (Exception)
            {
                IsSystemSounds = false;
            }
        }

        public string Key { get; }

        public uint ProcessId { get; }

        public string ProcessName { get; }

        public bool IsSystemSounds { get; }

        public bool IsGone
        {
            get
            {
                try
                {
                    if (_session.State == AudioSessionState.AudioSessionStateExpired)
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                    // A session that can't be inspected counts as gone.
                    return true;
                }

                // This also covers pid 0, which Wrap leaves in place when GetProcessID throws.
                // Such a session is judged only by its expired state.
                if (ProcessId <= 4)
                {
                    // Nothing to observe for the system sentinel, insist on State alone.
                    return false;
                }

                try
                {
                    // GetProcessById throws ArgumentException when no process with that id is
                    // running, which the first catch reports as gone.
                    using var process = Process.GetProcessById((int)ProcessId);
                    return process.HasExited;
                }
                catch (ArgumentException)
                {
                    return true;
                }
                catch (Exception)
                {
                    // Processes we can't open (Protected Light, elevated) aren't ours to own.
                    return false;
                }
            }
        }

        /// <summary>
        /// A false return separates "could not read" from "not muted", since muted is also false on
        /// failure.
        /// </summary>
        public bool TryGetMute(out bool muted)
        {
            try
            {
                muted = _session.SimpleAudioVolume.Mute;
                return true;
            }
            catch (Exception)
            {
                muted = false;
                return false;
            }
        }

        public bool TrySetMute(bool muted)
        {
            try
            {
                _session.SimpleAudioVolume.Mute = muted;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public static void MuteOthers()
    {
        // Undoes any earlier hold before a new one starts. Restore takes Gate itself and returns
        // at once when there is no hold and nothing pending.
        Restore();
        try
        {
            lock (Gate)
            {
                // Loads pending keys left over from a previous run before any muting, so the
                // engine can heal them in the same snapshot.
                LoadPendingLocked();
                EnsureDeviceLocked();
                var sessions = SnapshotLocked();
                var ours = (uint)Environment.ProcessId;
                Engine.HealLive(sessions);
                var report = Engine.MuteOthers(sessions, ours);
                // Runs after the engine's pass, so this process's sessions end up audible whatever
                // the engine did to them.
                UnmuteOursLocked(sessions, ours);
                // Saves the pending set right away, so a crash during the hold still leaves the
                // keys on disk for the next start.
                SavePendingLocked();
                VoiceLog.Write(
                    "mute-others devices=" + _lastDeviceCount +
                    " sessions=" + sessions.Count +
                    " muted=" + report.Muted.Count + (report.Muted.Count > 0 ? " " + string.Join(",", report.Muted) : "") +
                    (report.Skipped.Count > 0 ? " skip=" + string.Join(",", report.Skipped) : ""));
            }
        }
        catch (Exception ex)
        {
            VoiceLog.Write("mute-others failed", ex);
        }
    }

    /// <summary>
    /// Only unmutes this process's sessions; it does not touch Engine or the heal file. Any failure
    /// is swallowed.
    /// </summary>
    public static void EnsureOursAudible()
    {
        try
        {
            lock (Gate)
            {
                EnsureDeviceLocked();
                UnmuteOursLocked(SnapshotLocked(), (uint)Environment.ProcessId);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Unmute volunteers still tracked from a hold that never reached restore, called before the takeover seizure.</summary>
    public static void HealPending()
    {
        lock (Gate)
        {
            try
            {
                LoadPendingLocked();
                // With nothing pending, this returns without opening a device or taking a
                // snapshot.
                if (Engine.PendingUnmute.Count == 0)
                {
                    return;
                }

                EnsureDeviceLocked();
                var sessions = SnapshotLocked();
                LogHeals(Engine.HealLive(sessions));
                UnmuteOursLocked(sessions, (uint)Environment.ProcessId);
                SavePendingLocked();
            }
            catch (Exception ex)
            {
                VoiceLog.Write("mute-others heal failed", ex);
            }
        }
    }

    public static void Restore()
    {
        lock (Gate)
        {
            try
            {
                // When there is no hold and nothing pending, the device is never opened, so
                // Restore is cheap to call repeatedly.
                if (!Engine.HasHold && Engine.PendingUnmute.Count == 0)
                {
                    return;
                }

                EnsureDeviceLocked();
                var sessions = SnapshotLocked();
                var report = Engine.Restore(sessions);
                UnmuteOursLocked(sessions, (uint)Environment.ProcessId);
                foreach (var line in report.Lines)
                {
                    VoiceLog.Write(
                        "mute-others restore pid=" + line.Pid +
                        " exe=" + (line.Exe.Length > 0 ? line.Exe : "pid") +
                        " wasMuted=" + (line.WasMuted ? "1" : "0") +
                        " weMuted=" + (line.WeMuted ? "1" : "0") +
                        " result=" + line.Result);
                }

                LogHeals(report.Heals);
                // The summary line is written only when something was restored, healed or is still
                // pending, which keeps idle restores out of the log.
                if (report.Lines.Count > 0 || report.Heals.Count > 0 || Engine.PendingUnmute.Count > 0)
                {
                    VoiceLog.Write(
                        "mute-others restored ok=" + report.Ok + " gone=" + report.Gone + " fail=" + report.Fail +
                        (Engine.PendingUnmute.Count > 0 ? " pending=" + string.Join(",", Engine.PendingUnmute) : ""));
                }

                // Rewrites the heal file after restoring; if nothing is pending, SavePendingLocked
                // deletes it.
                SavePendingLocked();
            }
            catch (Exception ex)
            {
                VoiceLog.Write("mute-others restore failed", ex);
            }
        }
    }

    private static void LogHeals(List<MuteHealHit> heals)
    {
        foreach (var heal in heals)
        {
            VoiceLog.Write("mute-others heal exe=" + heal.Exe + " pid=" + heal.Pid + " result=ok");
        }
    }

    /// <summary>
    /// Runs its body only while _speakers is null, so the OnSessionCreated handler is subscribed
    /// exactly once.
    /// </summary>
    private static void EnsureDeviceLocked()
    {
        if (_speakers != null)
        {
            return;
        }

        _enumerator = new MMDeviceEnumerator();
        _speakers = _enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        _speakers.AudioSessionManager.OnSessionCreated += OnSessionCreated;
    }

    /// <summary>
    /// Runs for sessions created on the cached default device. It takes Gate and acts only when
    /// keys are pending, so new sessions are ignored when nothing is pending.
    /// </summary>
    private static void OnSessionCreated(object sender, IAudioSessionControl newSession)
    {
        try
        {
            var control = new AudioSessionControl(newSession);
            lock (Gate)
            {
                LoadPendingLocked();
                if (Engine.PendingUnmute.Count == 0)
                {
                    return;
                }

                // The placeholder device id "new" and index 0 feed SessionKey. Its key is
                // therefore "new|" plus the instance id, or "new:" plus the pid, rather than the
                // real endpoint id.
                var session = Wrap(control, "new", 0);
                if (Engine.HealSession(session))
                {
                    VoiceLog.Write("mute-others heal exe=" + (session.ProcessName ?? "pid") + " pid=" + session.ProcessId + " result=ok");
                    SavePendingLocked();
                }
            }
        }
        catch (Exception)
        {
            // A session that dies while we wrap it is a normal race.
        }
    }

    /// <summary>
    /// Walks every active render endpoint and collects each session once, keyed by SessionKey. A
    /// failing device is logged and skipped, and the remaining devices are still read.
    /// </summary>
    private static List<IPlaybackSession> SnapshotLocked()
    {
        EnsureDeviceLocked();
        var list = new List<IPlaybackSession>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Reset on every snapshot, so the count reflects only the latest enumeration.
        _lastDeviceCount = 0;
        try
        {
            foreach (var device in _enumerator!.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
            {
                _lastDeviceCount++;
                try
                {
                    CollectDeviceSessions(device, list, seen);
                }
                catch (Exception ex)
                {
                    VoiceLog.Write("mute-others device " + device.FriendlyName, ex);
                }
            }
        }
        catch (Exception ex)
        {
            // Report it, then fall back to the cached default device.
            VoiceLog.Write("mute-others enumerate", ex);
            // If enumeration fails partway, the default device may be collected a second time; the
            // shared seen set drops any sessions already added.
            if (_speakers != null)
            {
                CollectDeviceSessions(_speakers, list, seen);
            }
        }

        return list;
    }

    private static void CollectDeviceSessions(MMDevice device, List<IPlaybackSession> list, HashSet<string> seen)
    {
        var manager = device.AudioSessionManager;
        // Refreshes first, so Sessions reflects sessions opened since the last snapshot.
        manager.RefreshSessions();
        var sessions = manager.Sessions;
        var devId = device.ID ?? "";
        for (int i = 0; i < sessions.Count; i++)
        {
            try
            {
                var wrapped = Wrap(sessions[i], devId, i);
                // A key already taken by another device's session is skipped, so each session is
                // handed to the engine only once.
                if (!seen.Add(wrapped.Key))
                {
                    continue;
                }

                list.Add(wrapped);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Reads the pid and the instance id in separate try blocks. A failure leaves pid at 0 or the
    /// id at null, and SessionKey then falls back to a weaker key.
    /// </summary>
    private static NAudioPlaybackSession Wrap(AudioSessionControl session, string deviceId, int index)
    {
        uint pid = 0;
        try
        {
            pid = session.GetProcessID;
        }
        catch (Exception)
        {
        }

        string? instanceId = null;
        try
        {
            instanceId = session.GetSessionInstanceIdentifier;
        }
        catch (Exception)
        {
        }

        // For example, device "D" with instance "X" gives "D|X". With no instance and pid 1234 it
        // gives "D:1234", and with neither, at index 3, it gives "D:anon:3".
        var key = SessionKey(deviceId, instanceId, pid, index);
        return new NAudioPlaybackSession(session, key, pid, ProcessName(pid));
    }

    internal static string SessionKey(string deviceId, string? instanceId, uint pid, int index)
    {
        var dev = deviceId ?? "";
        // The instance identifier already encodes the endpoint and the pid, keep it stable.
        if (!string.IsNullOrWhiteSpace(instanceId))
        {
            return dev + "|" + instanceId;
        }

        if (pid != 0)
        {
            return dev + ":" + pid;
        }

        // Anonymous keys depend on the enumeration index, so the same session can get a different
        // key in a later snapshot.
        return dev + ":anon:" + index;
    }

    private static void UnmuteOursLocked(IReadOnlyList<IPlaybackSession> sessions, uint ours)
    {
        foreach (var session in sessions)
        {
            if (session.ProcessId == ours)
            {
                session.TrySetMute(false);
            }
        }
    }

    private static void LoadPendingLocked()
    {
        if (_pendingLoaded)
        {
            return;
        }

        // The flag is set before reading, so a missing or unreadable file is not retried on later
        // calls.
        _pendingLoaded = true;
        try
        {
            var path = VoicePaths.MuteHealFile;
            if (!File.Exists(path))
            {
                return;
            }

            var keys = System.Text.Json.JsonSerializer.Deserialize<string[]>(File.ReadAllText(path));
            Engine.UnionPending(keys);
        }
        catch (Exception ex)
        {
            VoiceLog.Write("mute-others heal-load failed", ex);
        }
    }

    private static void SavePendingLocked()
    {
        try
        {
            VoicePaths.EnsureRoot();
            var path = VoicePaths.MuteHealFile;
            // An empty pending set removes the file, so the next start has nothing to heal.
            if (Engine.PendingUnmute.Count == 0)
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                return;
            }

            // Sorted case-insensitively, so the same set of keys always writes the same file
            // contents.
            var keys = Engine.PendingUnmute.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
            File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(keys, HealJson));
        }
        catch (Exception ex)
        {
            VoiceLog.Write("mute-others heal-save failed", ex);
        }
    }

    private static readonly System.Text.Json.JsonSerializerOptions HealJson = new() { WriteIndented = false };

    // OpenProcess so a sandboxed process also gets a name instead of a bare pid.
    internal static string? ResolveProcessName(uint pid) => ProcessName(pid);

    private static string? ProcessName(uint pid)
    {
        // Pid 0 is what Wrap leaves when the pid could not be read, and it is labelled "system".
        if (pid == 0)
        {
            return "system";
        }

        try
        {
            using var process = Process.GetProcessById((int)pid);
            if (!string.IsNullOrWhiteSpace(process.ProcessName))
            {
                return process.ProcessName;
            }
        }
        catch (Exception)
        {
        }

        // Reached when the process cannot be opened through Process or reports a blank name.
        return ProcessNameFromImage(pid);
    }

    private static string? ProcessNameFromImage(uint pid)
    {
        // Asks only for limited query access, which can succeed on processes that
        // Process.GetProcessById cannot name.
        var handle = Native.OpenProcess(Native.ProcessQueryLimitedInformation, false, pid);
        if (handle == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            // The buffer holds 260 characters. size goes in as the capacity and comes back as the
            // number of characters written; zero is treated as failure.
            var sb = new StringBuilder(260);
            var size = sb.Capacity;
            if (!Native.QueryFullProcessImageName(handle, 0, sb, ref size) || size <= 0)
            {
                return null;
            }

            // A full image path such as C:\Apps\player.exe becomes "player".
            var file = Path.GetFileNameWithoutExtension(sb.ToString());
            return string.IsNullOrWhiteSpace(file) ? null : file;
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            // Runs on every path after a successful OpenProcess, including early returns, so the
            // handle is always released.
            Native.CloseHandle(handle);
        }
    }

    // Windows audio hosts are never muted, muting them would silence the OS.
    internal static bool ShouldMuteSession(uint processId, uint ours, bool isSystemSounds, string? processName = null)
        => processId != ours && processId > 4 && !isSystemSounds
            && !IsWindowsAudioHost(processName)
            && !IsAudioProcessor(processName)
            && !IsAgentShell(processName);

    // Coding agents and bot panes share the terminal console. They already stay off
    // the mic list, and muting their shell mutes voice delivery too.
    internal static bool IsAgentShell(string? processName)
    {
        if (string.IsNullOrEmpty(processName))
        {
            return false;
        }

        // Trims the name and strips a trailing ".exe", so " PWSH.EXE" compares as "pwsh".
        var name = processName.Trim();
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            name = name[..^4];
        }

        return name.Equals("powershell", StringComparison.OrdinalIgnoreCase)
               || name.Equals("pwsh", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsWindowsAudioHost(string? processName)
    {
        if (string.IsNullOrEmpty(processName))
        {
            return false;
        }

        // Unlike the other two predicates, this compares the whole name as given, with no trimming
        // and no ".exe" stripping. A name like "explorer.exe" does not match here.
        return processName.Equals("explorer", StringComparison.OrdinalIgnoreCase)
               || processName.Equals("svchost", StringComparison.OrdinalIgnoreCase)
               || processName.Equals("audiodg", StringComparison.OrdinalIgnoreCase)
               || processName.Equals("dwm", StringComparison.OrdinalIgnoreCase)
               || processName.Equals("csrss", StringComparison.OrdinalIgnoreCase)
               || processName.Equals("sihost", StringComparison.OrdinalIgnoreCase)
               || processName.Equals("taskhostw", StringComparison.OrdinalIgnoreCase)
               || processName.Equals("RuntimeBroker", StringComparison.OrdinalIgnoreCase)
               || processName.Equals("ShellExperienceHost", StringComparison.OrdinalIgnoreCase)
               || processName.Equals("SearchHost", StringComparison.OrdinalIgnoreCase)
               || processName.Equals("StartMenuExperienceHost", StringComparison.OrdinalIgnoreCase);
    }

    // Voice, audio-processing, and filter hosts whose muting would hide the driver beneath.
    internal static bool IsAudioProcessor(string? processName)
    {
        if (string.IsNullOrEmpty(processName))
        {
            return false;
        }

        var name = processName.Trim();
        // Prefix, substring and exact checks are mixed. For example, "DolbyAccess" matches by
        // prefix, while "krisp" must be the whole trimmed name.
        if (name.StartsWith("FxSound", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (name.Contains("VoiceMeeter", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (name.StartsWith("vbcable", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (name.StartsWith("Nahimic", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (name.StartsWith("Dolby", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (name.Contains("Sonar", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (name.Equals("krisp", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (name.StartsWith("Boom", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (name.Contains("EqualizerAPO", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (name.Contains("VoiceMod", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Both words must appear, so "NVIDIA Broadcast" matches but a name containing only
        // "NVIDIA" does not.
        if (name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)
            && name.Contains("Broadcast", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Win32 imports used by ProcessNameFromImage to name processes that Process cannot open.
    /// </summary>
    private static class Native
    {
        public const uint ProcessQueryLimitedInformation = 0x1000;

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, uint dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool QueryFullProcessImageName(IntPtr hProcess, int dwFlags, StringBuilder lpExeName, ref int lpdwSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);
    }
}
