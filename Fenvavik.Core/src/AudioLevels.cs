using System;
using System.Linq;

namespace Fenvavik.Core;

/// <summary>
/// The level report for one recording.
/// Mirrors Fenvavik.Mac's FenvavikCore/AudioLevels.swift LevelReport.
/// </summary>
public readonly record struct LevelReport(
    double LevelDb, double NoiseDb, double SpeechDb, float SpeechRms, bool HasSpeech)
{
    /// <summary>
    /// How much clearer the speech is than what was around it.
    /// </summary>
    public double SnrDb => SpeechDb - NoiseDb;
}

/// <summary>
/// Turns recorded samples into the numbers that decide whether a recording
/// holds speech, measured over 100 ms frames of 16 kHz audio.
///
/// Mirrors Fenvavik.Mac's FenvavikCore/AudioLevels.swift.
/// </summary>
public static class AudioLevels
{
    private const int FrameMs = 100;
    private const double SpeechOverNoiseDb = 8; // speech sits this far above the noise
    private const double SilenceFloor = 0.0001; // rms below this holds no speech at all

    /// <summary>
    /// Levels for a finished recording. On an empty one this returns HasSpeech
    /// == false rather than throwing.
    /// </summary>
    /// <remarks>
    /// The noise rms is the mean of the quietest quarter of the frames. Frames
    /// at or above the noise plus <see cref="SpeechOverNoiseDb"/> count as speech.
    /// </remarks>
    public static LevelReport Measure(float[] samples)
    {
        if (samples.Length == 0)
        {
            // -120 dB is the silent level reported for an empty recording; Db(0) would give -240
            // because of the 1e-12 guard.
            return new LevelReport(-120, -120, -120, 0, HasSpeech: false);
        }

        // One square per sample, then means of the windows below.
        double totalSquare = 0;
        foreach (var s in samples) totalSquare += (double)s * s;
        double recordingRms = Math.Sqrt(totalSquare / samples.Length);

        // 1600 samples per frame; this assumes 16 kHz input and does not inspect the real sample
        // rate.
        int frameSize = Audio.SampleRate * FrameMs / 1000;
        var frameRms = new System.Collections.Generic.List<double>(samples.Length / frameSize + 1);
        // A trailing partial frame is dropped, so 3900 samples give two frames and 700 samples are
        // ignored here.
        for (int start = 0; start + frameSize <= samples.Length; start += frameSize)
        {
            double sq = 0;
            for (int i = start; i < start + frameSize; i++) sq += (double)samples[i] * samples[i];
            frameRms.Add(Math.Sqrt(sq / frameSize));
        }

        // Fewer than 1600 samples produce no whole frame.
        if (frameRms.Count == 0)
        {
            // Under a hundred milliseconds of sound can't be windowed, so the
            // whole recording's level stands in for every figure.
            return new LevelReport(Db(recordingRms), Db(recordingRms), Db(recordingRms),
                                   (float)recordingRms, HasSpeech: recordingRms >= SilenceFloor);
        }

        var quiet = new System.Collections.Generic.List<double>(frameRms);
        quiet.Sort();
        // Quietest quarter, with at least one frame: 7 frames use the quietest 1, and 40 frames
        // use the quietest 10.
        double noiseRms = quiet.Take(Math.Max(1, quiet.Count / 4)).Average();

        // Frames this far above the noise count as speech.
        double threshold = noiseRms * Math.Pow(10, SpeechOverNoiseDb / 20);
        double speechTotal = 0;
        int speechCount = 0;
        foreach (var r in frameRms)
        {
            // Sums squares so speechRms is a true rms over the speech frames, not a mean of frame
            // levels.
            if (r >= threshold) { speechTotal += r * r; speechCount++; }
        }

        if (speechCount == 0)
        {
            // Without a loud frame, speech falls back to the overall level and SNR then reads
            // LevelDb minus NoiseDb.
            return new LevelReport(Db(recordingRms), Db(noiseRms), Db(recordingRms),
                                   (float)recordingRms, HasSpeech: recordingRms >= SilenceFloor);
        }

        double speechRms = Math.Sqrt(speechTotal / speechCount);
        return new LevelReport(Db(recordingRms), Db(noiseRms), Db(speechRms),
                               (float)speechRms, HasSpeech: speechRms >= SilenceFloor);
    }

    /// <summary>
    /// The 1e-12 offset keeps Log10 off zero, so pure silence is -240 dB rather than -infinity.
    /// </summary>
    public static double Db(double amplitude) => 20 * Math.Log10(amplitude + 1e-12);
}
