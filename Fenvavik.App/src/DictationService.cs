using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Fenvavik.Core;
using Fenvavik.Core.Formatting;
using Fenvavik.Core.Personalization;
using Fenvavik.Core.Vocabulary;
using Fenvavik.Platform;
using Fenvavik.Spotter;
using Fenvavik.Speech;

namespace Fenvavik.App;

/// <summary>
/// Runs the whole dictation pipeline on one background thread: model load, then a loop that turns
/// each hotkey press into a recording, a transcript, and either a paste or a note.
/// </summary>
public sealed class DictationService : IDisposable
{
    private const int GraceTailMs = 200;
    /// <summary>
    /// The worker thread consumes hotkey events from here, and WaitForStop reads from the same
    /// queue while a recording is in progress.
    /// </summary>
    private readonly BlockingCollection<KeyEvent> queue;
    private readonly AppSettings settings;
    private readonly HistoryStore history;
    private readonly NotesStore notes;
    private readonly UsageTracker usage;
    private readonly UsageSyncService sync;
    private readonly DictationGate gate;
    private readonly TelemetryService telemetry;
    private readonly PersonalizationStore styles;
    private readonly VocabularyStore vocabulary;
    private readonly Recorder recorder = new();
    private readonly TextInserter inserter = new();
    private Transcriber? transcriber;
    private Thread? worker;

    /// <summary>
    /// TickCount64 of the last real decode. Zero means no decode has happened yet, so gap and warm
    /// checks skip it.
    /// </summary>
    private long lastDecodeEndedAt;

    public event EventHandler<StatusEvent>? StateChanged;
    public event EventHandler<DictationBlock>? Blocked;
    public event EventHandler<Note>? NoteCaptured;
    public event EventHandler? Ready;
    public event Action<float>? LevelChanged;

    /// <summary>
    /// Stopwatch timestamp, compared with KeyEvent.Stamp, so both must use the same clock.
    /// </summary>
    private long acceptingSince; // hotkey presses before we were ready are stale

    private long lastWarmedAt;

    /// <summary>The acoustic spotter loads on its own thread.
    /// Null while its model dir is absent — vocabulary falls back to fuzzy-only.</summary>
    private volatile CtcSpotter? spotter;
    /// <summary>
    /// Volatile because the UI reads it from other threads. It is set only after the transcriber is
    /// assigned and warmed.
    /// </summary>
    private volatile bool modelReady;
    public bool ModelReady => modelReady;

    public DictationService(BlockingCollection<KeyEvent> queue, AppSettings settings,
        HistoryStore history, NotesStore notes, UsageTracker usage, UsageSyncService sync,
        DictationGate gate, TelemetryService telemetry, PersonalizationStore styles, VocabularyStore vocabulary)
    {
        this.queue = queue;
        this.settings = settings;
        this.history = history;
        this.notes = notes;
        this.usage = usage;
        this.sync = sync;
        this.gate = gate;
        this.telemetry = telemetry;
        this.styles = styles;
        this.vocabulary = vocabulary;
        recorder.LevelChanged += level => { LevelChanged?.Invoke(level); };
    }

    public bool StartMonitoring(string deviceId) => recorder.Monitor(deviceId);
    public void StopMonitoring() => recorder.StopMonitor();

    public void Start()
    {
        worker = new Thread(Run) { IsBackground = true, Name = "dictation" };
        worker.Start();
    }

