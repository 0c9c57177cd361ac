using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fenvavik.Core;

/// <summary>
/// One line per dictation attempt, so a user report is a file rather than a
/// reconstruction.
///
/// What this never records: no audio and no feature vectors. Levels (dBFS only),
/// the target app and transcript text it does have: they go only to the local log
/// the user can read, edit or delete, and rotation keeps the log small.
/// </summary>
public sealed class DictationTraceEntry
{
    /// <summary>The trigger's slot at capture, e.g. "talk".</summary>
    public string Slot { get; init; } = "talk";

    /// <summary>
    /// Settable, unlike the rest, so Write can stamp the time when the caller left it unset.
    /// </summary>
    public DateTime At { get; set; }

    /// <summary>Where the audio came from.</summary>
    public string? Capture { get; init; }
    public double? HeldMs { get; init; }
    public double? AudioMs { get; init; }
    /// <summary>Press to dictation-thread pickup. Large values mean the app was still
    /// loading or busy with the previous dictation when the key went down.</summary>
    public double? QueueMs { get; init; }
    /// <summary>Press-to-capture, on the dictation thread. What the user feels after the
    /// key goes down before recording begins.</summary>
    public double? MicOpenMs { get; init; }
    /// <summary>Of <see cref="MicOpenMs"/>: how long the OS took to open the device.</summary>
    public double? MicDeviceMs { get; init; }
    /// <summary>Of <see cref="MicOpenMs"/>: the level step.</summary>
    public double? MicLevelMs { get; init; }
    public double? MicCreateMs { get; init; }
    public double? MicStartMs { get; init; }
    /// <summary>Recognition time.</summary>
    public double? DecodeMs { get; init; }
    /// <summary>Previous release to this release; context for slow decode and cold paging.</summary>
    public double? GapMs { get; init; }
    public double? PasteMs { get; init; }
    /// <summary>Press → text arrived: the latency that is actually felt.</summary>
    public double? FeltMs { get; init; }
    public double? Rtf { get; init; }
    /// <summary>Speech level, dBFS.</summary>
    public double? SpeechDb { get; init; }
    /// <summary>Noise level, dBFS.</summary>
    public double? NoiseDb { get; init; }
    public double? SnrDb { get; init; }
    public double? ZeroLeadMs { get; init; }
    public string? Spotter { get; init; }
    public int? Words { get; init; }
    public string Outcome { get; init; } = "";
    public string? App { get; init; }
    /// <summary>Raw decoder output.</summary>
    public string? Raw { get; init; }
    /// <summary>The dictated text.</summary>
    public string? Text { get; init; }
    public double? ModelLoadMs { get; init; }
}

/// <summary>
/// The local dictation log, rolled when it reaches a size cap. Written only when the
/// FENVAVIK_TRACE environment variable turns it on; each line is then also mirrored to
/// standard output. The log can carry transcript text, so it stays local, small and
/// deletable.
/// </summary>
public static class DictationTrace
{
    /// <summary>Size at which the live log is rolled over to the previous file.</summary>
    private const long MaxBytes = 4 * 1024 * 1024;

    /// <summary>
    /// Serializes rolling and appending across threads so a roll never happens mid-append.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>Compact camelCase lines; null values are left out.</summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static string FilePath => Storage.PathTo("dictations.jsonl");
    private static string PreviousPath => Storage.PathTo("dictations.prev.jsonl");

    /// <summary>On only when FENVAVIK_TRACE is "on", "1" or "true".</summary>
    public static bool IsEnabled =>
        Environment.GetEnvironmentVariable("FENVAVIK_TRACE")?.ToLowerInvariant() switch
        {
            "off" or "0" or "false" => false,
            "on" or "1" or "true" => true,
            _ => false,
        };

