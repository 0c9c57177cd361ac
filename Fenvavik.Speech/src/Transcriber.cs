using System.Diagnostics;
using Fenvavik.Core;

namespace Fenvavik.Speech;

/// <summary>
/// One token of a transcription, with its start time.
/// </summary>
public readonly record struct TokenTiming(string Token, float Start);

/// <summary>
/// One transcription: the trimmed model text, the time spent decoding, and the token timings (empty
/// when the model reported none).
/// </summary>
public sealed record Transcription(string Text, double DecodeMs, TokenTiming[] Tokens);

/// <summary>
/// Parakeet-TDT 0.6B via sherpa-onnx — 16 kHz mono float samples in, text out. Owns the native
/// recognizer and, when its model is present, the GTCRN denoiser.
/// </summary>
public sealed class Transcriber : IDisposable
{
    private readonly SherpaOnnx.OfflineRecognizer recognizer;
    /// <summary>GTCRN denoiser — loaded only when the model file exists.</summary>
    private readonly SherpaOnnx.OfflineSpeechDenoiser? denoiser;

    /// <summary>Time spent loading the recognizer and denoiser, for the startup log.</summary>
    public double LoadMs { get; }
    public int Threads { get; }
    /// <summary>Path to the Parakeet model directory, for the startup log.</summary>
    public string ModelDir { get; }

    /// <summary>
    /// Whether the GTCRN denoiser (<c>gtcrn_simple.onnx</c> beside the model directory) loaded.
    /// </summary>
    public bool Denoises => denoiser is not null;

    private Transcriber(SherpaOnnx.OfflineRecognizer recognizer,
        SherpaOnnx.OfflineSpeechDenoiser? denoiser,
        double loadMs, int threads, string modelDir)
    {
        this.recognizer = recognizer;
        this.denoiser = denoiser;
        LoadMs = loadMs;
        Threads = threads;
        ModelDir = modelDir;
    }

    /// <summary>Load the model in <paramref name="modelDir"/> on <paramref name="threads"/> CPU threads,
    /// plus the GTCRN denoiser when its model sits beside the model directory.</summary>
    public static Transcriber Load(string modelDir, int threads)
    {
        var config = new SherpaOnnx.OfflineRecognizerConfig();
        config.FeatConfig.SampleRate = Audio.SampleRate;
        config.FeatConfig.FeatureDim = 80;
        config.ModelConfig.Tokens = Path.Combine(modelDir, "tokens.txt");
        config.ModelConfig.Transducer.Encoder = Path.Combine(modelDir, "encoder.int8.onnx");
        config.ModelConfig.Transducer.Decoder = Path.Combine(modelDir, "decoder.int8.onnx");
        config.ModelConfig.Transducer.Joiner = Path.Combine(modelDir, "joiner.int8.onnx");
        config.ModelConfig.ModelType = "nemo_transducer";
        config.ModelConfig.NumThreads = threads;
        config.ModelConfig.Debug = 0;
        config.DecodingMethod = "greedy_search";

        var clock = Stopwatch.StartNew();
        var recognizer = new SherpaOnnx.OfflineRecognizer(config);

        // GTCRN denoiser — loaded only when the model exists.
        SherpaOnnx.OfflineSpeechDenoiser? denoiser = null;
        var gtcrnPath = FindDenoiserModel(modelDir);
        if (gtcrnPath is not null)
        {
            var denoiserConfig = new SherpaOnnx.OfflineSpeechDenoiserConfig();
            denoiserConfig.Model.Gtcrn.Model = gtcrnPath;
            denoiserConfig.Model.NumThreads = threads;
            denoiserConfig.Model.Debug = 0;
            // A denoiser that fails to load takes the recognizer made above down with it.
            try { denoiser = new SherpaOnnx.OfflineSpeechDenoiser(denoiserConfig); }
            catch { recognizer.Dispose(); throw; }
        }

        clock.Stop();
        return new Transcriber(recognizer, denoiser, clock.Elapsed.TotalMilliseconds, threads, modelDir);
    }

