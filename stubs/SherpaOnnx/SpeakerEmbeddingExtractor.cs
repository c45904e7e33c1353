// Stands in for sherpa-onnx's speaker embedding extractor (SpeakerEmbeddingExtractor and its config).
// No speaker model runs here: a voice print is the shape of the stream's spectrum, the log energy in
// 16 bands up to 4 kHz, averaged over 512-sample frames, less its mean, so louder or softer speech by
// one voice gives the same print and voices of another pitch or timbre give another.
namespace SherpaOnnx;

public struct SpeakerEmbeddingExtractorConfig
{
    public string Model;
    public int NumThreads;
    public string Provider;
}

public sealed class SpeakerEmbeddingExtractor : IDisposable
{
    private const int Frame = 512, Bands = 16, Rate = 16000;

    /// <summary>Like the real one, it fails when its model file is not there.</summary>
    public SpeakerEmbeddingExtractor(SpeakerEmbeddingExtractorConfig config)
    {
        if (!File.Exists(config.Model)) throw new FileNotFoundException("speaker model not found", config.Model);
    }

    public OnlineStream CreateStream() => new();

    public bool IsReady(OnlineStream stream) => stream.Samples.Count >= Frame;

    public float[] Compute(OnlineStream stream)
    {
        var energy = new double[Bands];
        var s = stream.Samples;
        for (var at = 0; at + Frame <= s.Count; at += Frame)
            for (var b = 0; b < Bands; b++)
            {
                // One DFT bin at each band's centre, 125 Hz to 3.9 kHz.
                var w = 2 * Math.PI * (125 + 250.0 * b) / Rate;
                double re = 0, im = 0;
                for (var i = 0; i < Frame; i++) { re += s[at + i] * Math.Cos(w * i); im += s[at + i] * Math.Sin(w * i); }
                energy[b] += re * re + im * im;
            }
        var log = energy.Select(e => Math.Log(e + 1e-9)).ToArray();
        var mean = log.Average();
        return log.Select(l => (float)(l - mean)).ToArray();
    }

    public void Dispose() { }
}
