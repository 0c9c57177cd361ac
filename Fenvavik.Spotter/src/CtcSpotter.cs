using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Fenvavik.Spotter;

/// <summary>
/// A match of a listed term against a CTC lattice.
/// Start and End are seconds of audio.
/// </summary>
public sealed record SpotHit(string Term, double Start, double End, float Score, float Margin,
    int TokenCount, string Pieces);

/// <summary>The result of one pass over a clip: the greedy transcript,
/// plus every listed term the lattice found.</summary>
public sealed record SpotOutcome(string GreedyText, IReadOnlyList<SpotHit> Hits);

/// <summary>
/// One pass of a CTC model and a constrained search over its lattice for listed terms.
///
/// The encoder runs once per clip and every term is a search over the same logits.
/// </summary>
public sealed class CtcSpotter : IDisposable
{
    /// <summary>A per-token bonus passed to the lattice search.</summary>
    public const float DefaultBoost = 3.0f;

    /// <summary>Frames are 80 ms. Reporting converts by this.</summary>
    private const double SecondsPerFrame = 0.08;

    private const int MaxSpanFrames = 60;

    private readonly InferenceSession session;
    private readonly Dictionary<string, int> tokens;
    private readonly string[] pieceById;
    private readonly int blank;
    /// <summary>Terms compiled once and reused across runs.</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, KeywordLattice>
        lattices = new(StringComparer.Ordinal);

    public double LoadMs { get; }
    public string ModelDir { get; }

    private CtcSpotter(InferenceSession session, Dictionary<string, int> tokens,
        int blank, double loadMs, string modelDir)
    {
        this.session = session;
        this.tokens = tokens;
        this.blank = blank;
        // Blank is taken as the highest id, so the table has blank + 1 slots; ids never listed,
        // such as "<unk>", keep the empty string and add nothing to greedy text.
        pieceById = new string[blank + 1];
        Array.Fill(pieceById, "");
        foreach (var (piece, id) in tokens)
        {
            pieceById[id] = piece;
        }

        LoadMs = loadMs;
        ModelDir = modelDir;
    }

