using MelveLia.Voice.Core.Asr;
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.Session;

namespace MelveLia.Voice.Core.Transcribe;

/// <summary>
/// The engine the transcribe queue uses, over the running
/// <see cref="VoiceSession"/>. It refuses to work without the speech model.
/// It shapes the session's sentence with <see cref="VoiceSession.TowerText"/>.
/// <see cref="Hold"/> keeps the session's engines held while the queue works.
/// </summary>
public sealed class SessionTranscribeEngine : ITranscribeEngine
{
    private readonly VoiceSession _session;

    public SessionTranscribeEngine(VoiceSession session) => _session = session;

    public bool IsDictating => _session.IsWorking;

    public async Task<string> TranscribeAsync(float[] samples16k, CancellationToken ct)
    {
        // The model check happens on each call, so a model removed mid-queue fails the next file
        // rather than reaching the session.
        if (!AsrModelStore.IsReady(VoiceConfig.Load().ModelId))
            throw new InvalidOperationException("The speech model is not on this PC.");
        var sentence = await _session.TranscribeForTryItAsync(samples16k, ct).ConfigureAwait(false);
        return VoiceSession.TowerText(sentence);
    }

    public IDisposable Hold() => _session.HoldEnginesForTryIt();

    public Task<string?> TitleAsync(string spoken, CancellationToken ct)
        => _session.Rewriter is { } r ? r.TitleAsync(spoken, ct) : Task.FromResult<string?>(null);
}
