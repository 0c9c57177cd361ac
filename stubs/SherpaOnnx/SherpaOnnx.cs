// A plain stand-in for the sherpa-onnx .NET binding (org.k2fsa.sherpa.onnx), which no registry
// reached here serves. It holds only the members Fenvavik.Speech's Transcriber calls. Speech
// recognition is not rebuilt: the recognizer checks that its model files exist, as the real one
// fails to load without them, then decodes every stream to an empty result; the denoiser hands
// back the samples it is given. On Windows the real binding takes its place.
namespace SherpaOnnx;

/// <summary>The front end's settings: the sample rate and the feature width the model expects.</summary>
public sealed class FeatureConfig
{
    public int SampleRate { get; set; } = 16000;
    public int FeatureDim { get; set; } = 80;
}

/// <summary>The three files of a transducer model.</summary>
public sealed class OfflineTransducerModelConfig
{
    public string Encoder { get; set; } = "";
    public string Decoder { get; set; } = "";
    public string Joiner { get; set; } = "";
}

/// <summary>Which model to load, and how.</summary>
public sealed class OfflineModelConfig
{
    public OfflineTransducerModelConfig Transducer { get; set; } = new();
    public string Tokens { get; set; } = "";
    public string ModelType { get; set; } = "";
    public int NumThreads { get; set; } = 1;
    public int Debug { get; set; }
}

/// <summary>Everything the recognizer is built from.</summary>
public sealed class OfflineRecognizerConfig
{
    public FeatureConfig FeatConfig { get; set; } = new();
    public OfflineModelConfig ModelConfig { get; set; } = new();
    public string DecodingMethod { get; set; } = "greedy_search";
}

/// <summary>What a decode found: the text and, per token, its start in seconds.</summary>
public sealed class OfflineRecognizerResult
{
    public string Text { get; init; } = "";
    public string[] Tokens { get; init; } = [];
    public float[] Timestamps { get; init; } = [];
}

/// <summary>One utterance's audio, waiting to be decoded.</summary>
public sealed class OfflineStream : IDisposable
{
    /// <summary>The audio is taken and dropped, since nothing here can recognise it.</summary>
    public void AcceptWaveform(int sampleRate, float[] samples) { }

    /// <summary>Nothing is recognised, so every decode leaves an empty result.</summary>
    public OfflineRecognizerResult Result { get; internal set; } = new();

    public void Dispose() { }
}

/// <summary>
/// Loads a transducer model and decodes streams. The model files must exist, as with the real
/// recognizer; the decode itself recognises nothing.
/// </summary>
public sealed class OfflineRecognizer : IDisposable
{
    public OfflineRecognizer(OfflineRecognizerConfig config)
    {
        var model = config.ModelConfig;
        foreach (var file in new[] { model.Tokens, model.Transducer.Encoder, model.Transducer.Decoder, model.Transducer.Joiner })
        {
            if (!File.Exists(file))
                throw new FileNotFoundException("The model file is missing.", file);
        }
    }

    public OfflineStream CreateStream() => new();

    public void Decode(OfflineStream stream) => stream.Result = new OfflineRecognizerResult();

    public void Dispose() { }
}

/// <summary>The GTCRN denoiser's model file.</summary>
public sealed class OfflineSpeechDenoiserGtcrnModelConfig
{
    public string Model { get; set; } = "";
}

/// <summary>Which denoiser model to load, and how.</summary>
public sealed class OfflineSpeechDenoiserModelConfig
{
    public OfflineSpeechDenoiserGtcrnModelConfig Gtcrn { get; set; } = new();
    public int NumThreads { get; set; } = 1;
    public int Debug { get; set; }
}

/// <summary>Everything the denoiser is built from.</summary>
public sealed class OfflineSpeechDenoiserConfig
{
    public OfflineSpeechDenoiserModelConfig Model { get; set; } = new();
}

/// <summary>The denoised audio.</summary>
public sealed class DenoisedAudio
{
    public float[] Samples { get; init; } = [];
}

/// <summary>Hands back a copy of the samples it is given: no noise is removed.</summary>
public sealed class OfflineSpeechDenoiser : IDisposable
{
    public OfflineSpeechDenoiser(OfflineSpeechDenoiserConfig config)
    {
        if (!File.Exists(config.Model.Gtcrn.Model))
            throw new FileNotFoundException("The denoiser model is missing.", config.Model.Gtcrn.Model);
    }

    public DenoisedAudio Run(float[] samples, int sampleRate) => new() { Samples = (float[])samples.Clone() };

    public void Dispose() { }
}
