using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Fenvavik.Platform;

/// <summary>
/// Captures the microphone between the key going down and the key coming up,
/// and hands back 16kHz mono float32 — the shape transcription expects, with no
/// resample on the far side.
/// </summary>
public sealed class Recorder : IDisposable
{
    private const int SampleRate = 16000;

    private readonly object gate = new();
    /// <summary>
    /// Sized for about 30 seconds at 16 kHz so a typical take grows the list without reallocating;
    /// a device running faster fills it sooner.
    /// </summary>
    private readonly List<float> samples = new(SampleRate * 30);

    private IWaveIn? capture;
    private WaveFormat? captureFormat;
    private ManualResetEventSlim? stopped;
    private bool collecting, monitoring;

    // Level is published at ~33Hz; the meter needs no more than that.
    private const int LevelIntervalMs = 30;
    private double pendingEnergy;
    private int pendingFrames;

    /// <summary>RMS level of the incoming audio, normalised to 0–1 over -50 to -10 dBFS.</summary>
    public event Action<float>? LevelChanged;

    // Recorder is the single owner of this endpoint, and ownership is serial:
    // Stop (or Monitor) must finish closing the capture before the next gesture's
    // Start opens one.
    private readonly object deviceGate = new();

    /// <summary>
    /// The capture endpoint's id. Null, or an id that no longer resolves, records
    /// on the default device.
    /// </summary>
    public string? DeviceId { get; set; }

    /// <summary>
    /// Opens a voice-processing capture when one is available;
    /// VoiceProcessingActive tells whether the last open got one.
    /// </summary>
    public bool VoiceProcessing { get; set; }
    public bool RaiseInputLevel { get; set; }
    public bool VoiceProcessingActive { get; private set; }

    /// <summary>Milliseconds from the key going down to the capture running.</summary>
    public double StartLatencyMs { get; private set; }

    /// <summary>
    /// True while monitoring too, not only during a take.
    /// </summary>
    public bool IsRecording => capture is not null;

    private void Open(string? deviceId, bool collect)
    {
        var capture = OpenCapture(deviceId);

        // Reset before the capture starts, so no callback from this capture sees the previous
        // open's flag or a half-filled level window.
        collecting = collect;
        pendingEnergy = 0;
        pendingFrames = 0;
        var done = new ManualResetEventSlim();
        stopped = done;

        // Sample format travels with the capture, taken before success becomes
        // observable, so any callback still alive reads a valid format.
        captureFormat = capture.WaveFormat;
        capture.DataAvailable += OnData;
        // Captures the local event rather than the field, so a late stop from this capture cannot
        // signal a later open's event.
        capture.RecordingStopped += (_, _) => done.Set();
        this.capture = capture;

        var sw = Stopwatch.StartNew();
        capture.StartRecording();
        // Start latency is the time for StartRecording alone; the device, level and create stages
        // were recorded by OpenCapture.
        LastOpen = new OpenTiming(openDeviceMs, openLevelMs, openCreateMs, sw.Elapsed.TotalMilliseconds);
    }

    /// <summary>How long this instance's last open took, stage by stage.</summary>
    public readonly record struct OpenTiming(double DeviceMs, double LevelMs, double CreateMs, double StartMs);

    /// <summary>What the last open cost, stage by stage.</summary>
    public OpenTiming LastOpen { get; private set; }

    private double openDeviceMs, openLevelMs, openCreateMs;

    /// <summary>
    /// Opens the capture for a take, taking the endpoint over from monitoring if
    /// needed; a capture already running is left alone.
    /// </summary>
    public void Start(long keyDownStamp)
    {
        lock (deviceGate)
        {
            // Monitoring holds the endpoint too; the take takes it over.
            if (monitoring)
                Close();

            // A second key-down during a take, or an autorepeat, keeps the current recording and
            // its samples.
            if (capture is not null)
                return;

            // Cleared under the data lock, since a callback from a capture that is still closing
            // may still be appending.
            lock (gate) samples.Clear();
            Open(DeviceId, collect: true);
            // Measured from the hook's timestamp, so it includes queueing as well as the open.
            StartLatencyMs = Clock.MsSince(keyDownStamp);
        }
    }

    /// <summary>
    /// Opens the microphone for the level meter only, without collecting. A
    /// capture already running (a take in progress) counts as success; an open
    /// that fails is closed again and answers false.
    /// </summary>
    public bool Monitor(string deviceId)
    {
        lock (deviceGate)
        {
            if (capture is not null)
                return true;

            try
            {
                Open(deviceId, collect: false);
                monitoring = true;
                return true;
            }
            catch
            {
                // Open may have failed after the capture was stored, so Close releases whatever
                // got that far; if it failed earlier, Close does nothing.
                Close();
                return false;
            }
        }
    }