    /// <summary>
    /// Loads the model, warms it, reports readiness, then serves the key queue until it completes.
    /// Any load failure leaves the service in Error with no worker loop.
    /// </summary>
    private void Run()
    {
        Report(AppState.Starting, detail: "loading the speech model…");
        var modelDir = Transcriber.FindModelDir();
        if (modelDir == null || Transcriber.MissingModelFile(modelDir) != null)
        {
            telemetry.NoteModelFailure();
            Report(AppState.Error, detail: "speech model not found — see windows/README.md");
            return;
        }
        var loadClock = Stopwatch.StartNew();
        try
        {
            transcriber = Transcriber.Load(modelDir, SystemInfo.PhysicalCoreCount());
        }
        catch (Exception)
        {
            telemetry.NoteModelFailure();
            Report(AppState.Error, detail: "the speech model failed to load");
            return;
        }
        // Warm the decoder once: the first decode after a cold load is slow, and that
        // cost would otherwise land on the user's first dictation.
        try { transcriber.Transcribe(new float[Audio.SampleRate]); } catch { /* don't block startup */ }
        lastWarmedAt = Environment.TickCount64;
        DictationTrace.Write(new DictationTraceEntry { Slot = "app", Outcome = "ready", ModelLoadMs = loadClock.Elapsed.TotalMilliseconds });
        // Set before modelReady, so any press stamped earlier is treated as stale in Dictate.
        acceptingSince = Stopwatch.GetTimestamp();
        modelReady = true;
        Report(AppState.Idle);
        Ready?.Invoke(this, EventArgs.Empty);

        // The spotter is optional and off the readiness path: its absence must degrade to
        // fuzzy-only word matching, never to "starting"/failure.
        _ = Task.Run(() =>
        {
            try
            {
                var dir = CtcSpotter.FindModelDir(modelDir);
                if (dir != null)
                {
                    var spotClock = Stopwatch.StartNew();
                    spotter = CtcSpotter.Load(dir, SystemInfo.PhysicalCoreCount());
                    // Log, like the speech model's own load: the capability is otherwise invisible.
                    DictationTrace.Write(new DictationTraceEntry { Slot = "app", Outcome = "spotter-ready", ModelLoadMs = spotClock.Elapsed.TotalMilliseconds });
                }
            }
            catch
            {
                // A corrupt spotter model must not tear down host readiness.
            }
        });

        try
        {
            while (!queue.IsCompleted)
            {
                // The 30 s take timeout doubles as the keep-warm tick. Only key-down events start
                // a dictation, and a stray key-up outside a recording is dropped.
                if (queue.TryTake(out var key, KeepWarmPollMs))
                {
                    if (key.Down) Dictate(key);
                    continue;
                }
                KeepWarm();
            }
        }
        catch (InvalidOperationException) { /* queue completed */ }
    }

    // Idle gap after which a warm-up decode runs, and how often that is checked.
    private const int KeepWarmAfterMs = 150_000;
    private const int KeepWarmPollMs = 30_000;

    private void KeepWarm()
    {
        if (transcriber is null) return;
        var now = Environment.TickCount64;
        // Both: a recent decode proves warmth; don't pay a warm we just paid.
        if (now - lastDecodeEndedAt < KeepWarmAfterMs || now - lastWarmedAt < KeepWarmAfterMs) return;
        var clock = Stopwatch.StartNew();
        // 16000 samples is one second of silence at 16 kHz. A failed warm leaves lastWarmedAt
        // unchanged, so the next poll tries again.
        try { transcriber.Transcribe(new float[Audio.SampleRate]); } catch { return; }
        lastWarmedAt = Environment.TickCount64;
        // Trace only warms that were slow (>600 ms).
        if (clock.ElapsedMilliseconds > 600)
            DictationTrace.Write(new DictationTraceEntry { Slot = "app", Outcome = "kept-warm", DecodeMs = clock.Elapsed.TotalMilliseconds, GapMs = lastDecodeEndedAt != 0 ? now - lastDecodeEndedAt : null });
    }

    /// <summary>Minimum decodable audio; shorter clips are dropped.</summary>
    private const double MinAudioMs = 300;

    /// <summary>Speech level below which a capture counts as silent.</summary>
    private const double MinSpeechDb = -70;

