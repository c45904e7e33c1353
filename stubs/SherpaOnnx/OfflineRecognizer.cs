// Stands in for sherpa-onnx's offline recognizer (OfflineRecognizer, OfflineStream and their configs).
// No neural model runs here: a stream takes the audio and its result holds no text.
namespace SherpaOnnx;

public struct FeatureConfig
{
    public int SampleRate;
    public int FeatureDim;
}

public struct OfflineTransducerModelConfig
{
    public string Encoder;
    public string Decoder;
    public string Joiner;
}

public struct OfflineWhisperModelConfig
{
    public string Encoder;
    public string Decoder;
    public string Language;
    public string Task;
    public int TailPaddings;
}

public struct OfflineModelConfig
{
    public OfflineTransducerModelConfig Transducer;
    public OfflineWhisperModelConfig Whisper;
    public string Tokens;
    public int NumThreads;
    public string Provider;
    public string ModelType;
}

public struct OfflineRecognizerConfig
{
    public FeatureConfig FeatConfig;
    public OfflineModelConfig ModelConfig;
}

public sealed class OfflineRecognizerResult
{
    public string Text { get; init; } = "";
}

public sealed class OfflineStream : IDisposable
{
    public OfflineRecognizerResult Result { get; } = new();

    public void AcceptWaveform(int sampleRate, float[] samples) { }

    public void Dispose() { }
}

public sealed class OfflineRecognizer : IDisposable
{
    public OfflineRecognizer(OfflineRecognizerConfig config) { }

    public OfflineStream CreateStream() => new();

    public void Decode(OfflineStream stream) { }

    public void Dispose() { }
}
