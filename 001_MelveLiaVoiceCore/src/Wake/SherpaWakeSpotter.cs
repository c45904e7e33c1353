using MelveLia.Voice.Core.Config;
using SherpaOnnx;

namespace MelveLia.Voice.Core.Wake;

/// <summary>
/// Spots the wake phrases with a small streaming keyword model from the wake model folder. Its
/// keywords file spells each phrase in the model's tokens and tags it "@hey_tower",
/// "@hey_voice" or "@hey_journal"; the tag is what comes back when the phrase is heard.
/// </summary>
/// <remarks>
/// The sensitivity setting is the spotter's threshold (<see cref="VoiceConfig.WakeThreshold"/>),
/// so the listener builds a new spotter when it changes.
/// </remarks>
internal sealed class SherpaWakeSpotter : IWakeSpotter
{
    private const int SampleRate = 16000;
    internal static readonly string[] Files = { "kws-encoder.onnx", "kws-decoder.onnx", "kws-joiner.onnx", "kws-tokens.txt", "keywords.txt" };

    private readonly KeywordSpotter _kws;
    private OnlineStream _stream;

    private SherpaWakeSpotter(KeywordSpotter kws)
    {
        _kws = kws;
        _stream = kws.CreateStream();
    }

    /// <summary>Null when a file of the wake model is missing, which the listener reports as no model.</summary>
    public static IWakeSpotter? TryCreate(VoiceConfig cfg)
    {
        var paths = Files.Select(WakeModel.PathOf).ToArray();
        if (!paths.All(File.Exists)) return null;
        var config = new KeywordSpotterConfig();
        config.FeatConfig.SampleRate = SampleRate;
        config.FeatConfig.FeatureDim = 80;
        config.ModelConfig.Transducer.Encoder = paths[0];
        config.ModelConfig.Transducer.Decoder = paths[1];
        config.ModelConfig.Transducer.Joiner = paths[2];
        config.ModelConfig.Tokens = paths[3];
        config.ModelConfig.NumThreads = 1;
        config.ModelConfig.Provider = "cpu";
        config.KeywordsFile = paths[4];
        config.KeywordsThreshold = VoiceConfig.WakeThreshold(cfg.WakeTowerSensitivity);
        return new SherpaWakeSpotter(new KeywordSpotter(config));
    }

    public WakeWord Accept(float[] chunk)
    {
        _stream.AcceptWaveform(SampleRate, chunk);
        var heard = WakeWord.None;
        while (_kws.IsReady(_stream))
        {
            _kws.Decode(_stream);
            var keyword = _kws.GetResult(_stream).Keyword;
            if (keyword.Length == 0) continue;
            heard = keyword switch
            {
                "hey_tower" => WakeWord.Tower,
                "hey_voice" => WakeWord.Voice,
                "hey_journal" => WakeWord.Journal,
                _ => WakeWord.None,
            };
            // A spotted phrase is consumed, so it is not heard again from the same frames.
            _kws.Reset(_stream);
        }
        return heard;
    }

    public void Reset()
    {
        _stream.Dispose();
        _stream = _kws.CreateStream();
    }

    public void Dispose()
    {
        _stream.Dispose();
        _kws.Dispose();
    }
}