    /// <summary>
    /// Handles one press from key-down to settled state. Every early exit writes a trace outcome
    /// and reports Idle, so the UI never stays in Recording or Transcribing.
    /// </summary>
    private void Dictate(KeyEvent down)
    {
        var toNotes = down.Slot == HotkeySlot.Note;
        string? captureName = null;
        double? heldMs = null, audioMs = null, micOpenMs = null, decodeMs = null;
        double? pasteMs = null, feltMs = null, rtf = null, gapMs = null;
        long recordingEnded = 0;
        LevelReport? levels = null;
        Recorder.OpenTiming? micOpen = null;
        double? zeroLeadMs = null;
        string? spotterState = null; // off | unavailable | no-terms | timeout | no-hit | hit×N
        int? wordCount = null;

        // Time the event spent in the queue before this thread picked it up.
        double? queueMs = Clock.MsSince(down.Stamp);

        void Trace(string outcome, string? app = null, string? raw = null, string? final = null)
            => DictationTrace.Write(new DictationTraceEntry
            {
                Slot = toNotes ? "notes" : "talk",
                Outcome = outcome,
                Capture = captureName,
                HeldMs = heldMs,
                AudioMs = audioMs,
                QueueMs = queueMs,
                MicOpenMs = micOpenMs,
                MicDeviceMs = micOpen?.DeviceMs,
                MicLevelMs = micOpen?.LevelMs,
                MicCreateMs = micOpen?.CreateMs,
                MicStartMs = micOpen?.StartMs,
                DecodeMs = decodeMs,
                GapMs = gapMs,
                PasteMs = pasteMs,
                FeltMs = feltMs,
                Rtf = rtf,
                SpeechDb = levels?.SpeechDb,
                NoiseDb = levels?.NoiseDb,
                SnrDb = levels?.SnrDb,
                ZeroLeadMs = zeroLeadMs,
                Spotter = spotterState,
                Words = wordCount,
                App = app,
                Raw = raw,
                Text = final,
            });

        // A hotkey can arrive before we're ready — ignore presses that began before we
        // started accepting, rather than dictate onto a cold pipeline.
        if (down.Stamp < acceptingSince)
        {
            Trace(outcome: "stale-press");
            return;
        }

        // Access-window gate, checked live at every trigger so a window expiring or the
        // week limit being reached takes effect immediately. Blocked here, before
        // recording or transcribing.
        if (gate.Block is { } block)
        {
            telemetry.NoteBlocked();
            Blocked?.Invoke(this, block);
            Trace(outcome: "blocked");
            // The detail string tells the UI which lock applies. Any block other than TrialEnded
            // is reported as the week lock.
            Report(AppState.Idle, block == DictationBlock.TrialEnded ? "locked-trial" : "locked-week", down.Slot);
            return;
        }

        // Presses from the UI always toggle, because there is no physical key to hold.
        var tapToToggle = down.FromUi
            || (toNotes ? settings.NotesTapToToggle : settings.TapToToggle);
        var max = settings.MaxDictationSeconds;
        Report(AppState.Recording, slot: down.Slot);

        // A runaway recording is bounded by settings.
        recorder.DeviceId = settings.MicrophoneId;
        recorder.RaiseInputLevel = settings.RaiseInputLevel;
        recorder.VoiceProcessing = settings.VoiceProcessing;
        try { recorder.Start(down.Stamp); }
        catch (Exception) { telemetry.NoteMicFailure(); Trace(outcome: "mic-failed"); Report(AppState.Idle, detail: "mic-failed", slot: down.Slot); return; }
        micOpenMs = recorder.StartLatencyMs;
        micOpen = recorder.LastOpen;

        var dictateTicks = Environment.TickCount64;

        // The target, read at the key — not at paste time: focus may move before the paste.
        var capturedForeground = FocusInspector.Foreground();

        var (endedBy, recordingEndStamp) = WaitForStop(down.Slot, tapToToggle, max);
        recordingEnded = recordingEndStamp;
        heldMs = Clock.MsBetween(down.Stamp, recordingEndStamp);
        // When a key ended the recording, keep a short tail so the last syllable isn't cut.
        if (endedBy) System.Threading.Thread.Sleep(GraceTailMs);
        var samples16 = recorder.Stop();
        // Samples are 16 kHz mono. For example, 4800 samples gives 300 ms, exactly MinAudioMs.
        audioMs = samples16.Length * 1000.0 / Audio.SampleRate;
        if (samples16.Length > 0)
        {
            levels = AudioLevels.Measure(samples16);
            int lead = 0;
            while (lead < samples16.Length && samples16[lead] == 0f) lead++;
            if (lead > 0) zeroLeadMs = lead * 1000.0 / Audio.SampleRate;
        }
        // Raw captures are kept on request; only the newest 20.
        if (settings.KeepRawCaptures)
        {
            try
            {
                var dir = Storage.PathTo("captures");
                var name = $"{DateTime.Now:yyyyMMdd-HHmmss}.wav";
                Recorder.DumpWav(Path.Combine(dir, name), samples16);
                captureName = name;
                // File names are yyyyMMdd-HHmmss, so sorting them descending puts the newest
                // first. Everything past the 20th is deleted.
                foreach (var stale in Directory.GetFiles(dir, "*.wav").OrderByDescending(f => f).Skip(20))
                    File.Delete(stale);
            }
            catch { /* a failed capture dump must never cost a dictation */ }
        }

        if (samples16.Length == 0)
        {
            // An empty buffer after a real wait usually means the mic open failed.
            if (Environment.TickCount64 - dictateTicks > 300)
                telemetry.NoteMicFailure();
            Trace(outcome: "no-audio");
            Report(AppState.Idle, detail: "empty", slot: down.Slot);
            return;
        }

        if (audioMs < MinAudioMs)
        {
            Trace(outcome: "too-short");
            Report(AppState.Idle, detail: "empty", slot: down.Slot);
            return;
        }

        // A near-silent capture is dropped; after a hold of over a second it points at a failing mic.
        if (levels is { } l && l.SpeechDb < MinSpeechDb)
        {
            if (heldMs > 1000)
                telemetry.NoteMicFailure();
            Trace(outcome: "silent");
            Report(AppState.Idle, detail: "empty", slot: down.Slot);
            return;
        }

        Report(AppState.Transcribing, slot: down.Slot);

        var vocabularyWords = vocabulary.IsEnabled ? vocabulary.Words() : null;
        Task<SpotOutcome?>? spotting = null;
        if (spotter is null)
        {
            spotterState = "unavailable";
        }
        else if (vocabularyWords is not { Count: > 0 })
        {
            spotterState = "off";
        }
        // Reading the volatile field once keeps the null check and the use consistent, even if
        // loading finishes in between.
        var sp = spotter; // snapshot: the spotter loads on another thread
        if (sp is not null && vocabularyWords is { Count: > 0 })
        {
            // Terms are trimmed and deduplicated ordinally. AttachAcousticAliases matches hits
            // back with the same trim and comparison.
            var terms = vocabularyWords.Select(w => (w.Canonical ?? "").Trim())
                .Where(c => !CustomVocabularyMatcher.IsTooShortToMatch(c)).Distinct(StringComparer.Ordinal).ToArray();
            if (terms.Length == 0) spotterState = "no-terms"; // every custom word was too short to spot
            if (terms.Length > 0)
            {
                // The same samples as the decode, spotted alongside it.
                var copy = (float[])samples16.Clone();
                spotting = Task.Run(() =>
                { try { return sp.Run(copy, terms, CtcSpotter.DefaultBoost, includeNearMisses: false); } catch { return null; } });
            }
        }

        if (lastDecodeEndedAt != 0) gapMs = Environment.TickCount64 - lastDecodeEndedAt;
        Transcription transcription;
        // A failed decode settles like any other early exit, so the worker lives on to the next press.
        try { transcription = transcriber!.Transcribe(samples16); }
        catch (Exception) { Trace(outcome: "decode-failed"); Report(AppState.Idle, detail: "empty", slot: down.Slot); return; }
        decodeMs = transcription.DecodeMs;
        lastDecodeEndedAt = Environment.TickCount64;
        // Real-time factor. For example, 1500 ms of decode over 3000 ms of audio gives 0.5.
        if (audioMs > 0) rtf = transcription.DecodeMs / audioMs;

        var raw = transcription.Text;
        if (string.IsNullOrWhiteSpace(raw))
        {
            telemetry.NoteEmpty();
            Trace(outcome: "no-speech");
            Report(AppState.Idle, detail: "empty", slot: down.Slot);
            return; // "Nothing heard" — no filler text, no points
        }

        // Re-read; fall back to the window seen when the key went down.
        var captured = FocusInspector.Foreground();
        // An unknown window now falls back to the one seen at key-down. The resulting name picks
        // the per-app style.
        if (!captured.IsKnown) captured = capturedForeground;

        var formatting = toNotes
            ? settings.Formatting
            : styles.StyleFor(new TargetContext(captured.Name)) ?? settings.Formatting;
        var cleaned = DeterministicFormatter.Clean(raw, formatting);

        // Custom vocabulary: spotter aliases, shortcuts, then word matching over the formatted text.
        if (vocabularyWords is not null)
        {
            if (spotting is not null)
            {
                // The timeout is a safety bound for a slow spotter.
                var hits = AwaitHits(spotting);
                // Always recorded: it is the spotter's judgement of this utterance.
                spotterState = hits is null ? "timeout" : hits.Count == 0 ? "no-hit" : $"hit×{hits.Count}";
                // Aliases are added to the word objects from vocabulary.Words() before the matcher
                // runs below.
                if (hits is { Count: > 0 }) AttachAcousticAliases(vocabularyWords, hits, transcription.Tokens);
            }
            cleaned = TextShortcutExpander.Apply(cleaned, vocabulary.Shortcuts()); // before matching: shortcut text may itself contain a word
            cleaned = CustomVocabularyMatcher.Apply(cleaned, vocabularyWords, CustomVocabularyMatcher.DefaultMinSimilarity);
        }

        if (string.IsNullOrWhiteSpace(cleaned))
        {
            // Words were heard — filler-only.
            Trace(outcome: "all-fillers", raw: Hist(raw));
            Report(AppState.Idle, detail: "empty", slot: down.Slot);
            return;
        }

        FocusReport? focus = null;
        if (!toNotes)
        {
            // A password box never receives dictated text, and its raw capture is deleted.
            focus = FocusInspector.Inspect(useUia: true, uiaTimeoutMs: 450);
            if (focus.UiaIsPassword)
            {
                if (captureName is { } leaked)
                    try { File.Delete(Storage.PathTo("captures", leaked)); } catch { /* best effort */ }
                captureName = null;
                Trace(outcome: "password", app: captured.Name);
                Report(AppState.Idle, detail: "password", slot: down.Slot);
                return;
            }
        }

        string? textOutcome;
        if (toNotes)
        {
            // Notes from our own window or an unknown app carry no source.
            var ourProcess = captured.Path != null
                && string.Equals(captured.Path, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase);
            var stored = notes.Add(cleaned,
                sourceApp: ourProcess || !captured.IsKnown ? null : captured.Name,
                sourceAppPath: ourProcess ? null : captured.Path);
            if (stored is not null) NoteCaptured?.Invoke(this, stored);
            textOutcome = "noted";
        }
        else
        {
            // Any setting other than "type" falls back to paste.
            var method = settings.InsertMethod == "type" ? InsertMethod.TypeOut : InsertMethod.Paste;
            Report(AppState.Pasting, slot: down.Slot);
            // focus is non-null here because it is always set on the non-notes path above.
            var delivered = PasteDelivery(cleaned, method, focus!, out pasteMs);
            textOutcome = delivered switch
            {
                Delivery.Confirmed => null,
                Delivery.Failed => "paste-failed",
                _ => "paste-unverified",
            };
        }
        // Felt latency: from the end of recording to here.
        feltMs = Clock.MsSince(recordingEnded);

        try { if (settings.SaveHistory) history.Add(captured.Name, captured.Path, cleaned); } catch { /* history is best-effort */ }
        try
        {
            // Seconds come from the sample count, not the time the key was held.
            var seconds = samples16.Length / 16000.0;
            var words = usage.Record(cleaned, seconds);
            wordCount = words;
            sync.NoteWords(words);
            telemetry.NoteDictation(words, seconds);
        }
        catch { /* points are best-effort */ }
        Trace(outcome: textOutcome ?? "pasted", app: captured.Name, raw: Hist(raw), final: Hist(cleaned));
        // Only a failed paste hands the text back for recovery.
        var failed = textOutcome == "paste-failed" ? cleaned : null;
        // An unverified paste settles silently, like a confirmed one. A failure or "noted" is
        // passed on as the detail.
        var settle = textOutcome == "paste-unverified" ? null : textOutcome;
        Report(AppState.Idle, detail: settle, slot: down.Slot, recoveryText: failed);
    }

