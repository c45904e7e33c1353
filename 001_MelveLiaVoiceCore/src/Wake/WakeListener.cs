using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using MelveLia.Voice.Core.Audio;
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.Hook;
using MelveLia.Voice.Core.Session;

namespace MelveLia.Voice.Core.Wake;

/// <summary>
/// Listens on the microphone for the wake phrases that are switched on, and turns what follows a
/// phrase into a take of the session: a question for Tower, a journal entry or dictation.
/// </summary>
/// <remarks>
/// Before a phrase the audio only passes through the spotter and is dropped. After one, the
/// chunks go to the session through a <see cref="RelayCapture"/>, starting with the phrase itself
/// (the take's text cleaners take it off), until <see cref="QuestionEndpoint"/> says the speaker
/// is done. The microphone is closed whenever nothing should listen: no phrase on, the session
/// locked, or on battery when the settings say so.
/// </remarks>
public sealed class WakeListener : IDisposable
{
    private const int SampleRate = 16000;
    private const int PrerollMs = 1500;
    private static readonly TimeSpan Poll = TimeSpan.FromSeconds(1);

    private readonly VoiceSession _session;
    private readonly AutoResetEvent _kick = new(false);
    private readonly BlockingCollection<float[]> _chunks = new();
    private readonly Queue<float[]> _preroll = new();
    private int _prerollSamples;
    private Thread? _thread;
    private volatile bool _stopping;

    private IMicCapture? _mic;
    private IWakeSpotter? _spotter;
    private int _spotterSensitivity;
    private ISpeechGate? _speech;
    private HashSet<WakeWord> _want = new();

    private long _take;
    private RelayCapture? _relay;
    private QuestionEndpoint? _endpoint;

    internal Func<IMicCapture> OpenMic { get; set; } = () => new MicCapture(keepSamples: false);
    /// <summary>Null when the wake model is not on this PC.</summary>
    internal Func<VoiceConfig, IWakeSpotter?> CreateSpotter { get; set; } = SherpaWakeSpotter.TryCreate;
    internal Func<ISpeechGate> CreateGate { get; set; } = () => new EnergySpeechGate();
    internal Func<bool> Locked { get; set; } = () => !HookHost.InputDesktopIsOurs();
    internal Func<bool> OnBattery { get; set; } = PowerOnBattery;
    internal Func<bool> TowerHeld { get; set; } = TowerGrant.Held;
    // Tower reading its answer aloud holds this; its voice must not wake us.
    internal Func<bool> OtherSpeaking { get; set; } = () => MikeSpeech.Held();

    /// <summary>The last take's end, so a test can wait for the session to finish it.</summary>
    internal Task LastEnd { get; private set; } = Task.CompletedTask;

    public event EventHandler? StatusChanged;

    public WakeStatus Status { get; private set; } = WakeStatus.Off;

    public WakeListener(VoiceSession session) => _session = session;

    public void Start()
    {
        if (_thread is not null) return;
        _thread = new Thread(Run) { IsBackground = true, Name = "voice wake listener" };
        _thread.Start();
    }

    /// <summary>Settings or the account changed: look again now rather than at the next poll.</summary>
    public void Kick() => _kick.Set();

    private void Run()
    {
        var nextCheck = 0L;
        while (!_stopping)
        {
            try
            {
                if (Environment.TickCount64 >= nextCheck || _kick.WaitOne(0))
                {
                    nextCheck = Environment.TickCount64 + (long)Poll.TotalMilliseconds;
                    if (Check() != WakeStatus.Listening)
                    {
                        _kick.WaitOne(Poll);
                        continue;
                    }
                }
                if (_chunks.TryTake(out var chunk, Poll)) Hear(chunk);
            }
            catch (Exception ex)
            {
                VoiceLog.Write("wake listener", ex);
                Close();
                _kick.WaitOne(Poll);
            }
        }
        Close();
    }

    /// <summary>Works out what listening should do now, and opens or closes the microphone to match.</summary>
    internal WakeStatus Check()
    {
        var cfg = VoiceConfig.Load();
        var want = new HashSet<WakeWord>();
        if (cfg.WakeVoice) want.Add(WakeWord.Voice);
        if (cfg.WakeJournal) want.Add(WakeWord.Journal);
        if (cfg.WakeTower && TowerHeld()) want.Add(WakeWord.Tower);
        _want = want;

        var status = want.Count == 0 ? WakeStatus.Off
            : Locked() ? WakeStatus.PausedLocked
            : cfg.WakeTowerPauseOnBattery && OnBattery() ? WakeStatus.PausedBattery
            : WakeStatus.Listening;
        if (status == WakeStatus.Listening) status = Open(cfg);
        if (status != WakeStatus.Listening) Close();
        SetStatus(status);
        return status;
    }

