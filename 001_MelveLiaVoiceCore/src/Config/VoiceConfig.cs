/*
 * Holds the user's voice settings, stored as JSON in the config file under snake_case keys, along
 * with derived read-only values that turn out-of-range or unknown stored values into usable ones.
 * Load returns a clone of a cached snapshot and reads the disk again only when a file watcher or a
 * timed file-stamp check shows the file may have changed. Update, UpdateIf and Save write under a
 * static lock, rebuild the snapshot from the JSON just written, and then raise Changed. A
 * generation counter is bumped by saves, resets and watcher events, so a disk read that overlaps a
 * change leaves the snapshot marked stale. An instance loaded from a file that existed but could
 * not be read is flagged, and saving it is refused.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelveLia.Voice.Core.Config;

public sealed class VoiceConfig
{
    /// <summary>
    /// Defaults and accepted string values for the hotkeys, the transcription model and the insert
    /// methods. Insert is compared with the keys and copy values ignoring case, and any other value
    /// means paste.
    /// </summary>
    public const string DefaultPushToTalk = "Ctrl+Win";
    public const string DefaultConfirmRun = "Ctrl+Alt+Enter";
    public const string DefaultModelId = "parakeet-v3";
    public const string InsertPaste = "paste";
    public const string InsertKeys = "keys";
    public const string InsertCopy = "copy";

    /// <summary>
    /// How opaque the live transcript box is, in percent. 100 is solid.
    /// It never goes below 20.
    /// </summary>
    public const int OverlayOpacityMin = 20;
    /// <summary>
    /// Upper bound for ClampedOverlayOpacity. WakeThreshold also uses it as the upper clamp for
    /// sensitivity.
    /// </summary>
    public const int OverlayOpacityMax = 100;

    /// <summary>
    /// How long to wait for the local tidy-up before giving up and using the
    /// original text, in milliseconds.
    /// </summary>
    public const int DefaultRewriteWaitMs = 15000;

    /// <summary>
    /// Accepted values for BusyPress. EffectiveBusyPress maps any other value to skip.
    /// </summary>
    public const string BusyPressSkip = "skip";
    public const string BusyPressIgnore = "ignore";
    public const string BusyPressBackground = "background";

    /// <summary>
    /// Value stored in IdleUnloadMinutes to mean lean memory mode. IdleUnloadAfter treats it like
    /// any other non-positive value and returns null.
    /// </summary>
    public const int UnloadAfterEachTake = -1;

    /// <summary>
    /// Only the light value is tested. IsLight ignores case, so null or any other string counts as
    /// dark.
    /// </summary>
    public const string ThemeDark = "dark";

    public const string ThemeLight = "light";

    /// <summary>
    /// Accepted values for TranscribeSaveToMelveLia. EffectiveTranscribeSave falls back to auto.
    /// </summary>
    public const string TranscribeSaveAuto = "auto";

    public const string TranscribeSaveReview = "review";

    public const string TranscribeSaveOff = "off";

    /// <summary>
    /// Passed through WakeThreshold, this default gives 0.30 - 0.20 * 25 / 100 = 0.25.
    /// </summary>
    public const int DefaultWakeSensitivity = 25;

    /// <summary>
    /// How long a cached snapshot is trusted, when no working watcher exists, before LoadCached
    /// compares the file stamp again. It is measured against Environment.TickCount64.
    /// </summary>
    private const long UnwatchedRecheckMs = 2000L;

    /// <summary>
    /// With a null naming policy, the file uses only the JsonPropertyName names. WhenWritingNull
    /// leaves unset string settings out of the file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// SaveGate keeps each load-change-write sequence and each write in one piece. SnapshotGate
    /// guards every static cache and watcher field below. Code that holds both takes SaveGate
    /// first.
    /// </summary>
    private static readonly object SaveGate = new();
    private static readonly object SnapshotGate = new();

    /// <summary>
    /// Set on an instance whose file existed but could not be read. SaveCore then refuses to write
    /// it.
    /// </summary>
    private bool _readFailed;

    /// <summary>
    /// The cached config, with its path and file stamp. LoadCached hands out clones and never this
    /// instance.
    /// </summary>
    private static VoiceConfig _snapshot;
    private static string _snapshotPath;
    private static FileStamp _snapshotStamp;
    /// <summary>
    /// TickCount64 at the last check, plus a flag that forces a stamp comparison on the next load.
    /// </summary>
    private static long _snapshotCheckedAt;
    private static bool _snapshotStale;
    /// <summary>
    /// Bumped on every save, reset and watcher event. LoadCached compares it before and after a
    /// disk read to detect a change that happened during the read.
    /// </summary>
    private static int _generation;
    /// <summary>
    /// Watcher on the config file. After an Error event, _watcherBroken sends the cache back to
    /// timed rechecks until a new watcher is created.
    /// </summary>
    private static System.IO.FileSystemWatcher _watcher;
    private static string _watcherPath;
    private static bool _watcherBroken;
    /// <summary>
    /// Counts real disk loads. It is incremented with Interlocked and read with Volatile.
    /// </summary>
    private static int _diskReads;

    /// <summary>
    /// Raised with a null sender after a successful write, outside SaveGate. Exceptions from
    /// handlers are swallowed.
    /// </summary>
    public static event System.EventHandler Changed;

    [JsonPropertyName("push_to_talk")]
    public string PushToTalk { get; set; } = DefaultPushToTalk;

    [JsonPropertyName("preferred_input_device")]
    public string PreferredInputDevice { get; set; }
    [JsonPropertyName("fallback_input_device")]
    public string FallbackInputDevice { get; set; }

    [JsonPropertyName("local_polish")]
    public bool LocalPolish { get; set; }
    [JsonPropertyName("spoken_commands")]
    public bool SpokenCommands { get; set; }
    [JsonPropertyName("spoken_send_it")]
    public bool SpokenSendIt { get; set; }
    [JsonPropertyName("run_commands")]
    public bool RunCommands { get; set; }

    [JsonPropertyName("local_ai_rewrite")]
    public bool LocalAiRewrite { get; set; }

    [JsonPropertyName("local_ai_rewrite_force_cpu")]
    public bool LocalAiRewriteForceCpu { get; set; }

    /// <summary>
    /// How long to actually wait, because someone might pick 0 or a negative
    /// number by mistake, and that must not mean "instantly", it means the
    /// default.
    /// </summary>
    [JsonIgnore]
    public int EffectiveRewriteWaitMs =>
        LocalAiRewriteTimeoutMs > 0 ? LocalAiRewriteTimeoutMs : DefaultRewriteWaitMs;

    /// <summary>
    /// What to do if someone presses the push-to-talk key while the app is
    /// still busy with the last take: skip, ignore or background.
    /// </summary>
    [JsonPropertyName("busy_press")]
    public string BusyPress { get; set; } = BusyPressSkip;

    /// <summary>
    /// Trims and lowercases the stored value, so " Background " gives background. Null, empty or
    /// unknown values give skip.
    /// </summary>
    [JsonIgnore]
    public string EffectiveBusyPress =>
        (BusyPress?.Trim().ToLowerInvariant()) switch
        {
            BusyPressIgnore => BusyPressIgnore,
            BusyPressBackground => BusyPressBackground,
            _ => BusyPressSkip
        };

    [JsonPropertyName("mute_others")]
    public bool MuteOthers { get; set; }
    [JsonPropertyName("recording_sounds")]
    public bool RecordingSounds { get; set; } = true;
    [JsonPropertyName("show_overlay")]
    public bool ShowOverlay { get; set; } = true;

    /// <summary>
    /// Stored value as written. SaveCore writes the clamped value back, so 5 is saved as 20 and 150
    /// as 100.
    /// </summary>
    [JsonPropertyName("overlay_opacity")]
    public int OverlayOpacity { get; set; } = 100;

    /// <summary>
    /// Stored opacity, guaranteed to be inside the range the slider offers.
    /// </summary>
    [JsonIgnore]
    public int ClampedOverlayOpacity => System.Math.Clamp(OverlayOpacity, OverlayOpacityMin, OverlayOpacityMax);
    [JsonPropertyName("cursor_badge")]
    public bool CursorBadge { get; set; } = true;
    [JsonPropertyName("capture_to_melvelia")]
    public string CaptureToMelveLia { get; set; } = "Ctrl+Alt+Win";
    [JsonPropertyName("confirm_run")]
    public string ConfirmRun { get; set; } = DefaultConfirmRun;

    [JsonPropertyName("toggle_recording")]
    public string ToggleRecording { get; set; }

    [JsonPropertyName("correct_last")]
    public string CorrectLast { get; set; }

    [JsonPropertyName("polish_last")]
    public string PolishLast { get; set; }

    [JsonPropertyName("melvelia_default_list")]
    public string MelveLiaDefaultList { get; set; }

    [JsonPropertyName("add_tasks_without_asking")]
    public bool AddTasksWithoutAsking { get; set; }

    [JsonPropertyName("say_melvelia_task")]
    public bool SayMelveLiaTask { get; set; }

    [JsonPropertyName("capture_remind_at_due")]
    public bool CaptureRemindAtDue { get; set; }

    [JsonPropertyName("save_recordings")]
    public bool SaveRecordings { get; set; }

    [JsonPropertyName("wake_tower")]
    public bool WakeTower { get; set; }

    [JsonPropertyName("wake_voice")]
    public bool WakeVoice { get; set; }

    [JsonPropertyName("wake_voice_actions")]
    public bool WakeVoiceActions { get; set; }

    [JsonPropertyName("wake_journal")]
    public bool WakeJournal { get; set; }

    /// <summary>
    /// Whether a voice transcription gets saved into the MelveLia day. auto,
    /// review, or off.
    /// </summary>
    [JsonPropertyName("transcribe_save_to_melvelia")]
    public string TranscribeSaveToMelveLia { get; set; } = TranscribeSaveAuto;

    /// <summary>
    /// Same trim-and-lowercase mapping as EffectiveBusyPress; null or unknown gives auto.
    /// </summary>
    [JsonIgnore]
    public string EffectiveTranscribeSave =>
        (TranscribeSaveToMelveLia?.Trim().ToLowerInvariant()) switch
        {
            TranscribeSaveReview => TranscribeSaveReview,
            TranscribeSaveOff => TranscribeSaveOff,
            _ => TranscribeSaveAuto
        };

    [JsonPropertyName("wake_tower_pause_on_battery")]
    public bool WakeTowerPauseOnBattery { get; set; } = true;

    [JsonPropertyName("wake_tower_sensitivity")]
    public int WakeTowerSensitivity { get; set; } = DefaultWakeSensitivity;

    /// <summary>
    /// Sensitivity is clamped to 0..100 and lowers the threshold linearly: 0 gives 0.30, 50 gives
    /// 0.20, 100 gives 0.10.
    /// </summary>
    public static float WakeThreshold(int sensitivity) => 0.30f - 0.20f * System.Math.Clamp(sensitivity, 0, OverlayOpacityMax) / 100f;

    [JsonPropertyName("transcribe_attach_recording")]
    public bool TranscribeAttachRecording { get; set; } = false;

    [JsonPropertyName("cursor_badge_spot")]
    public string CursorBadgeSpot { get; set; }

    [JsonPropertyName("theme")]
    public string Theme { get; set; }

    [JsonIgnore]
    public bool LightTheme => IsLight(Theme);

    /// <summary>
    /// Reads only the theme from the file on disk, without loading the whole config.
    /// </summary>
    public static bool PeekLightTheme()
    {
        try
        {
            // Reads the file directly, bypassing the snapshot and the watcher. A missing file, bad
            // JSON, a non-object root or a non-string theme all give false.
            using var doc = JsonDocument.Parse(File.ReadAllText(VoicePaths.ConfigFile));
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty("theme", out var theme)
                   && theme.ValueKind == JsonValueKind.String
                   && IsLight(theme.GetString());
        }
        catch (System.Exception) { return false; }
    }

    private static bool IsLight(string theme) =>
        string.Equals(theme, ThemeLight, System.StringComparison.OrdinalIgnoreCase);

    [JsonPropertyName("wake_tower_key_tip_hidden")]
    public bool WakeTowerKeyTipHidden { get; set; }

    /// <summary>
    /// Days of history to keep. 0 means never delete automatically.
    /// </summary>
    [JsonPropertyName("history_retention_days")]
    public int HistoryRetentionDays { get; set; }

    /// <summary>
    /// Negative stored days become 0, which means keep everything. SaveCore writes this value back.
    /// </summary>
    [JsonIgnore]
    public int EffectiveHistoryRetentionDays => System.Math.Max(0, HistoryRetentionDays);

    /// <summary>
    /// Derives the insert method from Insert. UsePaste is true for null, paste, or any value that
    /// is neither keys nor copy.
    /// </summary>
    [JsonIgnore]
    public bool UseKeys => InsertKeys.Equals(Insert, System.StringComparison.OrdinalIgnoreCase);
    [JsonIgnore]
    public bool UseCopy => InsertCopy.Equals(Insert, System.StringComparison.OrdinalIgnoreCase);
    [JsonIgnore]
    public bool UsePaste => !UseKeys && !UseCopy;
    [JsonPropertyName("model_id")]
    public string ModelId { get; set; } = DefaultModelId;
    [JsonPropertyName("insert")]
    public string Insert { get; set; } = InsertPaste;

    // Per application insert settings, keyed by the executable name.
    [JsonPropertyName("insert_mode")]
    public string InsertMode { get; set; } = "default";

    /// <summary>
    /// Lookups ignore case. LoadFromDisk and SaveCore rebuild this map through NormalizeAppModes,
    /// so the case-insensitive comparer survives deserialization.
    /// </summary>
    [JsonPropertyName("app_modes")]
    public Dictionary<string, string> AppModes { get; set; } = new(System.StringComparer.OrdinalIgnoreCase);

    [JsonPropertyName("insert_delay_ms")]
    public int InsertDelayMs { get; set; } = 2;

    [JsonPropertyName("input_gain")]
    public double InputGain { get; set; } = 1.0;

    [JsonPropertyName("remove_fillers")]
    public bool RemoveFillers { get; set; } = true;

    [JsonPropertyName("auto_punctuate")]
    public bool AutoPunctuate { get; set; } = true;

    /// <summary>
    /// Choices the wait setting offers. EffectiveRewriteWaitMs rejects only non-positive values, so
    /// a stored value outside this list still applies.
    /// </summary>
    public static IReadOnlyList<int> RewriteWaitChoicesMs { get; } = [5000, 10000, 15000, 30000];
    [JsonPropertyName("local_ai_rewrite_wait_ms")]
    public int LocalAiRewriteTimeoutMs { get; set; } = DefaultRewriteWaitMs;

    [JsonPropertyName("preload_engine")]
    public bool PreloadEngine { get; set; } = false;

    [JsonPropertyName("idle_unload_minutes")]
    public int IdleUnloadMinutes { get; set; }

    [JsonPropertyName("idle_unload_minutes_before_lean")]
    public int IdleUnloadMinutesBeforeLean { get; set; } = 0;

    /// <summary>
    /// Positive minutes become a TimeSpan. Zero and the lean-memory value both give null.
    /// </summary>
    [JsonIgnore]
    public System.TimeSpan? IdleUnloadAfter =>
        IdleUnloadMinutes > 0 ? System.TimeSpan.FromMinutes(IdleUnloadMinutes) : null;

    [JsonIgnore]
    public bool LeanMemory => IdleUnloadMinutes == UnloadAfterEachTake;

    /// <summary>
    /// Turning lean mode on saves the current minutes so they can be restored later; for example,
    /// 15 is saved and -1 stored, and turning it off brings back 15. A saved value that is -1 or
    /// not in IdleUnloadChoices, such as 7, restores 0. The early return keeps a repeated on from
    /// overwriting the saved value with -1.
    /// </summary>
    public void SetLeanMemory(bool on)
    {
        if (on == LeanMemory)
        {
            return;
        }
        if (on)
        {
            IdleUnloadMinutesBeforeLean = IdleUnloadMinutes;
            IdleUnloadMinutes = UnloadAfterEachTake;
        }
        else
        {
            var before = IdleUnloadMinutesBeforeLean;
            IdleUnloadMinutes = before != UnloadAfterEachTake && IdleUnloadChoices.Contains(before)
                ? before
                : 0;
        }
    }

    /// <summary>
    /// Includes the lean-memory value -1 and 0, which means never unload on idle.
    /// </summary>
    public static IReadOnlyList<int> IdleUnloadChoices { get; } = [UnloadAfterEachTake, 5, 15, 30, 60, 0];
    [JsonPropertyName("history_enabled")]
    public bool HistoryEnabled { get; set; } = true;

    [JsonPropertyName("auto_update")]
    public bool AutoUpdate { get; set; }

    [JsonPropertyName("melvelia_origin")]
    public string MelveLiaOrigin { get; set; }

    [JsonPropertyName("first_run_done")]
    public bool FirstRunDone { get; set; }

    // Where the live transcript box was last put down.
    [JsonPropertyName("overlay_x")]
    public int OverlayX { get; set; }
    [JsonPropertyName("overlay_y")]
    public int OverlayY { get; set; }

    [JsonPropertyName("overlay_follow_cursor")]
    public bool OverlayFollowCursor { get; set; } = false;

    [JsonPropertyName("overlay_lock_position")]
    public bool OverlayLockPosition { get; set; } = false;

    [JsonPropertyName("overlay_dock_taskbar")]
    public bool OverlayDockTaskbar { get; set; }

    [JsonPropertyName("overlay_auto_hide_idle")]
    public bool OverlayAutoHideIdle { get; set; }

    /// <summary>
    /// Retention choices in days. 0 keeps history forever.
    /// </summary>
    public static IReadOnlyList<int> HistoryRetentionChoices { get; } = [30, 90, 0];

    internal bool ReadFailed => _readFailed;

    /// <summary>
    /// Returns a clone, so a caller can change it freely; nothing else sees the change until it is
    /// saved.
    /// </summary>
    public static VoiceConfig Load()
    {
        return LoadCached();
    }

    /// <summary>
    /// A missing or corrupt file is replaced by defaults and saved at once, which also raises
    /// Changed. An unreadable file gives flagged defaults that will not save. Otherwise the insert
    /// modes are normalized, and the file is rewritten if it still holds retired keys; these have
    /// no properties, so serializing drops them.
    /// </summary>
    private static VoiceConfig LoadFromDisk()
    {
        VoicePaths.EnsureRoot();
        var state = JsonStore.Read(VoicePaths.ConfigFile, JsonOptions, "config", out VoiceConfig cfg, out string text);
        if (state is JsonReadState.Missing or JsonReadState.Corrupt)
        {
            var fresh = new VoiceConfig();
            fresh.Save();
            return fresh;
        }
        if (state == JsonReadState.Unreadable) return new VoiceConfig { _readFailed = true };
        // Falls back to defaults if the read produced no object.
        cfg ??= new VoiceConfig();
        cfg.InsertMode = MelveLia.Voice.Core.Insert.ContextMode.Normalize(cfg.InsertMode);
        cfg.AppModes = NormalizeAppModes(cfg.AppModes);
        if (text is not null && HasRemovedCloudFields(text))
        {
            try { cfg.Save(); VoiceLog.Write("xai key removed"); }
            catch (System.Exception ex) { VoiceLog.Write("xai key remove failed: " + ex.GetType().Name); }
        }
        return cfg;
    }

    /// <summary>
    /// Loads a fresh clone, applies the change and writes it, all under SaveGate, so two concurrent
    /// updates cannot drop each other's edits. The config is returned even when nothing was written
    /// because the file was unreadable. Changed is raised only after a write and after the lock is
    /// released.
    /// </summary>
    public static VoiceConfig Update(System.Action<VoiceConfig> change)
    {
        System.ArgumentNullException.ThrowIfNull(change);
        VoiceConfig cfg;
        lock (SaveGate)
        {
            cfg = Load();
            change(cfg);
            if (!cfg.SaveCore()) return cfg;
        }
        RaiseChanged();
        return cfg;
    }

    /// <summary>
    /// Writes only when the change reports that it altered the config, and
    /// reports whether it wrote. Holding the save gate keeps this from
    /// interleaving with an ordinary save.
    /// </summary>
    public static bool UpdateIf(System.Func<VoiceConfig, bool> change)
    {
        System.ArgumentNullException.ThrowIfNull(change);
        lock (SaveGate)
        {
            var cfg = Load();
            // Short-circuits: if the change returns false, SaveCore is never called and the file
            // is left untouched.
            if (!change(cfg) || !cfg.SaveCore()) return false;
        }
        RaiseChanged();
        return true;
    }

    /// <summary>
    /// Writes this instance as a whole, replacing whatever was saved after it was loaded. Update
    /// keeps the load and the write together instead.
    /// </summary>
    public void Save()
    {
        if (SaveCore()) RaiseChanged();
    }

    /// <summary>The write itself, without the raise, so a caller already inside the lock can decide.</summary>
    private bool SaveCore()
    {
        // Stops a flagged instance from overwriting a file that exists but could not be read, for
        // example by replacing it with defaults.
        if (_readFailed)
        {
            VoiceLog.Write("config save skipped; config.json was unreadable at load");
            return false;
        }
        lock (SaveGate)
        {
            VoicePaths.EnsureRoot();
            // Normalizes before serializing, so the file and this instance hold the same clamped
            // values.
            OverlayOpacity = ClampedOverlayOpacity;
            HistoryRetentionDays = EffectiveHistoryRetentionDays;
            InsertMode = MelveLia.Voice.Core.Insert.ContextMode.Normalize(InsertMode);
            AppModes = NormalizeAppModes(AppModes);
            string json = JsonSerializer.Serialize(this, JsonOptions);
            JsonStore.WriteJson(VoicePaths.ConfigFile, json);
            // Caches the JSON just written, so the next Load does not read the file again.
            SnapshotSaved(VoicePaths.ConfigFile, json);
        }
        return true;
    }

    private static void RaiseChanged()
    {
        // Exceptions from listeners are swallowed so that a failing handler does not turn a
        // completed save into an error.
        try { Changed?.Invoke(null, System.EventArgs.Empty); }
        catch (System.Exception) { /* listeners must not break the save */ }
    }

    /// <summary>
    /// Each key goes through NormalizeProcess and keys that end up empty are dropped. If two keys
    /// normalize to the same name, the later one wins. A null map gives an empty one.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, string> NormalizeAppModes(
        System.Collections.Generic.Dictionary<string, string> raw)
    {
        var output = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        if (raw is null) return output;
        foreach (var pair in raw)
        {
            var exe = MelveLia.Voice.Core.Insert.ContextMode.NormalizeProcess(pair.Key);
            if (exe.Length == 0) continue;
            output[exe] = MelveLia.Voice.Core.Insert.ContextMode.Normalize(pair.Value);
        }
        return output;
    }

    /// <summary>
    /// Whether an existing file still carries a field that has been retired.
    /// </summary>
    internal static bool HasRemovedCloudFields(string json)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object &&
                   (doc.RootElement.TryGetProperty("xai_api_key", out _) ||
                    doc.RootElement.TryGetProperty("auto_enhance_prompt", out _));
        }
        catch (System.Text.Json.JsonException) { return false; }
    }

    /// <summary>
    /// How many times the file has actually been read since the process started.
    /// </summary>
    internal static int DiskReads => System.Threading.Volatile.Read(ref _diskReads);

    /// <summary>
    /// Forget what was read.
    /// </summary>
    internal static void ResetSnapshot()
    {
        // Bumping the generation makes a read that is still running install its result as stale.
        // Disposing the watcher forces a new one on the next snapshot.
        lock (SnapshotGate)
        {
            _snapshot = null;
            _snapshotPath = null;
            _generation++;
            DisposeWatcherLocked();
        }
    }

    /// <summary>
    /// Marks the snapshot as possibly out of date without claiming what is on
    /// disk changed.
    /// </summary>
    internal static void MarkStaleForTests() => MarkStale();

    /// <summary>
    /// Fast path: a snapshot for the same path is returned without touching the disk while it is
    /// not stale and either a working watcher exists or fewer than 2000 ms have passed since the
    /// last check. Otherwise a matching file stamp renews the snapshot. Only a mismatch, or no
    /// snapshot at all, reads the disk.
    /// </summary>
    private static VoiceConfig LoadCached()
    {
        string path = VoicePaths.ConfigFile;
        int generation;
        VoiceConfig.FileStamp stamp;
        lock (SnapshotGate)
        {
            generation = _generation;
            if (_snapshot is not null && _snapshotPath == path)
            {
                long now = System.Environment.TickCount64;
                bool watched = _watcher is not null && _watcherPath == path && !_watcherBroken;
                if (!_snapshotStale && (watched || now - _snapshotCheckedAt < UnwatchedRecheckMs))
                {
                    return _snapshot.Clone();
                }
                // The write time and length are unchanged, so the snapshot is still trusted; the
                // check time is renewed and a missing or broken watcher is replaced.
                if (VoiceConfig.FileStamp.Of(path) == _snapshotStamp)
                {
                    _snapshotStale = false;
                    _snapshotCheckedAt = now;
                    if (!watched) EnsureWatcherLocked(path);
                    return _snapshot.Clone();
                }
            }
        }
        // The stamp is taken before the read, so a write during the read leaves a stamp that will
        // not match on the next check.
        stamp = VoiceConfig.FileStamp.Of(path);
        VoiceConfig fresh = LoadFromDisk();
        System.Threading.Interlocked.Increment(ref _diskReads);
        lock (SnapshotGate)
        {
            // An unreadable file keeps the last good snapshot in service, flagged so it cannot be
            // saved over the file. With no snapshot, flagged defaults are returned.
            if (fresh._readFailed)
            {
                // Keep serving the previous snapshot, marked as unreadable.
                if (_snapshot is not null && _snapshotPath == path)
                {
                    var served = _snapshot.Clone();
                    served._readFailed = true;
                    return served;
                }
                return fresh;
            }
            // If any save, reset or watcher event happened during the read, the new snapshot
            // starts out stale and the next load checks the stamp again.
            SetSnapshotLocked(path, fresh.Clone(), stamp, changedSinceRead: _generation != generation);
        }
        return fresh;
    }

    /// <summary>
    /// Rebuilds the cache from the JSON just written, normalized the same way as a disk load. If
    /// deserialization fails, the snapshot is cleared so the next load reads the disk.
    /// </summary>
    private static void SnapshotSaved(string path, string json)
    {
        VoiceConfig saved = null;
        try
        {
            saved = JsonSerializer.Deserialize<VoiceConfig>(json, JsonOptions);
            if (saved is not null)
            {
                saved.InsertMode = MelveLia.Voice.Core.Insert.ContextMode.Normalize(saved.InsertMode);
                saved.AppModes = NormalizeAppModes(saved.AppModes);
            }
        }
        catch (System.Exception ex) { VoiceLog.Write("config snapshot", ex); }
        lock (SnapshotGate)
        {
            _generation++;
            if (saved is null)
            {
                _snapshot = null;
                return;
            }
            // The stamp is taken after the write, so it matches the file this save produced.
            SetSnapshotLocked(path, saved, VoiceConfig.FileStamp.Of(path), changedSinceRead: false);
        }
    }

    private static void SetSnapshotLocked(string path, VoiceConfig snapshot, FileStamp stamp, bool changedSinceRead)
    {
        _snapshot = snapshot;
        _snapshotPath = path;
        _snapshotStamp = stamp;
        // A change that landed while the read ran leaves the mark asking for a
        // re-read rather than waiting for a watcher event that already went by.
        _snapshotStale = changedSinceRead;
        _snapshotCheckedAt = System.Environment.TickCount64;
        EnsureWatcherLocked(path);
    }

    /// <summary>
    /// Does nothing if a working watcher already covers this path. If creation fails, _watcher
    /// stays null and LoadCached falls back to timed stamp checks.
    /// </summary>
    private static void EnsureWatcherLocked(string path)
    {
        if (_watcher is not null && _watcherPath == path && !_watcherBroken) return;
        DisposeWatcherLocked();
        _watcherPath = path;
        _watcherBroken = false;
        try
        {
            var watcher = new System.IO.FileSystemWatcher(
                System.IO.Path.GetDirectoryName(path),
                System.IO.Path.GetFileName(path))
            {
                NotifyFilter = System.IO.NotifyFilters.FileName
                               | System.IO.NotifyFilters.Size
                               | System.IO.NotifyFilters.LastWrite
                               | System.IO.NotifyFilters.CreationTime,
                IncludeSubdirectories = false,
            };
            // Every file event only marks the snapshot stale, and the next load then compares
            // stamps. Only Error also marks the watcher broken so it gets replaced.
            watcher.Changed += (_, _) => MarkStale();
            watcher.Created += (_, _) => MarkStale();
            watcher.Deleted += (_, _) => MarkStale();
            watcher.Renamed += (_, _) => MarkStale();
            watcher.Error += (_, _) => MarkStale(broken: true);
            watcher.EnableRaisingEvents = true;
            _watcher = watcher;
        }
        catch (System.Exception ex) { VoiceLog.Write("config watcher", ex); }
    }

    /// <summary>
    /// Raising is turned off before disposal so that no more events arrive. Errors during disposal
    /// are ignored.
    /// </summary>
    private static void DisposeWatcherLocked()
    {
        System.IO.FileSystemWatcher old = _watcher;
        _watcher = null;
        _watcherPath = null;
        if (old is null) return;
        try { old.EnableRaisingEvents = false; old.Dispose(); }
        catch (System.Exception) { }
    }

    /// <summary>
    /// Runs on watcher threads, so it takes SnapshotGate like every other access to these fields.
    /// </summary>
    private static void MarkStale(bool broken = false)
    {
        lock (SnapshotGate)
        {
            _snapshotStale = true;
            _generation++;
            if (broken) _watcherBroken = true;
        }
    }

    /// <summary>
    /// A memberwise copy plus a new AppModes map, so changing the clone's map does not touch the
    /// cached snapshot. _readFailed is copied along with the rest.
    /// </summary>
    internal VoiceConfig Clone()
    {
        var copy = (VoiceConfig)MemberwiseClone();
        copy.AppModes = AppModes is null
            ? new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            : new System.Collections.Generic.Dictionary<string, string>(AppModes, System.StringComparer.OrdinalIgnoreCase);
        return copy;
    }

    /// <summary>
    /// Compares by value, using the UTC write ticks and the length. A missing file gives (0, -1)
    /// and a failed lookup gives (-1, -1), so two failed lookups compare equal.
    /// </summary>
    private readonly record struct FileStamp(long WriteTicks, long Length)
    {
        public static FileStamp Of(string path)
        {
            try
            {
                var info = new FileInfo(path);
                return info.Exists
                    ? new FileStamp(info.LastWriteTimeUtc.Ticks, info.Length)
                    : new FileStamp(0L, -1L);
            }
            catch (System.Exception) { return new FileStamp(-1L, -1L); }
        }
    }
}
