// Stands in for sherpa-onnx's streaming recognizer (OnlineRecognizer, OnlineStream and their configs).
// No neural model runs here: a stream never holds frames ready for a model, and its result holds no text.
namespace SherpaOnnx;

public struct OnlineTransducerModelConfig
{
    public string Encoder;
    public string Decoder;
    public string Joiner;
}

public struct OnlineModelConfig
{
    public OnlineTransducerModelConfig Transducer;
    public string Tokens;
    public int NumThreads;
    public string Provider;
    public int Debug;
}

public struct OnlineRecognizerConfig
{
    public FeatureConfig FeatConfig;
    public OnlineModelConfig ModelConfig;
    public string DecodingMethod;
    public int EnableEndpoint;
}

public sealed class OnlineRecognizerResult
{
    public string Text { get; init; } = "";
}

public sealed class OnlineStream : IDisposable
{
    /// <summary>What it was given, for the speaker extractor's stand-in to read.</summary>
    internal List<float> Samples { get; } = [];

    public void AcceptWaveform(int sampleRate, float[] samples) => Samples.AddRange(samples);

    public void InputFinished() { }

    public void Dispose() { }
}

public sealed class OnlineRecognizer : IDisposable
{
    public OnlineRecognizer(OnlineRecognizerConfig config) { }

    public OnlineStream CreateStream() => new();

    public bool IsReady(OnlineStream stream) => false;

    public void Decode(OnlineStream stream) { }

    public OnlineRecognizerResult GetResult(OnlineStream stream) => new();

    public void Dispose() { }
}