    private WakeStatus Open(VoiceConfig cfg)
    {
        if (_spotter is not null && _spotterSensitivity != cfg.WakeTowerSensitivity) Close();
        if (_spotter is null)
        {
            _spotter = CreateSpotter(cfg);
            if (_spotter is null) return WakeStatus.NoModel;
            _spotterSensitivity = cfg.WakeTowerSensitivity;
            _speech = CreateGate();
        }
        if (_mic is not null) return WakeStatus.Listening;
        SetStatus(WakeStatus.Starting);
        try
        {
            _mic = OpenMic();
            _mic.ChunkAvailable += OnChunk;
            _mic.Start();
            return WakeStatus.Listening;
        }
        catch (Exception ex)
        {
            VoiceLog.Write("wake mic", ex);
            Close();
            return WakeStatus.NoMicrophone;
        }
    }

    private void OnChunk(float[] chunk)
    {
        if (!_stopping) _chunks.Add(chunk);
    }

    /// <summary>One mic chunk: spotted for a phrase, or passed on to the take a phrase opened.</summary>
    internal void Hear(float[] chunk)
    {
        if (_spotter is null || _speech is null) return;
        if (_take != 0)
        {
            _relay!.Push(chunk);
            var verdict = _endpoint!.Feed(chunk.Length, _speech.IsSpeech(chunk));
            if (verdict == QuestionVerdict.Done) EndTake(drop: false);
            else if (verdict == QuestionVerdict.NoQuestion) EndTake(drop: true);
            return;
        }
        Remember(chunk);
        if (OtherSpeaking()) return;
        var word = _spotter.Accept(chunk);
        if (word != WakeWord.None && _want.Contains(word)) Begin(word);
    }

    private void Begin(WakeWord word)
    {
        var relay = new RelayCapture();
        var take = word switch
        {
            WakeWord.Tower => _session.BeginTowerTake(relay, DateTimeOffset.Now),
            WakeWord.Journal => _session.BeginJournalTake(relay, DateTimeOffset.Now),
            _ => _session.BeginVoiceWakeTake(relay),
        };
        _spotter!.Reset();
        if (take == 0)
        {
            // The session is busy with another take; the phrase is let go.
            VoiceLog.Write($"wake {word} heard, session busy");
            relay.Dispose();
            return;
        }
        VoiceLog.Write($"wake {word} take={take}");
        _take = take;
        _relay = relay;
        _speech!.Reset();
        _endpoint = new QuestionEndpoint(_prerollSamples * 1000 / SampleRate, dictation: word == WakeWord.Voice, journal: word == WakeWord.Journal);
        foreach (var before in _preroll)
        {
            relay.Push(before);
            _endpoint.Feed(before.Length, _speech.IsSpeech(before));
        }
        _preroll.Clear();
        _prerollSamples = 0;
    }

    private void EndTake(bool drop)
    {
        var take = _take;
        _take = 0;
        _relay = null;
        _endpoint = null;
        if (drop) _session.DropWakeTake(take);
        else LastEnd = _session.EndWakeTake(take);
    }

    private void Remember(float[] chunk)
    {
        _preroll.Enqueue(chunk);
        _prerollSamples += chunk.Length;
        while (_prerollSamples - _preroll.Peek().Length >= PrerollMs * SampleRate / 1000)
            _prerollSamples -= _preroll.Dequeue().Length;
    }

    private void Close()
    {
        if (_mic is not null)
        {
            _mic.ChunkAvailable -= OnChunk;
            try { _mic.Stop(); }
            catch (Exception ex) { VoiceLog.Write("wake mic stop", ex); }
            _mic.Dispose();
            _mic = null;
        }
        while (_chunks.TryTake(out _)) { }
        _spotter?.Dispose();
        _spotter = null;
        _speech?.Dispose();
        _speech = null;
        _preroll.Clear();
        _prerollSamples = 0;
        // A take in flight belongs to the session now; its lock or cancel ends it there.
        _take = 0;
        _relay = null;
    }

    private void SetStatus(WakeStatus status)
    {
        if (Status == status) return;
        Status = status;
        try { StatusChanged?.Invoke(this, EventArgs.Empty); }
        catch (Exception ex) { VoiceLog.Write("wake status", ex); }
    }

    public void Dispose()
    {
        _stopping = true;
        _kick.Set();
        var thread = _thread;
        _thread = null;
        if (thread is not null && thread != Thread.CurrentThread) thread.Join(TimeSpan.FromSeconds(3));
        if (thread is null) Close();
    }

    // ACLineStatus 0 is "offline": running on the battery.
    private static bool PowerOnBattery() =>
        GetSystemPowerStatus(out var power) && power.AcLineStatus == 0;

    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerStatus
    {
        public byte AcLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);
}
