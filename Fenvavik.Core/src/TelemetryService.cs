/*
 * Collects dictation counters in a State guarded by a lock and persists it as JSON in the secret
 * store. It then posts those counters in capped chunks to the heartbeat endpoint, together with
 * the install id, app and OS version and the sign-in flag. The Note methods change counters and
 * then save, and all but NoteBlocked also flush. Flush runs one loop at a time on the thread pool,
 * taking a chunk, sending it, and on failure giving it back and stopping. A successful heartbeat
 * can carry trial_words, which is handed to ClientConfig.Apply. Setting FENVAVIK_TELEMETRY to off,
 * 0 or false turns every public entry point into a no-op.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fenvavik.Core;

/// Anonymous usage telemetry: counts, durations and build facts only —
/// never what was said, where it was typed, a device name, a file path, or
/// keystrokes.
///
/// Each send is clamped to the backend limits: words 5000, dictations 5000,
/// spoken_seconds 86400, empty_results 5000, *_failures 5000, blocked 5000,
/// walkthrough_step 50.
public sealed class TelemetryService
{
    /// <summary>
    /// Counters pending since the last chunk taken; WalkthroughStep is a high-water mark that Take
    /// never resets, and LastPing is the time of the last successful send.
    /// </summary>
    private sealed class State
    {
        public int Words { get; set; }
        public int Dictations { get; set; }
        public int Seconds { get; set; }
        public int Empty { get; set; }
        public int MicFailures { get; set; }
        public int ModelFailures { get; set; }
        public int Blocked { get; set; }
        public int WalkthroughStep { get; set; }
        public DateTimeOffset? LastPing { get; set; }
    }

    private const string StateKey = "telemetry";
    private const string Platform = "windows";
    private const string Mode = "on_device";
    private const int MaxWords = 5000;
    private const int MaxSeconds = 86_400;
    private const int MaxCount = 5000;
    private const int MaxStep = 50;
    private static readonly TimeSpan AliveInterval = TimeSpan.FromHours(1);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly ISecretStore store;
    private readonly AccountManager account;
    private readonly ClientConfig clientConfig;
    private readonly string installId;
    private readonly string appVersion;
    private readonly SupabaseAccountBackend.Config config;
    /// <summary>
    /// gate guards state and is never held across an await; flushGate lets only one send loop run
    /// at a time.
    /// </summary>
    private readonly object gate = new();
    private readonly SemaphoreSlim flushGate = new(1, 1);
    private State state = new();

    public TelemetryService(
        ISecretStore store,
        AccountManager account,
        ClientConfig clientConfig,
        string appVersion,
        SupabaseAccountBackend.Config? config = null)
    {
        this.store = store;
        this.account = account;
        this.clientConfig = clientConfig;
        this.appVersion = appVersion;
        this.config = config ?? SupabaseAccountBackend.Config.Production;
        installId = InstallIdentity.Current(store);
        var saved = store.Read(StateKey);
        if (saved != null)
        {
            // Saved JSON that cannot be read leaves a zeroed State, so its pending counts are
            // dropped.
            try { state = JsonSerializer.Deserialize<State>(saved) ?? new State(); }
            catch (JsonException) { }
        }
    }

    public static bool IsEnabled
    {
        get
        {
            // The value is lower-cased, so "OFF" also disables; unset or unrecognized values leave
            // telemetry enabled.
            switch (Environment.GetEnvironmentVariable("FENVAVIK_TELEMETRY")?.ToLowerInvariant())
            {
                case "off":
                case "0":
                case "false":
                    return false;
                case "on":
                case "1":
                case "true":
                    return true;
                default:
                    return true;
            }
        }
    }

    public void NoteDictation(int words, double seconds)
    {
        if (!IsEnabled) return;
        lock (gate)
        {
            // Negative inputs add nothing, and seconds use Math.Round's default to-even rounding
            // (2.5 gives 2, 3.5 gives 4); the dictation count rises even for zero words.
            state.Words += Math.Max(0, words);
            state.Seconds += Math.Max(0, (int)Math.Round(seconds));
            state.Dictations++;
        }
        SaveAndFlush();
    }

    public void NoteEmpty() => Bump(s => s.Empty++, flush: true);

    public void NoteMicFailure() => Bump(s => s.MicFailures++, flush: true);

    public void NoteModelFailure() => Bump(s => s.ModelFailures++, flush: true);

    /// <summary>
    /// Blocked counts are only saved and ride along with the next flush something else triggers.
    /// </summary>
    public void NoteBlocked() => Bump(s => s.Blocked++, flush: false);

    public void NoteWalkthrough(int step)
    {
        if (!IsEnabled) return;
        lock (gate)
        {
            var clamped = Math.Clamp(step, 0, MaxStep);
            // The step only moves forward: values are clamped to 0–50, and an equal or lower step
            // neither saves nor sends.
            if (clamped <= state.WalkthroughStep) return;
            state.WalkthroughStep = clamped;
        }
        SaveAndFlush();
    }

    public void PingAlive()
    {
        if (!IsEnabled) return;
        lock (gate)
        {
            // A flush is skipped only when nothing is pending and the last success was under an
            // hour ago; e.g. 40 minutes with no counts skips, while 61 minutes sends an all-zero
            // chunk as a keep-alive.
            if (!HasPending()
                && state.LastPing is { } last
                && DateTimeOffset.UtcNow - last < AliveInterval)
            {
                return;
            }
        }

        Flush();
    }

    private void Bump(Action<State> change, bool flush)
    {
        if (!IsEnabled) return;
        lock (gate)
        {
            change(state);
        }

        if (flush) SaveAndFlush();
        else Save();
    }

    private void SaveAndFlush()
    {
        Save();
        Flush();
    }

    /// <summary>
    /// WalkthroughStep is left out because Take never consumes it; a step change alone goes out on
    /// Flush's first pass.
    /// </summary>
    private bool HasPending() =>
        state.Words > 0 || state.Dictations > 0 || state.Seconds > 0
        || state.Empty > 0 || state.MicFailures > 0 || state.ModelFailures > 0
        || state.Blocked > 0;

    private void Flush()
    {
        if (!IsEnabled) return;
        _ = Task.Run(async () =>
        {
            await flushGate.WaitAsync();
            try
            {
                // The first pass always sends, even an all-zero chunk, so keep-alives and step
                // changes reach the server; later passes run only while counts remain beyond what
                // one chunk carried.
                var first = true;
                while (true)
                {
                    State chunk;
                    lock (gate)
                    {
                        if (!first && !HasPending()) return;
                        chunk = Take();
                    }

                    first = false;
                    try
                    {
                        // The send runs outside gate, so Note calls keep counting meanwhile.
                        await SendAsync(chunk);
                    }
                    catch
                    {
                        // Put it back and let the next flush carry it.
                        lock (gate) { Give(chunk); }
                        // Give adds the chunk back rather than overwriting, so counts noted during
                        // the failed send are kept, and the restored total is persisted.
                        Save();
                        return;
                    }

                    // LastPing moves only after a successful send, which is what PingAlive
                    // measures from.
                    lock (gate) { state.LastPing = DateTimeOffset.UtcNow; }
                    Save();
                }
            }
            finally
            {
                flushGate.Release();
            }
        });
    }

    /// Takes up to the backend limits from the pending counters and returns
    /// what was taken; a failed send gives it back.
    private State Take()
    {
        // Must run under gate. For example, 12000 pending words go out as 5000, then 5000, then
        // 2000 over three passes of the loop.
        var sent = new State
        {
            Words = Math.Min(state.Words, MaxWords),
            Dictations = Math.Min(state.Dictations, MaxCount),
            Seconds = Math.Min(state.Seconds, MaxSeconds),
            Empty = Math.Min(state.Empty, MaxCount),
            MicFailures = Math.Min(state.MicFailures, MaxCount),
            ModelFailures = Math.Min(state.ModelFailures, MaxCount),
            Blocked = Math.Min(state.Blocked, MaxCount),
        };
        state.Words -= sent.Words;
        state.Dictations -= sent.Dictations;
        state.Seconds -= sent.Seconds;
        state.Empty -= sent.Empty;
        state.MicFailures -= sent.MicFailures;
        state.ModelFailures -= sent.ModelFailures;
        state.Blocked -= sent.Blocked;
        return sent;
    }

    private void Give(State chunk)
    {
        state.Words += chunk.Words;
        state.Dictations += chunk.Dictations;
        state.Seconds += chunk.Seconds;
        state.Empty += chunk.Empty;
        state.MicFailures += chunk.MicFailures;
        state.ModelFailures += chunk.ModelFailures;
        state.Blocked += chunk.Blocked;
    }

    private async Task SendAsync(State chunk)
    {
        int step;
        // The step is read when the chunk is sent, not when it was taken.
        lock (gate) { step = state.WalkthroughStep; }

        var body = new Dictionary<string, object>
        {
            ["install_id"] = installId,
            ["platform"] = Platform,
            ["app_version"] = appVersion,
            ["os_version"] = OsVersion,
            ["mode"] = Mode,
            ["signed_in"] = account.IsSignedIn,
            ["walkthrough_step"] = step,
            ["words"] = chunk.Words,
            ["dictations"] = chunk.Dictations,
            ["spoken_seconds"] = chunk.Seconds,
            ["empty_results"] = chunk.Empty,
            ["mic_failures"] = chunk.MicFailures,
            ["model_failures"] = chunk.ModelFailures,
            ["blocked"] = chunk.Blocked,
        };
        using var request = new HttpRequestMessage(
            HttpMethod.Post, new Uri(config.BaseUrl, "functions/v1/heartbeat"));
        // Only the apikey header is sent, with no bearer token, so the heartbeat is not tied to
        // the account session.
        request.Headers.TryAddWithoutValidation("apikey", config.ApiKey);
        request.Content = new StringContent(
            JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

        // No cancellation token is passed, so only the client's 20-second timeout bounds the call;
        // a non-success status throws so Flush restores the chunk.
        using var response = await Http.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"heartbeat returned {(int)response.StatusCode}");
        }

        clientConfig.Apply(await ReadTrialWordsAsync(response));
    }

    private static async Task<int?> ReadTrialWordsAsync(HttpResponseMessage response)
    {
        try
        {
            // 204, a blank body, a non-object root or a missing or non-integer trial_words all
            // give null, and any exception also gives null so a bad body cannot undo a send that
            // already succeeded.
            if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
            {
                return null;
            }

            var body = await response.Content.ReadAsStringAsync();
            if (string.IsNullOrWhiteSpace(body))
            {
                return null;
            }

            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("trial_words", out var value)
                || !value.TryGetInt32(out var words))
            {
                return null;
            }

            return words;
        }
        catch
        {
            return null;
        }
    }

    private void Save()
    {
        byte[] data;
        // Serializing under gate gives a consistent snapshot; the store write itself happens
        // outside the lock.
        lock (gate) { data = JsonSerializer.SerializeToUtf8Bytes(state); }
        store.Write(StateKey, data);
    }

    /// `11.22631`, never `10.0.22631.0`: Windows 11 reports major 10, so
    /// builds from 22000 up are reported as 11.
    private static string OsVersion
    {
        get
        {
            // Builds below 22000 keep their major version, e.g. 10.0.19045 is reported as
            // "10.19045".
            var v = Environment.OSVersion.Version;
            return $"{(v.Build >= 22000 ? 11 : v.Major)}.{v.Build}";
        }
    }
}
