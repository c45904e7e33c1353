namespace MelveLia.Voice.Core.Audio;

/// <summary>
/// Mutes the render sessions of other processes and remembers exactly which
/// sessions it muted, so Restore unmutes only those. Sessions the user had
/// already muted keep their mute. Exe names this engine muted are kept in a
/// pending-unmute set; live sessions of those exes are unmuted by HealLive
/// unless the user muted them.
/// </summary>
sealed class PlaybackMuteEngine
{
    public IReadOnlyCollection<string> PendingUnmute => _pending;
    public bool HasHold => _hold.Count > 0;

    /// <summary>
    /// Adds exe names to the pending-unmute set. Union only; blank names are ignored.
    /// </summary>
    public void UnionPending(IEnumerable<string> names)
    {
        if (names == null) return;
        foreach (var n in names)
        {
            string exe = NormalizeExe(n);
            if (exe.Length > 0) _pending.Add(exe);
        }
    }

    /// <summary>
    /// Mute every render session whose process is not us. Sessions refused by
    /// ShouldMuteSession are reported as skipped; sessions whose mute state
    /// can't be read are left alone rather than guessed at.
    /// </summary>
    public MuteApplyReport MuteOthers(IReadOnlyList<IPlaybackSession> sessions, uint ours)
    {
        var r = new MuteApplyReport();
        // Snapshot taken before this pass adds entries of its own.
        var pendingSnapshot = new HashSet<string>(_pending, StringComparer.OrdinalIgnoreCase);
        foreach (var session in sessions)
        {
            string exeName = NormalizeExe(session.ProcessName);
            string label = Label(exeName, session.ProcessId);
            if (!PlaybackMuter.ShouldMuteSession(session.ProcessId, ours, session.IsSystemSounds,
                session.ProcessName))
            {
                r.Skipped.Add(label);
                continue;
            }
            // A session whose mute state can't be read gets neither a hold nor a report entry.
            if (!session.TryGetMute(out bool wasMuted)) continue;
            // An already-muted session counts as ours only when its exe is still
            // pending unmute and the user has not muted it; otherwise it is the
            // user's mute, which gets a hold with WeMuted false and is kept.
            bool alreadyPending = wasMuted && exeName.Length > 0 && pendingSnapshot.Contains(exeName)
                && !_userMuted.Contains(session.Key);
            // An unmuted session is always ours to restore; a muted one counts as ours only
            // through the pending rule above.
            bool weMuted = !wasMuted || alreadyPending;
            if (weMuted)
                _userMuted.Remove(session.Key);
            else
                _userMuted.Add(session.Key);
            // If the mute call fails, no hold is recorded, but the user-mute mark set above still
            // stays.
            if (session.TrySetMute(true))
            {
                if (weMuted && exeName.Length > 0) _pending.Add(exeName);
                _hold.Add(new Hold(session.Key, session.ProcessId, exeName, wasMuted, weMuted));
                r.Muted.Add(label);
            }
        }
        // Forget user-mute marks of sessions that are no longer present.
        var alive = new HashSet<string>(StringComparer.Ordinal);
        foreach (var s in sessions) alive.Add(s.Key);
        // This is computed from all sessions passed in, including skipped ones.
        _userMuted.IntersectWith(alive);
        return r;
    }

