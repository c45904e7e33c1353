// Stands in for sherpa-onnx's keyword spotter (KeywordSpotter, its config and result), which the wake
// listener's spotter calls. No neural model runs here: a stream never holds frames ready, and no keyword is heard.
namespace SherpaOnnx;

public struct KeywordSpotterConfig
{
    public FeatureConfig FeatConfig;
    public OnlineModelConfig ModelConfig;
    public string KeywordsFile;
    public float KeywordsThreshold;
}

public sealed class KeywordResult
{
    public string Keyword { get; init; } = "";
}

public sealed class KeywordSpotter : IDisposable
{
    public KeywordSpotter(KeywordSpotterConfig config) { }

    public OnlineStream CreateStream() => new();

    public bool IsReady(OnlineStream stream) => false;

    public void Decode(OnlineStream stream) { }

    public KeywordResult GetResult(OnlineStream stream) => new();

    public void Reset(OnlineStream stream) { }

    public void Dispose() { }
}