    /// <summary>
    /// Normalize and transcribe 16 kHz mono float samples (the array is normalized in place). When the
    /// transcript is empty and a denoiser is loaded, the audio is denoised, normalized again and
    /// transcribed once more before the result is trusted as silence.
    /// </summary>
    public Transcription Transcribe(float[] samples)
    {
        var clock = Stopwatch.StartNew();
        // Normalization happens before the first decode so quiet recordings get a fair first
        // attempt; the caller's array is changed.
        Normalize(samples);
        var (text, tokens) = Decode(samples);
        // Only an empty result triggers the retry, so the denoiser never costs time on audio that
        // already decoded to text.
        if (string.IsNullOrWhiteSpace(text) && denoiser is not null)
        {
            // Denoise returns a new array, so the second Normalize works on the cleaned copy, not
            // the caller's samples.
            samples = Denoise(samples);
            Normalize(samples);
            (text, tokens) = Decode(samples);
        }
        clock.Stop();
        // DecodeMs covers normalization, both decodes and denoising when the retry runs.
        return new Transcription(text, clock.Elapsed.TotalMilliseconds, tokens);
    }

    /// <summary>
    /// Transcribe audio that is already in its canonical form — no normalization, no denoising,
    /// no fallback decode.
    /// </summary>
    public (string Text, double DecodeMs) TranscribeRaw(float[] samples)
    {
        var clock = Stopwatch.StartNew();
        var (text, _) = Decode(samples);
        clock.Stop();
        return (text, clock.Elapsed.TotalMilliseconds);
    }

    private (string Text, TokenTiming[] Tokens) Decode(float[] samples)
    {
        using var stream = recognizer.CreateStream();
        stream.AcceptWaveform(Audio.SampleRate, samples);
        recognizer.Decode(stream);
        var result = stream.Result;
        var text = result.Text.Trim();
        var tokens = Array.Empty<TokenTiming>();
        var words = result.Tokens;
        var times = result.Timestamps;
        // Timings are kept only when every token has a time; a length mismatch drops them all
        // rather than pairing them wrongly.
        if (words is not null && words.Length > 0 && times is not null && times.Length == words.Length)
        {
            tokens = new TokenTiming[words.Length];
            for (var i = 0; i < words.Length; i++)
            {
                tokens[i] = new TokenTiming(words[i], times[i]);
            }
        }
        return (text, tokens);
    }

    /// <summary>Remove stationary background noise with GTCRN. Returns the input unchanged when no
    /// denoiser is loaded or the input is empty.</summary>
    public float[] Denoise(float[] samples)
    {
        if (denoiser is null || samples.Length == 0)
        {
            return samples;
        }
        // The denoiser is told the same 16 kHz rate the recognizer is fed.
        return denoiser.Run(samples, Audio.SampleRate).Samples;
    }

    /// <summary>
    /// RMS gain toward the target speech level for audio that contains speech: capped at
    /// <see cref="MaxGain"/>, never below unity, and lowered so the 99.9th-percentile magnitude stays
    /// under <see cref="PeakCeiling"/>. Samples are clamped to ±0.95 afterwards.
    /// </summary>
    public static void Normalize(float[] samples) => Normalize(samples, TargetSpeechRms);

    private const float TargetSpeechRms = 0.1f;
    /// <summary>Sample count per stride step: clips shorter than twice this are read in full for the
    /// quantile, longer ones every n-th sample.</summary>
    private const int ExactQuantileLimit = 524_288;

    /// <summary>
    /// Overridable target, for measuring how far below 0.1 this model still transcribes.
    /// </summary>
    public static void Normalize(float[] samples, float targetSpeechRms)
    {
        if (samples.Length == 0)
        {
            return;
        }
        var speech = AudioLevels.Measure(samples);
        // Audio without detected speech is left untouched, so background noise is never boosted up
        // to speech level.
        if (!speech.HasSpeech || speech.SpeechRms <= 0)
        {
            return;
        }
        // Example: speech RMS 0.004 asks for 25x; RMS 0.0005 asks for 200x but is capped at 100x.
        var gain = Math.Min(targetSpeechRms / speech.SpeechRms, MaxGain);
        if (gain <= 1f)
        {
            // Already loud enough — the input level is never lowered.
            return;
        }
        var peak = Quantile(samples, PeakQuantile);
        // Example: with gain 25 and a 99.9th-percentile peak of 0.05, the boosted peak would be
        // 1.25, so gain drops to 0.95 / 0.05 = 19.
        if (peak > 0 && peak * gain > PeakCeiling)
        {
            // The lowered gain never goes under 1, so this step can only reduce the boost, not
            // attenuate.
            gain = Math.Max(1f, PeakCeiling / peak);
        }
        for (var i = 0; i < samples.Length; i++)
        {
            samples[i] = Math.Clamp(samples[i] * gain, -PeakCeiling, PeakCeiling);
        }
    }

