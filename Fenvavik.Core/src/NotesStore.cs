using System.Text.Json;

namespace Fenvavik.Core;

/// <summary>
/// The notes, newest first, and the shelf's saved view state, in one file so the shelf comes
/// back the way it was left.
///
/// <para>Persisted and thread-safe. <see cref="Changed"/> fires after every change, including a
/// change of view state, and may fire off the UI thread.</para>
/// </summary>
public sealed class NotesStore
{
    private static string FilePath => Storage.PathTo("notes.json");

    /// <summary>
    /// Fields are included so the shelf's size and position, kept as tuples, are saved too.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, IncludeFields = true };

    public event Action? Changed;

    private readonly object gate = new();
    private readonly Document doc;

    private NotesStore(Document doc) => this.doc = doc;

    public static NotesStore Load()
    {
        try
        {
            if (File.Exists(FilePath)
                && JsonSerializer.Deserialize<Document>(File.ReadAllText(FilePath), Options) is { } doc)
            {
                return new NotesStore(doc);
            }
        }
        catch { /* a damaged file starts empty; the first change writes over it */ }
        return new NotesStore(new Document());
    }

    public int Count { get { lock (gate) return doc.Notes.Count; } }

    /// <summary>Every note, newest first.</summary>
    public IReadOnlyList<Note> Notes() { lock (gate) return doc.Notes.ToArray(); }

    /// <summary>
    /// What the shelf shows: done notes only while ShowDone is on, and pinned notes ahead of the
    /// rest while PinTop is on, each group keeping its newest-first order.
    /// </summary>
    public IReadOnlyList<Note> Shelf()
    {
        lock (gate)
        {
            var shown = doc.Notes.Where(n => doc.ShowDone || !n.Done);
            if (doc.PinTop) shown = shown.OrderByDescending(n => n.Pinned);
            return shown.ToArray();
        }
    }

    /// <summary>Stores the text as given; blank text is not a note and gives null.</summary>
    public Note? Add(string text, string? sourceApp, string? sourceAppPath)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var note = new Note(Guid.NewGuid().ToString("n"), text, DateTime.UtcNow, sourceApp, sourceAppPath);
        Mutate(() => doc.Notes.Insert(0, note));
        return note;
    }

    /// <summary>Whether a note holds exactly this text.</summary>
    public bool Has(string text) { lock (gate) return doc.Notes.Any(n => n.Text == text); }

    public void Remove(string id) => Mutate(() => doc.Notes.RemoveAll(n => n.Id == id));

    public void Clear() => Mutate(doc.Notes.Clear);

    public void SetDone(string id, bool done) => Mutate(() => Replace(id, n => n with { Done = done }));

    public void SetPinned(string id, bool pinned) => Mutate(() => Replace(id, n => n with { Pinned = pinned }));

    public bool ShelfVisible { get { lock (gate) return doc.ShelfVisible; } }
    public void SetShelfVisible(bool visible) => Mutate(() => doc.ShelfVisible = visible);

    public bool ShelfMinimized { get { lock (gate) return doc.ShelfMinimized; } }
    public void SetShelfMinimized(bool minimized) => Mutate(() => doc.ShelfMinimized = minimized);

    /// <summary>Cards in two columns rather than one row per note.</summary>
    public bool CardLayout { get { lock (gate) return doc.CardLayout; } }
    public void SetCardLayout(bool cards) => Mutate(() => doc.CardLayout = cards);

    public bool PinTop { get { lock (gate) return doc.PinTop; } }
    public void SetPinTop(bool pinTop) => Mutate(() => doc.PinTop = pinTop);

    public bool ShowDone { get { lock (gate) return doc.ShowDone; } }
    public void SetShowDone(bool showDone) => Mutate(() => doc.ShowDone = showDone);

    /// <summary>The size the user dragged the shelf to, or null to fit its content.</summary>
    public (double Width, double Height)? ShelfSize { get { lock (gate) return doc.ShelfSize; } }
    public void SaveShelfSize(double width, double height) => Mutate(() => doc.ShelfSize = (width, height));

    /// <summary>Where the shelf was left, in screen pixels, or null before it was ever moved.</summary>
    public (int X, int Y)? ShelfPosition { get { lock (gate) return doc.ShelfPosition; } }
    public void SaveShelfPosition(int x, int y) => Mutate(() => doc.ShelfPosition = (x, y));

    private void Replace(string id, Func<Note, Note> change)
    {
        var i = doc.Notes.FindIndex(n => n.Id == id);
        if (i >= 0) doc.Notes[i] = change(doc.Notes[i]);
    }

    /// <summary>
    /// The change and the save happen under one lock, so the file never holds a half-applied change.
    /// </summary>
    private void Mutate(Action change)
    {
        lock (gate)
        {
            change();
            try
            {
                Directory.CreateDirectory(Storage.Dir);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(doc, Options));
            }
            catch { /* memory still holds the change */ }
        }
        // Raised outside the lock, so a handler can call back into the store without deadlocking.
        Changed?.Invoke();
    }

    /// <summary>
    /// Nothing is hidden or reordered until the user asks, and the shelf starts out on the desktop.
    /// </summary>
    private sealed class Document
    {
        public int Version { get; set; } = 1;
        public List<Note> Notes { get; set; } = new();
        public bool ShelfVisible { get; set; } = true;
        public bool ShelfMinimized { get; set; }
        public bool CardLayout { get; set; }
        public bool PinTop { get; set; }
        public bool ShowDone { get; set; } = true;
        public (double Width, double Height)? ShelfSize { get; set; }
        public (int X, int Y)? ShelfPosition { get; set; }
    }
}
