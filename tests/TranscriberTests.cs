using Fenvavik.Speech;

namespace Fenvavik.Tests;

public class TranscriberTests
{
    /// <summary>A Parakeet folder under <c>models</c> holding the four files as empty placeholders,
    /// with the denoiser's model beside it when asked.</summary>
    private static string ModelDir(TempData data, bool denoiser = false)
    {
        var dir = Directory.CreateDirectory(Path.Combine(data.Root, "models", "parakeet-tdt-0.6b-v2-int8")).FullName;
        foreach (var file in new[] { "encoder.int8.onnx", "decoder.int8.onnx", "joiner.int8.onnx", "tokens.txt" })
        {
            File.WriteAllText(Path.Combine(dir, file), "");
        }
        if (denoiser)
        {
            File.WriteAllText(Path.Combine(data.Root, "models", "gtcrn_simple.onnx"), "");
        }
        return dir;
    }

    [Fact]
    public void FindModelDirHonoursTheVariable()
    {
        using var data = new TempData();
        var before = Environment.GetEnvironmentVariable("FENVAVIK_MODEL_DIR");
        try
        {
            Environment.SetEnvironmentVariable("FENVAVIK_MODEL_DIR", data.Root);
            Assert.Equal(data.Root, Transcriber.FindModelDir());
            // A set variable is final: a missing folder is not searched past.
            Environment.SetEnvironmentVariable("FENVAVIK_MODEL_DIR", Path.Combine(data.Root, "gone"));
            Assert.Null(Transcriber.FindModelDir());
        }
        finally
        {
            Environment.SetEnvironmentVariable("FENVAVIK_MODEL_DIR", before);
        }
    }

    [Fact]
    public void MissingModelFileNamesTheFirstMissingFile()
    {
        using var data = new TempData();
        var dir = ModelDir(data);
        Assert.Null(Transcriber.MissingModelFile(dir));

        File.Delete(Path.Combine(dir, "tokens.txt"));
        File.Delete(Path.Combine(dir, "decoder.int8.onnx"));
        Assert.Equal("decoder.int8.onnx", Transcriber.MissingModelFile(dir));
    }

    [Fact]
    public void LoadTakesTheDenoiserBesideTheModelFolder()
    {
        using var data = new TempData();
        using (var plain = Transcriber.Load(ModelDir(data), 2))
        {
            Assert.False(plain.Denoises);
        }

        var dir = ModelDir(data, denoiser: true);
        using var denoising = Transcriber.Load(dir, 2);
        Assert.True(denoising.Denoises);
        using var slashed = Transcriber.Load(dir + Path.DirectorySeparatorChar, 2);
        Assert.True(slashed.Denoises);
    }

    [Theory]
    [InlineData(0.01, 0.1)]         // quiet speech is raised to the speech level
    [InlineData(0.5, 0.353553)]     // loud speech is never lowered
    [InlineData(0.0001, 0.0000707)] // under the silence floor: left alone
    public void TranscribeNormalisesOnlyQuietSpeech(double amplitude, double rmsAfter)
    {
        using var data = new TempData();
        // With the denoiser loaded, the stand-in's empty transcript takes the denoise retry path too.
        using var transcriber = Transcriber.Load(ModelDir(data, denoiser: true), 1);
        var samples = Enumerable.Range(0, 16000).Select(i => (float)(amplitude * Math.Sin(2 * Math.PI * 440 * i / 16000))).ToArray();

        var result = transcriber.Transcribe(samples);

        Assert.Equal("", result.Text);
        Assert.Empty(result.Tokens);
        Assert.Equal(rmsAfter, Math.Sqrt(samples.Average(s => (double)s * s)), 6);
    }
}
