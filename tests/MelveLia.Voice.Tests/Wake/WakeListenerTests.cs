/*
 * These tests run WakeListener end to end with fakes: a spotter that fires on the first chunk
 * only, a gate that treats any chunk starting with a non-zero sample as speech, a mic that
 * delivers nothing, and a transcriber that returns fixed text. Chunks are fed by hand through
 * Hear. The tests check how many samples reach the engine, which question reaches AskTower, and
 * that the session ends in Ready. Each test gets a temporary VoicePaths root with Tower wake
 * turned on and sounds off, and Dispose restores the key hook and the root.
 */
using MelveLia.Voice.Core.Asr;
using MelveLia.Voice.Core.Audio;
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.Insert;
using MelveLia.Voice.Core.Session;
using MelveLia.Voice.Core.Wake;

namespace MelveLia.Voice.Tests;

/// <summary>A loaded engine that hears what the test says it heard, and keeps the samples it was given.</summary>
internal sealed class HeardTranscriber(string heard) : ITranscriber
{
    /// <summary>
    /// Samples stays empty until a take is actually transcribed, which is how the test tells that a
    /// dropped take never reached the engine.
    /// </summary>
    public float[] Samples { get; private set; } = [];
    public bool IsReady => true;
    public bool IsEngineLoaded => true;
    public Task EnsureReadyAsync(IProgress<ModelDownloadProgress>? progress, CancellationToken cancellationToken) => Task.CompletedTask;
    public Task<string> TranscribeAsync(float[] samples16kHzMono, CancellationToken cancellationToken)
    {
        Samples = samples16kHzMono;
        return Task.FromResult(heard);
    }
    public void UnloadEngine() { }
    public void Dispose() { }
}

/// <summary>
/// Every test here resets the static VoicePaths root, so the tests run in the shared collection
/// instead of alongside other tests that use it.
/// </summary>
[Collection("VoicePaths")]
public sealed class WakeListenerTests : IDisposable
{
    private const int Chunk = 1600; // 100 ms at 16 kHz

    private sealed class Spotter : IWakeSpotter
    {
        private bool _heard;
        /// <summary>
        /// The first chunk after a Reset is not guaranteed to fire again: only the very first call
        /// on this instance returns Tower.
        /// </summary>
        public WakeWord Accept(float[] chunk) => _heard ? WakeWord.None : (_heard = true) ? WakeWord.Tower : WakeWord.None;
        public void Reset() { }
        public void Dispose() { }
    }

    private sealed class Gate : ISpeechGate
    {
        public bool IsSpeech(float[] chunk) => chunk[0] != 0;
        public void Reset() { }
        public void Dispose() { }
    }

    private sealed class Mic : IMicCapture
    {
        public bool IsRecording => false;
        /// <summary>
        /// The event accessors do nothing, so audio comes only from the test's direct calls to
        /// Hear.
        /// </summary>
        public event Action<float[]>? ChunkAvailable { add { } remove { } }
        public void Start() { }
        public float[] Stop() => [];
        public void Dispose() { }
    }

    public WakeListenerTests()
    {
        VoicePaths.SetRootForTests(Directory.CreateTempSubdirectory("voice-wake").FullName);
        new VoiceConfig { WakeTower = true, RecordingSounds = false }.Save();
        SendInputTyper.KeyDownForTests = _ => false;
    }

    public void Dispose()
    {
        SendInputTyper.KeyDownForTests = null;
        VoicePaths.SetRootForTests(null);
    }

    [Theory]
    [InlineData("hey tower remind me to call Sam", 10, "Remind me to call Sam.")]
    [InlineData("hey tower, never mind", 10, null)] // called off: nothing goes to Tower
    [InlineData("hey tower", 0, null)]              // nothing said after the phrase: dropped untranscribed
    public async Task ASpottedQuestionIsRecordedAndHandedToTower(string heard, int questionChunks, string? asked)
    {
        var engine = new HeardTranscriber(heard);
        // The throwing factory makes the test fail if a wake take tries to build its own engine
        // path instead of using the relay.
        using var session = new VoiceSession(engine, () => throw new InvalidOperationException("wake takes use the relay"), default);
        string? sent = null;
        session.AskTower = (question, _, _) =>
        {
            sent = question;
            return Task.FromResult(TowerReply.Sent);
        };
        using var wake = new WakeListener(session)
        {
            OpenMic = () => new Mic(),
            CreateSpotter = _ => new Spotter(),
            CreateGate = () => new Gate(),
            Locked = () => false,
            OnBattery = () => false,
            TowerHeld = () => true,
            OtherSpeaking = () => false,
        };
        // Listening is expected once every guard passes: not locked, not on battery, grant held,
        // nobody else speaking.
        Assert.Equal(WakeStatus.Listening, wake.Check());

        // The phrase, the question, then silence: 1.2 s of it ends a question, 4 s with none drops the take.
        var chunks = Enumerable.Repeat(0.3f, 1 + questionChunks).Concat(Enumerable.Repeat(0f, 40)).ToList();
        foreach (var level in chunks)
        {
            wake.Hear(Enumerable.Repeat(level, Chunk).ToArray());
            if (level != 0) Assert.Equal(VoiceSessionState.Recording, session.State);
        }
        // The handoff to the engine and to Tower finishes asynchronously, so the assertions wait
        // for it.
        await wake.LastEnd;

        // With 10 question chunks, the engine gets the phrase chunk, the 10 question chunks and 12
        // silent chunks (1.2 s): (1 + 10 + 12) × 1600 = 36,800 samples. A bare phrase leaves
        // Samples empty.
        Assert.Equal(questionChunks == 0 ? 0 : (1 + questionChunks + 12) * Chunk, engine.Samples.Length);
        // The text sent to Tower is capitalised and given a final period. A called-off take leaves
        // sent as null.
        Assert.Equal(asked, sent);
        Assert.Equal(VoiceSessionState.Ready, session.State);
    }
}