    public static void Write(DictationTraceEntry entry)
    {
        if (!IsEnabled) return;
        if (entry.At == default) entry.At = DateTime.Now;
        // The console line is written even if the file write later fails; a console failure never
        // blocks the file.
        try { Console.WriteLine(Describe(entry)); }     // only when FENVAVIK_TRACE is on
        catch { }
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Storage.Dir);
                // Rolling before appending means the live file can exceed MaxBytes by one line,
                // and at most two files ever exist.
                Roll();
                File.AppendAllText(FilePath, JsonSerializer.Serialize(entry, Options) + Environment.NewLine);
            }
        }
        catch { }
    }

    /// <summary>
    /// Every recorded line, oldest first, across the rolled file and the live one.
    ///
    /// Lines the writer left half-flushed when the app was killed are skipped, not
    /// fatal: the log must never be the reason a page fails to open.
    /// </summary>
    public static IReadOnlyList<DictationTraceEntry> ReadAll()
    {
        var lines = new List<DictationTraceEntry>();
        // Previous file first so the combined list stays in chronological order.
        foreach (var path in new[] { PreviousPath, FilePath })
        {
            if (!File.Exists(path)) continue;
            foreach (var raw in ReadLinesSafely(path))
            {
                if (raw.Length == 0) continue;
                // A line that parses to JSON null is skipped along with malformed ones.
                try { if (JsonSerializer.Deserialize<DictationTraceEntry>(raw, Options) is { } e) lines.Add(e); }
                catch (JsonException) { }
            }
        }
        return lines;
    }

    private static IEnumerable<string> ReadLinesSafely(string path)
    {
        // The writer may be mid-flush: a plain File.ReadAllLines can throw on the share
        // mode. ReadWrite sharing lets even a locked file read, at worst clipping one
        // line that the JSON parse then rejects.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // Enumeration is lazy; the file stays open until the caller finishes iterating.
        using var reader = new StreamReader(stream);
        string? line;
        while ((line = reader.ReadLine()) is not null) yield return line;
    }

    private static void Roll()
    {
        var info = new FileInfo(FilePath);
        if (!info.Exists || info.Length < MaxBytes) return;
        // Overwriting discards the older rolled file, so total log size stays near twice MaxBytes.
        File.Move(FilePath, PreviousPath, overwrite: true);
    }

    /// <summary>
    /// A human-readable summary of one entry, with hint lines for slow or suspect captures.
    /// </summary>
    public static string Describe(DictationTraceEntry e)
    {
        var p = new List<string>();
        if (e.ModelLoadMs is { } load) p.Add($"loaded in {load / 1000:F1}s");
        if (e.HeldMs is { } held) p.Add($"spoke {held / 1000:F1}s");
        if (e.AudioMs is { } audio) p.Add($"audio {audio / 1000:F1}s");
        if (e.MicOpenMs is { } mic) p.Add($"mic +{mic:F0}ms");
        // Idle gaps are only shown past a minute; 150000 ms prints as "idle 3m" (F0 rounds 2.5).
        if (e.GapMs is { } gap && gap > 60_000) p.Add($"idle {gap / 60_000:F0}m");
        if (e.DecodeMs is { } decode) p.Add($"decode {decode:F0}ms" + (e.Rtf is { } rtf ? $" ({rtf:F2}×)" : ""));
        if (e.PasteMs is { } paste) p.Add($"paste {paste:F0}ms");
        if (e.FeltMs is { } felt) p.Add($"felt {felt:F0}ms");
        if (e.SnrDb is { } snr && e.SpeechDb is { } speech) p.Add($"{speech:F0} dBFS / {snr:F0} dB SNR");
        if (e.Words is { } words) p.Add($"{words}w");
        // Spotter results starting with "hit" are the expected case and left out to keep lines
        // short.
        if (e.Spotter is { Length: > 0 } spotter && !spotter.StartsWith("hit")) p.Add($"spotter:{spotter}");
        if (e.App is { Length: > 0 } app) p.Add($"→ {app}");

        var head = $"{e.At:HH:mm:ss}  {e.Slot,-5} {e.Outcome,-12} {string.Join("  ", p)}";
        // A null QueueMs fails the pattern, so no hint is printed.
        if (e.QueueMs is > 250) head += $"{Environment.NewLine}          ↳ press waited {e.QueueMs:F0} ms for the dictation thread — the app was still loading, or busy with the previous dictation";
        // Queue time is subtracted so only the mic's own share is judged; e.g. MicOpenMs 700 with
        // QueueMs 250 gives 450, over the 400 ms threshold. A null MicOpenMs yields null and skips
        // the hint.
        if (e.MicOpenMs - (e.QueueMs ?? 0) is { } micOpen && micOpen > 400 && e.MicStartMs is not null)
            head += $"{Environment.NewLine}          ↳ mic open: device {e.MicDeviceMs:F0} · level {e.MicLevelMs:F0} · " +
                    $"create {e.MicCreateMs:F0} · start {e.MicStartMs:F0} ms";
        // Zeros covering all but the last 50 ms of audio count as the whole capture, e.g. 1960 ms
        // of zeros in 2000 ms of audio.
        if (e.ZeroLeadMs is { } zeroLead && zeroLead > 20)
            head += $"{Environment.NewLine}          ↳ " + (e.AudioMs is { } capture && zeroLead >= capture - 50
                ? "the entire capture is digital zeros — the device never delivered audio"
                : $"first {zeroLead:F0} ms of the capture are digital zeros — device warm-up");
        // An Rtf above 1 means decoding took longer than the audio; a missing gap is read as the
        // first decode since launch.
        if (e.Rtf is > 1.0 && e.DecodeMs is not null) head += e.GapMs is null
            ? $"{Environment.NewLine}          ↳ cold decode — first since launch"
            : e.GapMs > 60_000 ? $"{Environment.NewLine}          ↳ cold decode — first in {e.GapMs / 60_000:F0} min, the model likely paged out" : "";
        // Below -75 dBFS the speech level is treated as silence, so any text is flagged.
        if (e.SpeechDb is < -75 && e.Text is { Length: > 0 })
            head += $"{Environment.NewLine}          ↳ nothing audible in this capture — the text below is a hallucination";

        return e.Text is { Length: > 0 }
            ? head + $"{Environment.NewLine}          \"{Shorten(e.Text, 96)}\""
            : head;
    }

    /// <summary>
    /// The text on one line, cut to at most <paramref name="max"/> characters.
    /// </summary>
    private static string Shorten(string s, int max)
    {
        // A CR/LF pair inside a dictation would print as two lines and break the
        // one-line-per-dictation shape this log is read by.
        var collapsed = s.ReplaceLineEndings(" ");
        // Cutting to max - 1 leaves room for the ellipsis, so a 200-character text becomes 95
        // characters plus "…", 96 in all.
        return collapsed.Length <= max ? collapsed : string.Concat(collapsed.AsSpan(0, max - 1), "…");
    }
}