    private enum Delivery { Confirmed, Failed, Unverified }

    // Confirmed only when a readback proves the text landed.
    private Delivery PasteDelivery(string text, InsertMethod method, FocusReport focus, out double? insertMs)
    {
        insertMs = null;
        if (focus.Target == Target.NoEditable) return Delivery.Failed;
        // A target that likely blocks our injected input fails up front.
        if (focus.Pid != 0 && focus.InjectionLikelyBlocked) return Delivery.Failed;
        var inserted = inserter.Insert(text, method);
        insertMs = inserted.Ms;
        if (inserted.Error is not null) return Delivery.Failed; // couldn't even put the text there
        // Without a focused element and its prior value there is nothing to compare a readback
        // against.
        if (focus.Element is null || focus.ValueBefore is null) return Delivery.Unverified;

        // Typing is per key: give the last characters time to land.
        if (method == InsertMethod.TypeOut) Thread.Sleep(150);
        // Reading a different element after focus has moved could not prove anything about this
        // paste.
        if (FocusInspector.IsStillFocused(focus.Element!, 250) is not true) return Delivery.Unverified;
        var readBack = FocusInspector.ReadValue(focus.Element!, 400);
        if (readBack is null) return Delivery.Unverified;

        // Unchanged on the first read: look once more after a pause; still unchanged means failed.
        if (!string.Equals(readBack, focus.ValueBefore, StringComparison.Ordinal)) return Delivery.Confirmed;
        Thread.Sleep(300);
        if (FocusInspector.IsStillFocused(focus.Element!, 250) is not true) return Delivery.Unverified;
        var second = FocusInspector.ReadValue(focus.Element!, 400);
        if (second is null) return Delivery.Unverified;
        return string.Equals(second, focus.ValueBefore, StringComparison.Ordinal)
            ? Delivery.Failed : Delivery.Confirmed;
    }

