/*
 * Turns 16 kHz mono samples into an 80-row log-mel matrix with one column per 10 ms hop. Compute
 * preemphasises and reflect-pads the input, windows each 512-sample frame with the static Hann
 * table, runs the in-place Fft, folds the power spectrum through the precomputed mel rows, takes
 * logs and finally standardises each row. The window and mel bank are built once in static
 * initialisers and only read afterwards, and Compute keeps all its working buffers local.
 */
using System;
using System.Collections.Generic;

namespace Fenvavik.Spotter;

/// <summary>
/// Log-mel filterbank features: preemphasis 0.97, reflect padding of half an FFT frame on
/// each side, a 25 ms periodic Hann window centred in a 512-point frame, 10 ms frame shift,
/// 512-point power spectrum, 80 Slaney mel triangles from 0 Hz to Nyquist and a
/// log(x + 2^-24) floor. Each mel bin is then standardised over the frames of the input.
/// </summary>
internal static class MelFeatures
{
    public const int SampleRate = 16000;
    private const int NFft = 512, Win = 400, Hop = 160, NMels = 80, Half = NFft / 2;
    /// <summary>
    /// Each row holds only the contiguous bin range where its triangle is positive, so the
    /// per-frame sum skips the zero bins.
    /// </summary>
    private static readonly MelRow[] MelBank = SlaneyMelBank(SampleRate, NFft, NMels, 0f, SampleRate / 2f);
    private static readonly float[] Window = BuildWindow();

    /// <summary>(NMels, frames) feature matrix, row-major.</summary>
    public static float[,] Compute(float[] x, out int frames)
    {
        var pre = new float[x.Length];
        // The first sample has no predecessor, so it is copied unchanged; the input must hold at
        // least one sample.
        pre[0] = x[0];
        for (int n = 1; n < x.Length; n++) pre[n] = x[n] - 0.97f * x[n - 1];
        // Reflect padding of half an FFT frame on each side.
        var padded = new float[pre.Length + NFft];
        for (int i = 0; i < padded.Length; i++)
        {
            int j = i - Half;
            // Mirroring excludes the edge sample: j = -1 reads pre[1] and j = Length reads
            // pre[Length - 2]. The clamp keeps very short inputs, where the mirror overshoots,
            // inside the array.
            if (j < 0) j = -j; else if (j >= pre.Length) j = 2 * pre.Length - 2 - j;
            padded[i] = pre[Math.Clamp(j, 0, pre.Length - 1)];
        }

        // Frame f starts at f * Hop in the padded buffer, so its centre falls on input sample f *
        // Hop; one second (16000 samples) gives 1 + 100 = 101 frames.
        frames = 1 + pre.Length / Hop;
        var feats = new float[NMels, frames];
        var re = new double[NFft]; var im = new double[NFft]; var power = new double[Half + 1];
        for (int f = 0; f < frames; f++)
        {
            // The buffers are reused across frames, so im must be zeroed for each one.
            for (int n = 0; n < NFft; n++) { re[n] = padded[f * Hop + n] * Window[n]; im[n] = 0; }
            Fft(re, im);
            // Only bins 0..256 are kept because a real frame's spectrum mirrors above Nyquist; bin
            // k lies at k * 31.25 Hz.
            for (int k = 0; k <= Half; k++) power[k] = re[k] * re[k] + im[k] * im[k];
            for (int m = 0; m < NMels; m++)
            {
                double e = 0; var (start, _, w) = MelBank[m];
                for (int k = start; k < start + w.Length; k++) e += w[k - start] * power[k];
                // The 2^-24 floor keeps the log finite for silent frames and for rows with no
                // bins.
                feats[m, f] = (float)Math.Log(e + Math.Pow(2, -24));
            }
        }
        for (int m = 0; m < NMels; m++)
        {
            double mean = 0;
            for (int f = 0; f < frames; f++) mean += feats[m, f];
            mean /= frames;
            double sq = 0;
            for (int f = 0; f < frames; f++) sq += (feats[m, f] - mean) * (feats[m, f] - mean);
            // Divides by frames - 1; with a single frame the divisor is 1 and every value becomes
            // 0. The 1e-5 term avoids division by zero on constant rows.
            double std = Math.Sqrt(sq / Math.Max(1, frames - 1)) + 1e-5;
            for (int f = 0; f < frames; f++) feats[m, f] = (float)((feats[m, f] - mean) / std);
        }
        return feats;
    }

