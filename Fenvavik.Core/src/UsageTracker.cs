using System.Globalization;
using System.Text.Json;

namespace Fenvavik.Core;

/// <summary>
/// Ground truth for the usage sidebar. Counts are saved on every dictation, so the
/// numbers are correct after a restart instead of only accumulating while the process
/// is alive.
///
/// This stores words and timing only — never the transcriptions themselves.
/// </summary>
public sealed class UsageTracker
{
    /// <summary>Words allowed per week.</summary>
    public const int WeeklyWordLimit = 10_000;
    /// <summary>Words allowed during the trial.</summary>
    public const int TrialWordLimit = 5_000;

    /// <summary>
    /// Key under which the whole ledger is stored as one JSON blob; renaming it drops all saved
    /// counts.
    /// </summary>
    private const string LedgerKey = "usage-ledger";

    /// <summary>Enough history for the 7-day chart and a clear week boundary.</summary>
    private const int KeepDays = 14;

    private readonly ISecretStore store;

    public UsageTracker(ISecretStore store)
    {
        this.store = store;
        // No saved ledger means a first run, which starts from the empty ledger set at
        // declaration.
        var raw = store.Read(LedgerKey);
        if (raw is not null)
        {
            // A stored "null" deserializes to null, so it is replaced with a fresh ledger rather
            // than left null.
            try { ledger = JsonSerializer.Deserialize<Ledger>(raw) ?? new Ledger(); }
            catch (JsonException) { /* corrupt — keep an empty one rather than a guess */ }
        }
    }

    public event Action? Changed;

    private readonly object gate = new();
    private Ledger ledger = new();

    /// <summary>
    /// Count delivered words. <paramref name="audioSeconds"/> is the recorded span,
    /// which makes the all-time pace exact; 0 means unknown and those words simply
    /// don't enter the pace.
    /// </summary>
    public int Record(string text, double audioSeconds = 0)
    {
        // Whitespace-only or empty text counts zero words and returns before anything is saved or
        // Changed fires.
        var words = WordCount(text);
        if (words <= 0) return 0;

        lock (gate)
        {
            // Day keys are local calendar dates, so a day boundary follows the user's clock, not
            // UTC.
            var key = DayKey(DateTime.Now);
            // Clock moved backwards (timezone or resync): keep counting on the latest
            // known day rather than writing a key that sorts before the existing ones.
            if (string.CompareOrdinal(key, ledger.LatestDayKey) < 0) key = ledger.LatestDayKey;
            // Keys are "yyyy-MM-dd", so ordinal string order equals date order; pruning and the
            // week sum rely on that.
            ledger.Days[key] = ledger.Days.GetValueOrDefault(key) + words;
            ledger.LatestDayKey = key;
            ledger.AllTimeWords += words;
            ledger.DictationCount += 1;
            // Words and seconds advance together so TimedWords / AllTimeSeconds stays a pace over
            // the same dictations, e.g. 300 words over 120 s gives 2.5 words per second.
            if (audioSeconds > 0) { ledger.AllTimeSeconds += audioSeconds; ledger.TimedWords += words; }
            // Pruning runs before saving so the stored ledger never holds more than about KeepDays
            // of day entries.
            Prune();
            Save();
        }

        // Raised outside the lock so handlers can read the properties without re-entering the gate
        // while it is held.
        Changed?.Invoke();
        return words;
    }

    public static int WordCount(string text) =>
        text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

    /// <summary>Words in the current Mon..now week — the number the weekly allowance is measured against.</summary>
    public int WordsThisWeek
    {
        get
        {
            var monday = DayKey(StartOfWeek(DateTime.Today));
            // Only days from Monday on are summed; later keys cannot exist except through the
            // clock-backwards clamp.
            lock (gate) return ledger.Days.Where(day => string.CompareOrdinal(day.Key, monday) >= 0).Sum(day => day.Value);
        }
    }

    public int AllTimeWords { get { lock (gate) return ledger.AllTimeWords; } }
    public int DictationCount { get { lock (gate) return ledger.DictationCount; } }
    /// <summary>Recorded audio across the timed dictations only.</summary>
    public double AllTimeSeconds { get { lock (gate) return ledger.AllTimeSeconds; } }
    /// <summary>Words from the timed dictations, for an average that isn't biased by untimed ones.</summary>
    public int TimedWords { get { lock (gate) return ledger.TimedWords; } }

    /// <summary>When the weekly counter next resets, and therefore when the cap lifts.</summary>
    public DateTime WeekResets => StartOfWeek(DateTime.Today).AddDays(7);

    /// <summary>The last seven calendar days, oldest first, zero-filled.</summary>
    public int[] LastSevenDays
    {
        get
        {
            var today = DateTime.Today;
            // Index 0 is six days ago and index 6 is today; missing days read as 0.
            lock (gate)
                return Enumerable.Range(0, 7)
                    .Select(back => ledger.Days.GetValueOrDefault(DayKey(today.AddDays(back - 6))))
                    .ToArray();
        }
    }

    private static string DayKey(DateTime local) => local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static DateTime StartOfWeek(DateTime local)
    {
        // DayOfWeek has Sunday = 0, so adding 6 mod 7 maps Monday to 0 and Sunday to 6; a Sunday
        // steps back six days.
        var delta = ((int)local.DayOfWeek + 6) % 7; // Monday = 0
        return local.Date.AddDays(-delta);
    }

    private void Prune()
    {
        // With KeepDays 14 on the 20th, keys before the 6th are removed, leaving the current week
        // and the whole prior week.
        var cutoff = DayKey(DateTime.Today.AddDays(-KeepDays));
        foreach (var key in ledger.Days.Keys.Where(k => string.CompareOrdinal(k, cutoff) < 0).ToList())
            ledger.Days.Remove(key);
    }

    private void Save()
    {
        // Every Record rewrites the full ledger; the store's own failures are not caught here.
        try { store.Write(LedgerKey, JsonSerializer.SerializeToUtf8Bytes(ledger)); }
        catch (NotSupportedException) { /* the ledger is plain data; cannot realistically throw */ }
    }

    private sealed class Ledger
    {
        public int AllTimeWords { get; set; }
        public int DictationCount { get; set; }
        public double AllTimeSeconds { get; set; }
        public int TimedWords { get; set; }
        public Dictionary<string, int> Days { get; set; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Empty sorts before every date key, so the first Record is never clamped.
        /// </summary>
        public string LatestDayKey { get; set; } = "";
    }
}
