/*
 * Checks PlaybackMuteEngine with in-memory sessions. MuteOthers mutes other apps' playback,
 * skipping the process id passed in and system sounds, and Restore unmutes only what the engine
 * itself muted. Apps are tracked by name in a pending set, so one whose session ends while muted
 * is unmuted later by HealSession or HealLive when it plays again; UnionPending adds names to that
 * set.
 */
using MelveLia.Voice.Core.Audio;

namespace MelveLia.Voice.Tests;

public sealed class PlaybackMuteEngineTests
{
    /// <summary>
    /// Mute reads always succeed; setting fails once IsGone is true, which is how Restore meets an
    /// ended session.
    /// </summary>
    private sealed class Session(string key, uint pid, string name, bool muted = false) : IPlaybackSession
    {
        public string Key => key;
        public uint ProcessId => pid;
        public string ProcessName => name;
        public bool IsSystemSounds { get; init; }
        public bool IsGone { get; set; }
        public bool Muted { get; private set; } = muted;
        public bool TryGetMute(out bool m) { m = Muted; return true; }
        public bool TrySetMute(bool m) { if (IsGone) return false; Muted = m; return true; }
    }

    private const uint Ours = 4000;

    [Fact]
    public void MutesOtherAppsAndRestoresOnlyWhatItMuted()
    {
        var music = new Session("s1", 100, "Spotify.exe");
        var userMuted = new Session("s2", 200, "chrome", muted: true);
        var self = new Session("s3", Ours, "MelveLia.Voice.App");
        var system = new Session("s4", 300, "", false) { IsSystemSounds = true };
        var engine = new PlaybackMuteEngine();

        var muted = engine.MuteOthers([music, userMuted, self, system], Ours);

        // Entries read name:pid with .exe dropped. Chrome, already muted by the user, is listed,
        // but only Spotify goes pending, and self plus system sounds make the two skips.
        Assert.Equal(["Spotify:100", "chrome:200"], muted.Muted);
        Assert.Equal(2, muted.Skipped.Count);
        Assert.True(music.Muted && !self.Muted && !system.Muted);
        Assert.Equal(["Spotify"], engine.PendingUnmute);

        var restored = engine.Restore([music, userMuted, self, system]);

        // Restore counts two sessions ok, yet only Spotify is unmuted; the user's chrome mute
        // survives and no hold remains.
        Assert.Equal(2, restored.Ok);
        Assert.False(music.Muted);
        Assert.True(userMuted.Muted);
        Assert.Empty(engine.PendingUnmute);
        Assert.False(engine.HasHold);
    }

    [Fact]
    public void AppWhoseSessionEndedWhileMutedIsUnmutedWhenItPlaysAgain()
    {
        var music = new Session("s1", 100, "spotify");
        var engine = new PlaybackMuteEngine();
        engine.MuteOthers([music], Ours);
        music.IsGone = true;

        // The ended session can't be unmuted, so it counts as gone and its app name stays pending.
        Assert.Equal(1, engine.Restore([music]).Gone);
        Assert.Equal(["spotify"], engine.PendingUnmute);

        // The app's new session comes up still muted from our earlier mute.
        var again = new Session("s9", 101, "Spotify.exe", muted: true);
        // Matching is by app name alone: a new key, a new pid and Spotify.exe against lowercase
        // spotify still heal, and healing clears the pending entry.
        Assert.True(engine.HealSession(again));
        Assert.False(again.Muted);
        Assert.Empty(engine.PendingUnmute);
    }

    [Fact]
    public void AlreadyMutedAppCountsAsOursOnlyWhilePending()
    {
        var engine = new PlaybackMuteEngine();
        engine.UnionPending(["spotify"]);
        var music = new Session("s1", 100, "spotify", muted: true);

        // Muted and pending: counted as ours, so restore unmutes it.
        engine.MuteOthers([music], Ours);
        // A muted session whose app is pending is treated as muted by the engine, so Restore
        // unmutes it.
        engine.Restore([music]);
        Assert.False(music.Muted);

        // Muted by the user with nothing pending: the user's mute, kept through restore and heal.
        music.TrySetMute(true);
        // Muted by hand with nothing pending, it stays muted through MuteOthers and Restore, and a
        // later pending entry doesn't make HealLive unmute it.
        engine.MuteOthers([music], Ours);
        engine.Restore([music]);
        engine.UnionPending(["spotify"]);
        Assert.Empty(engine.HealLive([music]));
        Assert.True(music.Muted);
    }
}