    /// <summary>
    /// Unmute exactly what we muted; sessions the user had muted keep their mute.
    /// </summary>
    public MuteRestoreReport Restore(IReadOnlyList<IPlaybackSession> live)
    {
        var r = new MuteRestoreReport();
        // First-match-wins on a key collision.
        var byKey = new Dictionary<string, IPlaybackSession>(StringComparer.Ordinal);
        foreach (var s in live) byKey.TryAdd(s.Key, s);
        // One operation per key: the first hold for a key decides. A pending exe
        // is cleared only when no hold for it still stands.
        var restored = new HashSet<string>(StringComparer.Ordinal);
        var released = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var stillHeld = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var h in _hold)
        {
            // A duplicate hold for an already restored key is ignored.
            if (!restored.Add(h.Key)) continue;
            if (!byKey.TryGetValue(h.Key, out var s) || s.IsGone)
            {
                // The session is gone; nothing to unmute, but our claim on the
                // exe stays pending.
                r.Lines.Add(new MuteRestoreLine(h.Pid, h.Exe, h.WasMuted, h.WeMuted, "gone"));
                // Taking the key back out lets a later hold with the same key be processed when
                // its session is live.
                restored.Remove(h.Key); // a later live session with this key still gets handled
                if (h.WeMuted && h.Exe.Length > 0) stillHeld.Add(h.Exe);
                continue;
            }
            // Only a user-muted session stays muted; everything we muted is unmuted.
            bool restoreTo = !h.WeMuted && h.WasMuted;
            bool ok = s.TrySetMute(restoreTo);
            r.Lines.Add(new MuteRestoreLine(h.Pid, h.Exe, h.WasMuted, h.WeMuted, ok ? "ok" : "fail"));
            // A failed unmute keeps the exe pending, even if another hold for the same exe
            // succeeded.
            if (h.WeMuted && h.Exe.Length > 0) (ok ? released : stillHeld).Add(h.Exe);
        }
        // Unmute remaining live sessions of pending exes, skipping the session
        // keys the hold loop just handled.
        r.Heals.AddRange(HealLive(live, restored));
        // Runs after HealLive, which may already have dropped some of these exes from the pending
        // set.
        foreach (var exe in released) { if (!stillHeld.Contains(exe)) _pending.Remove(exe); }
        _hold.Clear();
        return r;
    }

    /// <summary>
    /// Unmute every live render session whose exe name is in the pending set,
    /// unless the session is gone or the user muted it. Returns the sessions
    /// actually unmuted; their exes leave the pending set.
    /// </summary>
    public List<MuteHealHit> HealLive(
        IReadOnlyList<IPlaybackSession> live) => HealLive(live, null);

    private List<MuteHealHit> HealLive(
        IReadOnlyList<IPlaybackSession> live,
        HashSet<string>? skip)
    {
        var hits = new List<MuteHealHit>();
        // Exes healed successfully this pass — pending entries are only
        // removed for these.
        var heals = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var session in live)
        {
            string exeName = NormalizeExe(session.ProcessName);
            if (exeName.Length == 0) continue;
            if (!_pending.Contains(exeName)) continue;
            // A user mute beats the heal.
            if (session.IsGone || _userMuted.Contains(session.Key)) continue;
            if (skip != null && skip.Contains(session.Key)) continue;
            if (session.TrySetMute(false))
            {
                hits.Add(new MuteHealHit(session.ProcessId, exeName));
                heals.Add(exeName);
            }
        }
        // An exe leaves the pending set when any one of its sessions is unmuted, even if other
        // sessions of that exe failed.
        foreach (var exeName in heals) _pending.Remove(exeName);
        return hits;
    }

    /// <summary>
    /// Heal one session. Returns true when it was unmuted.
    /// </summary>
    public bool HealSession(IPlaybackSession session)
    {
        // Can also clear the whole exe from the pending set, not only this session.
        return HealLive(new[] { session }).Count > 0;
    }

    internal static string NormalizeExe(string? processName)
    {
        if (string.IsNullOrWhiteSpace(processName)) return "";
        string exe = processName.Trim();
        if (exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            exe = exe[..^4];
        return exe;
    }

    internal static string Label(string exe, uint pid)
        => (exe.Length > 0 ? exe : "pid") + ":" + pid;

    private readonly List<Hold> _hold = new();
    private readonly HashSet<string> _pending = new(StringComparer.OrdinalIgnoreCase);
    // Session keys the user personally muted.
    private readonly HashSet<string> _userMuted = new(StringComparer.Ordinal);

    private readonly record struct Hold(
        string Key, uint Pid, string Exe, bool WasMuted, bool WeMuted);
}

/// <summary>Mute outcome buckets.</summary>
sealed class MuteApplyReport
{
    public List<string> Muted { get; } = new();    // exe:pid labels
    public List<string> Skipped { get; } = new();
}

/// <summary>One session's restore outcome. Result is ok | gone | fail.</summary>
readonly record struct MuteRestoreLine(
    uint Pid, string Exe, bool WasMuted, bool WeMuted, string Result);

/// <summary>One session unmuted by a heal pass.</summary>
readonly record struct MuteHealHit(uint Pid, string Exe);

/// <summary>Restore's full story: counted lines plus the heals the
/// restore sweep issued.</summary>
sealed class MuteRestoreReport
{
    public List<MuteRestoreLine> Lines { get; } = new();
    public List<MuteHealHit> Heals { get; } = new();
    public int Ok => Count("ok");
    public int Gone => Count("gone");
    public int Fail => Count("fail");

    private int Count(string result)
    {
        int n = 0;
        foreach (var l in Lines) if (l.Result == result) n++;
        return n;
    }
}