    public void StopMonitor()
    {
        lock (deviceGate)
        {
            if (monitoring)
                Close();
        }
    }

    private void Close()
    {
        if (capture is not { } c)
            return;

        // Cleared first, so IsRecording reads false and a repeated Close returns early even if
        // stopping throws.
        capture = null;
        monitoring = false;

        // The wait for RecordingStopped is bounded so a wedged device cannot hang
        // shutdown.
        c.StopRecording();
        stopped?.Wait(TimeSpan.FromSeconds(2));
        // Detached only after the bounded wait, so final buffers delivered during the stop are
        // still collected.
        c.DataAvailable -= OnData;
        c.Dispose();
        stopped?.Dispose();
        stopped = null;
    }

    /// <summary>
    /// Handles interleaved float and 16-bit PCM captures, averaging channels to
    /// mono.
    /// </summary>
    private void OnData(object? sender, WaveInEventArgs e)
    {
        // Read once per callback, so the whole buffer is decoded with one format even if another
        // thread changes the field.
        var format = captureFormat!;
        var channels = format.Channels;

        double energy = 0;
        var frames = 0;

        lock (gate)
        {
            if (format.Encoding == WaveFormatEncoding.IeeeFloat)
            {
                var frameSize = sizeof(float) * channels;
                // A trailing partial frame is dropped rather than read past BytesRecorded.
                for (var i = 0; i + frameSize <= e.BytesRecorded; i += frameSize)
                {
                    float mono = 0;
                    for (var ch = 0; ch < channels; ch++)
                        mono += BitConverter.ToSingle(e.Buffer, i + sizeof(float) * ch);

                    mono /= channels;
                    if (collecting) samples.Add(mono);

                    energy += mono * mono;
                    frames++;
                }
            }
            else
            {
                var frameSize = sizeof(short) * channels;
                for (var i = 0; i + frameSize <= e.BytesRecorded; i += frameSize)
                {
                    float mono = 0;
                    for (var ch = 0; ch < channels; ch++)
                        mono += BitConverter.ToInt16(e.Buffer, i + sizeof(short) * ch) / 32768f;

                    mono /= channels;
                    if (collecting) samples.Add(mono);

                    energy += mono * mono;
                    frames++;
                }
            }
        }

        PublishLevel(energy, frames, format.SampleRate);
    }

    /// <summary>
    /// Energy is pooled into 30ms windows rather than published per capture
    /// callback: a microphone can deliver millisecond-scale bursts, and a
    /// publication per burst would hand the meter bursts instead of audio.
    /// </summary>
    private void PublishLevel(double energy, int frames, int sampleRate)
    {
        if (LevelChanged is null || frames == 0)
            return;

        pendingEnergy += energy;
        pendingFrames += frames;
        // At 48 kHz the window is 48000 × 30 / 1000 = 1440 frames; smaller callbacks accumulate
        // until that is reached.
        if (pendingFrames < sampleRate * LevelIntervalMs / 1000)
            return;

        var rms = Math.Sqrt(pendingEnergy / pendingFrames);
        pendingEnergy = 0;
        pendingFrames = 0;

        // The floor of 1e-7 gives -140 dB for silence instead of negative infinity. Mapping: -50
        // dB → 0, -30 dB → 0.5, -10 dB and above → 1.
        var db = 20 * Math.Log10(Math.Max(rms, 1e-7));
        LevelChanged?.Invoke((float)Math.Clamp((db + 50) / 40, 0, 1));
    }

    /// <summary>Captured samples as 16kHz mono, resampled on close if the device is not.</summary>
    public float[] Stop()
    {
        float[] captured;
        int rate;

        lock (deviceGate)
        {
            // A monitoring capture never collects, so a Stop without a take behind
            // it must not tear the selector's capture down for nothing.
            if (capture is null || !collecting)
                return [];

            // Read before Close, while the capture's format is still the one the samples were
            // taken in.
            rate = captureFormat!.SampleRate;

            Close();

            lock (gate)
                captured = samples.ToArray();
        }

        if (rate == SampleRate)
            return captured;

        // The proper resampler with anti-aliasing.
        var resampler = new WdlResamplingSampleProvider(new BufferProvider(captured, rate), SampleRate);
        // Only the duration is known before resampling, so the reserve is a
        // duration estimate.
        var output = new List<float>((int)(captured.Length * (long)SampleRate / rate) + 1);
        var buffer = new float[SampleRate];
        int n;
        while ((n = resampler.Read(buffer, 0, buffer.Length)) > 0)
            output.AddRange(buffer.Take(n));

        return output.ToArray();
    }

