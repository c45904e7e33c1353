using MelveLia.Voice.Core.Asr;
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.Session;
using MelveLia.Voice.Core.Text;
using MelveLia.Voice.Core.TryIt;

namespace MelveLia.Voice.App;

/// <summary>
/// The engines Try it compares with. A setup on the session's own engine or rewrite device uses the
/// session's, already warm; another engine or device gets its own for as long as the page keeps
/// this, so a test never swaps out what dictation is using.
/// </summary>
internal sealed class TryItEngines(VoiceSession session) : ITryItEngines, IDisposable
{
    private readonly Dictionary<string, SherpaVoiceAsr> _asr = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, LocalRewriteHost> _rewriters = new(StringComparer.Ordinal);

    public async Task PrepareAsync(string modelId, CancellationToken cancellationToken)
    {
        if (IsSessions(modelId)) await session.PrepareForTryItAsync(cancellationToken).ConfigureAwait(false);
        else await Engine(modelId).EnsureReadyAsync(null, cancellationToken).ConfigureAwait(false);
    }

    public async Task<string> TranscribeAsync(string modelId, float[] samples16kHzMono, CancellationToken cancellationToken)
    {
        if (IsSessions(modelId)) return await session.TranscribeForTryItAsync(samples16kHzMono, cancellationToken).ConfigureAwait(false);
        var engine = Engine(modelId);
        await engine.EnsureReadyAsync(null, cancellationToken).ConfigureAwait(false);
        return await engine.TranscribeAsync(samples16kHzMono, cancellationToken).ConfigureAwait(false);
    }

    public ILocalRewriter? Rewriter(TryItRewrite device)
    {
        if (device == TryItRewrite.Off) return null;
        var name = device == TryItRewrite.Cpu ? "cpu" : "gpu";
        if (session.Rewriter is LocalRewriteHost own && string.Equals(own.Device, name, StringComparison.OrdinalIgnoreCase)) return own;
        lock (_rewriters)
        {
            if (!_rewriters.TryGetValue(name, out var host)) _rewriters[name] = host = LocalRewriteHost.OnDevice(name);
            return host;
        }
    }

    public void Dispose()
    {
        lock (_asr) foreach (var engine in _asr.Values) engine.Dispose();
        lock (_rewriters) foreach (var host in _rewriters.Values) host.Dispose();
        _asr.Clear();
        _rewriters.Clear();
    }

    private static bool IsSessions(string modelId) => string.Equals(modelId, VoiceConfig.Load().ModelId, StringComparison.OrdinalIgnoreCase);

    private SherpaVoiceAsr Engine(string modelId)
    {
        lock (_asr)
        {
            if (!_asr.TryGetValue(modelId, out var engine)) _asr[modelId] = engine = new SherpaVoiceAsr(() => modelId);
            return engine;
        }
    }
}