    // Periodic Hann over 400 samples, centred in the 512-point frame.
    private static float[] BuildWindow()
    {
        var w = new float[NFft];
        // The 400 nonzero taps occupy positions 56..455; dividing by Win rather than Win - 1 makes
        // the window periodic.
        for (int n = 0; n < Win; n++) w[(NFft - Win) / 2 + n] =
            0.5f - 0.5f * (float)Math.Cos(2 * Math.PI * n / Win);
        return w;
    }

    /// <summary>
    /// Weights[i] applies to bin First + i; an empty row has First 0, Last -1 and no weights.
    /// </summary>
    private readonly record struct MelRow(int First, int Last, float[] Weights);

    private static MelRow[] SlaneyMelBank(int sr, int nFft, int nMels, float fMin, float fMax)
    {
        // Linear below 1000 Hz, which maps to 15 mel, and logarithmic above, at 27 mel per factor
        // of 6.4.
        static double HzToMel(double hz) =>
            hz < 1000 ? hz * 3.0 / 200.0 : 15.0 + Math.Log(hz / 1000.0) / Math.Log(6.4) * 27.0;
        static double MelToHz(double mel) =>
            mel < 15 ? mel * 200.0 / 3.0 : 1000.0 * Math.Exp(Math.Log(6.4) / 27.0 * (mel - 15.0));
        var edges = new double[nMels + 2];
        double melLo = HzToMel(fMin), melHi = HzToMel(fMax);
        // The nMels + 2 edges are evenly spaced in mel; row m uses edges m, m + 1 and m + 2 as its
        // lower, peak and upper frequency.
        for (int i = 0; i < edges.Length; i++) edges[i] = MelToHz(melLo + (melHi - melLo) * i / (nMels + 1));
        int freqBins = nFft / 2 + 1;
        var rows = new MelRow[nMels];
        for (int m = 0; m < nMels; m++)
        {
            double lo = edges[m], ce = edges[m + 1], hi = edges[m + 2];
            // Scaling by 2 / width gives every triangle unit area, so wide high-frequency rows do
            // not dominate.
            double scale = 2.0 / (hi - lo); // Slaney area normalisation
            var weights = new List<float>();
            int first = -1;
            for (int k = 0; k < freqBins; k++)
            {
                double f = k * (double)sr / nFft;
                // The triangle is the lower of its rising and falling ramps; it is positive
                // only between its lower and upper edge.
                double w = Math.Min((f - lo) / (ce - lo), (hi - f) / (hi - ce));
                if (w > 0) { if (first < 0) first = k; weights.Add((float)(w * scale)); }
                else if (first >= 0) break;
            }
            rows[m] = first < 0 ? new MelRow(0, -1, Array.Empty<float>()) : new MelRow(first, first + weights.Count - 1, weights.ToArray());
        }
        return rows;
    }

    /// <summary>
    /// In-place iterative radix-2 forward FFT; the length must be a power of two.
    /// </summary>
    private static void Fft(double[] re, double[] im)
    {
        int n = re.Length;
        for (int i = 1, j = 0; i < n; i++)
        {
            // j is i with its bits reversed: for n = 8, i = 3 gives j = 6. Swapping only when i <
            // j swaps each pair once.
            int bit = n >> 1; for (; (j & bit) != 0; bit >>= 1) j ^= bit; j ^= bit;
            if (i < j) { (re[i], re[j]) = (re[j], re[i]); (im[i], im[j]) = (im[j], im[i]); }
        }
        for (int len = 2; len <= n; len <<= 1)
        {
            // Each stage combines butterflies of size len using the twiddle e^(-2πi/len), which is
            // advanced by complex multiplication after each k.
            double ang = -2 * Math.PI / len, wr = Math.Cos(ang), wi = Math.Sin(ang);
            for (int i = 0; i < n; i += len)
            {
                double cr = 1, ci = 0;
                for (int k = 0; k < len / 2; k++)
                {
                    double ur = re[i + k], ui = im[i + k];
                    double vr = re[i + k + len / 2] * cr - im[i + k + len / 2] * ci;
                    double vi = re[i + k + len / 2] * ci + im[i + k + len / 2] * cr;
                    re[i + k] = ur + vr; im[i + k] = ui + vi;
                    re[i + k + len / 2] = ur - vr; im[i + k + len / 2] = ui - vi;
                    (cr, ci) = (cr * wr - ci * wi, cr * wi + ci * wr);
                }
            }
        }
    }
}