    /// <summary>Waits for the key event that ends the recording, up to the cap.
    /// Returns whether a key ended it, and when.</summary>
    private (bool EndedByKey, long Stamp) WaitForStop(HotkeySlot slot, bool tapToToggle, int capSeconds)
    {
        var deadline = Environment.TickCount64 + capSeconds * 1000L;
        KeyEvent key;
        do
        {
            // The remaining time is recomputed each loop, so skipped events do not extend the cap.
            var remaining = (int)(deadline - Environment.TickCount64);
            if (remaining <= 0 || !queue.TryTake(out key, remaining))
                return (false, Stopwatch.GetTimestamp());
        } while (key.Slot != slot || key.Down != tapToToggle);
        return (true, key.Stamp);
    }

    /// <summary>Waits up to 3 s for the spotter; a timeout or failure gives null.</summary>
    private static IReadOnlyList<SpotHit>? AwaitHits(Task<SpotOutcome?> spotting)
    {
        // Wait throws if the task faulted, and that case also yields null. The task itself already
        // maps exceptions to null.
        try { return spotting.Wait(3000) ? spotting.Result?.Hits : null; }
        catch { return null; }
    }

    // Each hit's term gains the decoded words across its span (at most five) as an alias.
    private static void AttachAcousticAliases(IReadOnlyList<CustomWord> words, IReadOnlyList<SpotHit> hits, TokenTiming[] tokens)
    {
        foreach (var hit in hits)
        {
            var word = words.FirstOrDefault(w => string.Equals((w.Canonical ?? "").Trim(), hit.Term, StringComparison.Ordinal));
            if (word is null) continue;
            var span = Fenvavik.Speech.TokenSpans.WordsAcross(tokens, hit.Start, hit.End, 0.12);
            // Only spans of one to five decoded words become aliases. Longer spans are skipped.
            if (span is not null && span.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length <= 5)
                word.Aliases.Add(span);
        }
    }

    // Transcript text is traced only when history is kept.
    private string? Hist(string? text) => settings.SaveHistory ? text : null;

    private void Report(AppState state, string? detail = null, HotkeySlot slot = HotkeySlot.Talk, string? recoveryText = null)
        => StateChanged?.Invoke(this, new StatusEvent(state, detail, slot, recoveryText));

    public void Dispose()
    {
        // Waits at most 5 s for the worker. Disposal then continues even if the worker is still
        // running.
        worker?.Join(TimeSpan.FromSeconds(5));
        // Flush any pending clipboard restore before the process goes away.
        inserter.FlushPendingRestore();
        inserter.Dispose();
        recorder.Dispose();
        transcriber?.Dispose();
        spotter?.Dispose(); // may still be loading on its task
    }
}
