using System.Text.Json;

namespace Fenvavik.Core;

/// <summary>
/// The log of past dictations, kept only on this PC, oldest first and capped at the newest
/// <see cref="Capacity"/>. Lifetime totals live in the usage ledger, so trimming or clearing this
/// log never changes them.
/// </summary>
public sealed class HistoryStore
{
    private const int Capacity = 200;

    private static string FilePath => Storage.PathTo("history.json");

    private readonly object gate = new();
    private readonly List<DictationRecord> entries;

    private HistoryStore(List<DictationRecord> entries) => this.entries = entries;

    public static HistoryStore Load()
    {
        try
        {
            if (File.Exists(FilePath)
                && JsonSerializer.Deserialize<Document>(File.ReadAllText(FilePath)) is { } doc)
            {
                return new HistoryStore(doc.Entries);
            }
        }
        catch { /* a damaged log starts empty; the first dictation writes over it */ }
        return new HistoryStore(new List<DictationRecord>());
    }

    /// <summary>
    /// A snapshot, oldest first; records are immutable, so the live ones are handed out.
    /// </summary>
    public IReadOnlyList<DictationRecord> Entries() { lock (gate) return entries.ToArray(); }

    public void Add(string appName, string? appPath, string text) => Mutate(() =>
    {
        entries.Add(new DictationRecord(Guid.NewGuid().ToString("n"), DateTime.UtcNow, appName, text,
                                        UsageTracker.WordCount(text), appPath));
        if (entries.Count > Capacity) entries.RemoveRange(0, entries.Count - Capacity);
    });

    public void Delete(string id) => Mutate(() => entries.RemoveAll(e => e.Id == id));

    public void Clear() => Mutate(entries.Clear);

    /// <summary>
    /// The change and the save happen under one lock, so two writers cannot interleave.
    /// </summary>
    private void Mutate(Action change)
    {
        lock (gate)
        {
            change();
            try
            {
                Directory.CreateDirectory(Storage.Dir);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(new Document { Entries = entries }));
            }
            catch { /* memory still holds the change */ }
        }
    }

    private sealed class Document
    {
        public int Version { get; set; } = 1;
        public List<DictationRecord> Entries { get; set; } = new();
    }
}