    /// <summary>
    /// Resolves the endpoint (falling back to the default capture device),
    /// optionally raises its input level, and opens either a voice-processing
    /// capture or a WasapiCapture, timing each stage.
    /// </summary>
    private IWaveIn OpenCapture(string? deviceId)
    {
        var sw = Stopwatch.StartNew();

        using var enumerator = new MMDeviceEnumerator();
        MMDevice? device = null;
        if (deviceId is not null)
        {
            try
            {
                var d = enumerator.GetDevice(deviceId);

                // Only an active endpoint takes the capture; a stale id falls back
                // to the default below.
                if (d is not null && d.State == DeviceState.Active)
                    device = d;
                else
                    d?.Dispose();
            }
            catch
            {
                // Not found — the default below, not the end.
            }
        }

        // A missing or inactive id falls back to the console-role default; if no capture device
        // exists at all, this throws to the caller.
        device ??= enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
        openDeviceMs = sw.Elapsed.TotalMilliseconds;
        sw.Restart();

        // A microphone left turned down records silence.
        if (RaiseInputLevel)
            InputLevel.RaiseToFull(device);
        openLevelMs = sw.Elapsed.TotalMilliseconds;
        sw.Restart();

        // Reset before trying, so a failed or plain open never reports voice processing from an
        // earlier one.
        VoiceProcessingActive = false;
        try
        {
            if (VoiceProcessing)
            {
                var voice = VoiceCapture.TryOpen(device.ID);
                if (voice is not null)
                {
                    VoiceProcessingActive = true;
                    return voice;
                }
            }

            // When voice processing is off or unavailable, the plain WASAPI capture is used, and
            // its shared-mode format is often not 16 kHz, which leads to resampling in Stop.
            return new WasapiCapture(device);
        }
        finally
        {
            // In finally, so the create time is recorded on the early voice return and on a throw.
            openCreateMs = sw.Elapsed.TotalMilliseconds;
        }
    }

    /// <summary>
    /// For the device picker: the endpoint id opens exactly the chosen
    /// microphone — not a name, which two devices can share.
    /// </summary>
    public readonly record struct InputDevice(string Id, string Name);

    public static IReadOnlyList<InputDevice> InputDevices()
    {
        using var enumerator = new MMDeviceEnumerator();
        var devices = new List<InputDevice>();

        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            using (device)
                devices.Add(new InputDevice(device.ID, device.FriendlyName));

        return devices;
    }

    /// <summary>
    /// Whether there is anything to record from, cheap enough to re-evaluate on
    /// every device-change notification.
    /// </summary>
    public static bool HasInputDevice
    {
        get
        {
            using var enumerator = new MMDeviceEnumerator();

            return enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active).Count > 0;
        }
    }

    /// <summary>
    /// Reads a recording as 16kHz mono. The channel count is whatever the file
    /// holds, so stereo is folded to mono rather than assumed.
    /// </summary>
    public static float[] ReadWav(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("no such file: " + path);

        using var reader = new WaveFileReader(path);

        ISampleProvider provider = reader.ToSampleProvider();
        // A mono file passes unchanged; more than two channels is refused, not downmixed.
        if (provider.WaveFormat.Channels == 2)
            provider = new StereoToMonoSampleProvider(provider);
        else if (provider.WaveFormat.Channels > 2)
            throw new InvalidOperationException($"{path} has {provider.WaveFormat.Channels} channels; need mono or stereo");

        if (provider.WaveFormat.SampleRate != SampleRate)
            provider = new WdlResamplingSampleProvider(provider, SampleRate);

        var samples = new List<float>(160000);
        var buffer = new float[SampleRate];
        int n;
        while ((n = provider.Read(buffer, 0, buffer.Length)) > 0)
            samples.AddRange(buffer.Take(n));

        return samples.ToArray();
    }

    public static void DumpWav(string path, float[] samples)
    {
        // Creates the parent folder if needed; a bare file name lands in the current folder.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Written as 16-bit PCM at 16 kHz mono, so the samples are assumed to already be at that
        // rate.
        using var writer = new WaveFileWriter(path, new WaveFormat(SampleRate, 16, 1));
        writer.WriteSamples(samples, 0, samples.Length);
    }

    public void Dispose()
    {
        lock (deviceGate)
            Close();
    }

    private sealed class BufferProvider(float[] buffer, int sampleRate) : ISampleProvider
    {
        private int position = 0;

        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 1);

        public int Read(float[] output, int offset, int count)
        {
            // Returns 0 once the buffer is exhausted, which ends the resampler's read loop.
            var n = Math.Min(count, buffer.Length - position);
            Array.Copy(buffer, position, output, offset, n);
            position += n;
            return n;
        }
    }
}