    /// <summary>
    /// Quantile of |sample| whose boosted value must stay under <see cref="PeakCeiling"/>.
    /// </summary>
    private const double PeakQuantile = 0.999;
    private const float MaxGain = 100f;
    private const float PeakCeiling = 0.95f;

    private static float Quantile(float[] samples, double quantile)
    {
        // Integer division gives stride 1 below 2 × 524,288 samples; at 1,600,000 samples the
        // stride is 3 and about 533,334 magnitudes are sorted.
        var stride = Math.Max(1, samples.Length / ExactQuantileLimit);
        // Rounded up so the last partial stride still contributes one sample.
        var n = (samples.Length + stride - 1) / stride;
        var magnitudes = new float[n];
        var i = 0;
        for (var s = 0; s < n; s++)
        {
            magnitudes[s] = Math.Abs(samples[i]);
            i += stride;
        }
        Array.Sort(magnitudes);
        // Nearest-rank index without interpolation; the clamp keeps a quantile of 1 or more inside
        // the array.
        var index = (int)(quantile * (magnitudes.Length - 1));
        return magnitudes[Math.Clamp(index, 0, magnitudes.Length - 1)];
    }

    /// <summary><c>gtcrn_simple.onnx</c> in the same models root as the Parakeet dir, or null.</summary>
    private static string? FindDenoiserModel(string parakeetDir)
    {
        // Trimming the trailing separator first makes the parent the models root; otherwise the
        // model directory itself would be returned.
        var root = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(parakeetDir));
        if (root is null)
        {
            return null;
        }
        var candidate = Path.Combine(root, "gtcrn_simple.onnx");
        return File.Exists(candidate) ? candidate : null;
    }

    /// <summary>$FENVAVIK_MODEL_DIR if set (null when that directory doesn't exist), else the first known
    /// Parakeet folder under a <c>models</c> directory, walking up from the base dir.</summary>
    public static string? FindModelDir()
    {
        string[] candidates =
        [
            "parakeet-tdt-0.6b-v2-int8",
            "sherpa-onnx-nemo-parakeet-tdt-0.6b-v2-int8",
            "parakeet-tdt-0.6b-v3-int8",
            "sherpa-onnx-nemo-parakeet-tdt-0.6b-v3-int8",
        ];
        var env = Environment.GetEnvironmentVariable("FENVAVIK_MODEL_DIR");
        if (!string.IsNullOrWhiteSpace(env))
        {
            // A set variable is final: a missing directory returns null instead of falling back to
            // the search.
            return Directory.Exists(env) ? env : null;
        }
        // Walks from the base directory up to the filesystem root; at each level the candidates
        // are tried in listed order, so v2 wins over v3 in the same models folder.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            foreach (var name in candidates)
            {
                var path = Path.Combine(dir.FullName, "models", name);
                if (Directory.Exists(path))
                {
                    return path;
                }
            }
        }
        return null;
    }

    /// <summary>The name of a required asset missing under <paramref name="modelDir"/>, or null when all are present.</summary>
    public static string? MissingModelFile(string modelDir)
    {
        // Only the first missing file is reported, in this order.
        foreach (var file in new[] { "encoder.int8.onnx", "decoder.int8.onnx", "joiner.int8.onnx", "tokens.txt" })
        {
            if (!File.Exists(Path.Combine(modelDir, file)))
            {
                return file;
            }
        }
        return null;
    }

    public void Dispose()
    {
        // The denoiser is released before the recognizer; it is null when its model was absent.
        denoiser?.Dispose();
        recognizer.Dispose();
    }
}