    /// <summary>Loads the exported CTC model. <paramref name="modelDir"/> holds model.int8.onnx and
    /// tokens.txt.</summary>
    public static CtcSpotter Load(string modelDir, int threads)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var (tokens, blank) = LoadTokens(Path.Combine(modelDir, "tokens.txt"));
        var options = new SessionOptions { IntraOpNumThreads = threads };
        var session = new InferenceSession(Path.Combine(modelDir, "model.int8.onnx"), options);
        sw.Stop();
        return new CtcSpotter(session, tokens, blank, sw.Elapsed.TotalMilliseconds, modelDir);
    }

    /// <summary>The 110M CTC export lives beside the given model directory. Null means
    /// it is not on disk.</summary>
    public static string? FindModelDir(string parakeetDir)
    {
        // Trimming the separator first makes a directory path ending in a slash yield its parent
        // rather than itself, so the 110M export is looked for as a sibling of the given
        // directory.
        var models = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(parakeetDir));
        if (models is null)
        {
            return null;
        }

        var dir = Path.Combine(models, "sherpa-onnx-nemo-parakeet_tdt_ctc_110m-en-36000-int8");
        return File.Exists(Path.Combine(dir, "model.int8.onnx"))
            && File.Exists(Path.Combine(dir, "tokens.txt"))
            ? dir
            : null;
    }

    /// <summary>
    /// One pass over the clip and one search per term.
    /// A term with no admitting path returns no hits rather than forcing one.
    /// </summary>
    public SpotOutcome Run(float[] samples, IReadOnlyList<string> terms, float boost = DefaultBoost,
        bool includeNearMisses = false)
    {
        // Under 1600 samples (0.1 s at 16 kHz) nothing is decoded, and an empty term list skips
        // the encoder entirely.
        if (samples.Length < 1600 || terms.Count == 0)
        {
            return new SpotOutcome("", Array.Empty<SpotHit>());
        }

        // Scales the caller's array in place before features are computed.
        Normalize(samples);
        var lp = LogProbs(samples);
        int T = lp.GetLength(0);

        // Cumulative best-path score, so a span's best-path score is O(1) to recover.
        var prefix = new float[T + 1];
        var greedy = new int[T];
        for (int t = 0; t < T; t++)
        {
            float best = float.NegativeInfinity;
            int argmax = blank;
            for (int v = 0; v <= blank; v++)
            {
                if (lp[t, v] > best)
                {
                    best = lp[t, v];
                    argmax = v;
                }
            }

            // prefix[t] is the sum of the per-frame maxima over frames 0..t-1, so frames a..b
            // score prefix[b + 1] - prefix[a].
            prefix[t + 1] = prefix[t] + best;
            greedy[t] = argmax;
        }

        var hits = new List<SpotHit>();
        foreach (var raw in terms)
        {
            var term = raw.Trim();
            if (term.Length == 0)
            {
                continue;
            }

            // Lattices are cached by trimmed term text with ordinal comparison, so case variants
            // compile separately.
            var lattice = lattices.GetOrAdd(term, t => KeywordLattice.Build(t, tokens));
            if (lattice.IsEmpty)
            {
                continue;
            }

            foreach (var r in lattice.Search(lp, prefix, blank, boost,
                MaxSpanFrames, includeNearMisses))
            {
                hits.Add(new SpotHit(term,
                    r.Start * SecondsPerFrame, (r.End + 1) * SecondsPerFrame,
                    r.Score, r.Margin, r.TokenCount, r.Pieces));
            }
        }

        // Hits from all terms are merged into one list in start-time order.
        hits.Sort((a, b) => a.Start.CompareTo(b.Start));
        return new SpotOutcome(GreedyText(greedy), hits);
    }

    private float[,] LogProbs(float[] samples)
    {
        var mel = MelFeatures.Compute(samples, out int frames);
        var input = new DenseTensor<float>(new[] { 1, 80, frames });
        for (int b = 0; b < 80; b++)
        {
            for (int t = 0; t < frames; t++)
            {
                input[0, b, t] = mel[b, t];
            }
        }

        var lengths = new DenseTensor<long>(new[] { 1 });
        lengths[0] = frames;

        using var results = session.Run(new[]
        {
            NamedOnnxValue.CreateFromTensor("audio_signal", input),
            NamedOnnxValue.CreateFromTensor("length", lengths),
        });
        // The logits are taken to be the first output with three dimensions, read as batch, frame
        // and vocabulary.
        var tensor = results.First(r => r.AsTensor<float>().Dimensions.Length == 3).AsTensor<float>();
        int T = tensor.Dimensions[1], vocab = tensor.Dimensions[2];
        // The search and the greedy decode index columns 0..blank, so any other width would
        // misalign tokens.
        if (vocab != blank + 1)
        {
            throw new InvalidOperationException($"CTC output vocab {vocab}, expected {blank + 1}");
        }

        var lp = new float[T, vocab];
        for (int t = 0; t < T; t++)
        {
            for (int v = 0; v < vocab; v++)
            {
                lp[t, v] = tensor[0, t, v];
            }
        }

        // An export is not trusted to emit log_softmax rows; if the first row does not sum to 1,
        // every row is re-normalized.
        double rowSum = 0;
        for (int v = 0; v < vocab; v++)
        {
            rowSum += Math.Exp(lp[0, v]);
        }

        // Only the first row is checked; a tolerance of 0.05 accepts rounding in a true
        // log_softmax export.
        if (Math.Abs(rowSum - 1.0) > 0.05)
        {
            for (int t = 0; t < T; t++)
            {
                float max = float.NegativeInfinity;
                for (int v = 0; v < vocab; v++)
                {
                    max = Math.Max(max, lp[t, v]);
                }

                double sum = 0;
                for (int v = 0; v < vocab; v++)
                {
                    sum += Math.Exp(lp[t, v] - max);
                }

                // Subtracting the maximum before exponentiating keeps Math.Exp from overflowing on
                // raw logits.
                var logZ = (float)(max + Math.Log(sum));
                for (int v = 0; v < vocab; v++)
                {
                    lp[t, v] -= logZ;
                }
            }
        }

        return lp;
    }

    private string GreedyText(int[] ids)
    {
        var sb = new System.Text.StringBuilder();
        var prev = blank;
        foreach (var id in ids)
        {
            // Standard CTC collapse: repeats of a token merge unless a blank separates them, so "a
            // a blank a" yields two a's.
            if (id != blank && id != prev)
            {
                sb.Append(pieceById[id]);
            }

            prev = id;
        }

        // U+2581 is the SentencePiece word-boundary mark and becomes a space.
        return sb.ToString().Replace('\u2581', ' ').Trim();
    }

    // RMS normalization with gain bounds; quiet clips are only ever amplified.
    private static void Normalize(float[] samples)
    {
        double sumSq = 0;
        float peak = 0;
        foreach (var s in samples)
        {
            sumSq += s * (double)s;
            var a = Math.Abs(s);
            if (a > peak)
            {
                peak = a;
            }
        }

        var rms = (float)Math.Sqrt(sumSq / samples.Length);
        // Near-silent clips are left alone rather than amplified up to the cap.
        if (rms < 1e-4f)
        {
            return;
        }

        // The target RMS is 0.1 and the gain is capped at 100, then lowered so the peak stays at
        // or under 0.95; a gain of 1 or less is dropped, so loud clips are never attenuated.
        var gain = Math.Min(0.1f / rms, 100f);
        if (peak * gain > 0.95f)
        {
            gain = 0.95f / peak;
        }

        if (gain <= 1f)
        {
            return;
        }

        for (int n = 0; n < samples.Length; n++)
        {
            samples[n] *= gain;
        }
    }

    private static (Dictionary<string, int> tokens, int blank) LoadTokens(string path)
    {
        var tokens = new Dictionary<string, int>(StringComparer.Ordinal);
        int blank = -1, maxId = -1;
        foreach (var line in File.ReadLines(path))
        {
            // The last space splits piece from id, so a piece containing spaces survives; a line
            // with no space or a leading space is skipped.
            var space = line.LastIndexOf(' ');
            if (space <= 0)
            {
                continue;
            }

            var piece = line[..space];
            var id = int.Parse(line[(space + 1)..]);
            maxId = Math.Max(maxId, id);
            if (piece == "<blk>")
            {
                blank = id;
            }
            else if (piece != "<unk>")
            {
                tokens[piece] = id;
            }
        }

        // Without a "<blk>" line the blank is assumed to be the id just past the largest listed
        // one, which makes it the last column of the model output.
        return (tokens, blank >= 0 ? blank : maxId + 1);
    }

    public void Dispose() => session.Dispose();
}
