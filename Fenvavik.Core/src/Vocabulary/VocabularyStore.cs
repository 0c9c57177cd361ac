using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Fenvavik.Core.Vocabulary;

/// <summary>
/// One word the recogniser should prefer.
///
/// <para><b>Canonical is <i>how the word is written</i> — not what to say instead.</b> If you
/// add the word <c>kubectl</c>, dictation always comes out as <c>kubectl</c>. This is the
/// important distinction between this and a dictionary that translates one thing into another,
/// and it is what makes the feature safe: a word already written correctly is never touched
/// (the matcher only rewrites when the result <i>differs</i> from what is there).</para>
/// </summary>
public sealed class CustomWord
{
    /// <summary>
    /// The Id, not the Canonical, is what UpdateWord and RemoveWord match on, so two rows may share
    /// a spelling and still be edited separately.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("n");

    /// <summary>How this word is written, and how it will come out. Required — a row with an
    /// empty canonical is meaningless and is dropped on load.</summary>
    public string Canonical { get; set; } = "";

    /// <summary>Other spellings that should map to <see cref="Canonical"/> — e.g. "cube control"
    /// for <c>kubectl</c>. People slur and mis-split names; the aliases are how a multi-word
    /// name such as "fast api" becomes the single word <c>FastAPI</c>, which a one-word-to-
    /// one-word rule could not do. Optional.</summary>
    public List<string> Aliases { get; set; } = new();

    /// <summary>
    /// Derived from Canonical on every read and kept out of the saved file, so it can never
    /// disagree with the current spelling.
    /// </summary>
    [JsonIgnore]
    public bool IsTooShortToMatch => CustomVocabularyMatcher.IsTooShortToMatch(Canonical);
    /// <summary>
    /// Aliases is copied into a new list so the store and its callers never share a list they could
    /// change under each other.
    /// </summary>
    public CustomWord Copy() => new()
    {
        Id = Id,
        Canonical = Canonical,
        Aliases = Aliases.ToList(),
    };
}

/// <summary>
/// A voice shortcut: say the <b>trigger</b> and you get the <b>expansion</b> inserted. Unlike
/// <see cref="CustomWord"/>, the trigger is <i>not</i> how the expansion is spelled — saying
/// "sig" produces a whole sign-off.
/// </summary>
public sealed class TextShortcut
{
    public string Id { get; set; } = Guid.NewGuid().ToString("n");

    /// <summary>What to say — e.g. <c>sig</c>.</summary>
    public string Spoken { get; set; } = "";

    /// <summary>What gets written — e.g. a multi-line sign-off. Multi-line replacements are
    /// supported.</summary>
    public string Replacement { get; set; } = "";

    public TextShortcut Copy() => new() { Id = Id, Spoken = Spoken, Replacement = Replacement };
}

/// <summary>
/// Applies shortcuts: replaces each spoken trigger in the final text with its replacement.
///
/// <para><b>Boundary-anchored and longest-first</b>: a trigger of <c>sig</c> must not eat the
/// first three letters of <c>signature</c>, and of two overlapping triggers the longer one wins.
/// It also never reads inside a word on either side.</para>
/// </summary>
public static class TextShortcutExpander
{
    public static string Apply(string text, IReadOnlyList<TextShortcut> shortcuts)
    {
        // An empty list of shortcuts returns the very same string instance, with no regex built.
        if (string.IsNullOrEmpty(text) || shortcuts.Count == 0) return text;

        // Longest first, so "send signature" is replaced before "sig" can claim part of it; ties
        // are ordered by text and then Id so the output does not depend on list order.
        var active = shortcuts
            .Where(s => !string.IsNullOrWhiteSpace(s.Spoken))
            .OrderByDescending(s => s.Spoken.Length)
            .ThenBy(s => s.Spoken, StringComparer.Ordinal)
            .ThenBy(s => s.Id, StringComparer.Ordinal)
            .ToArray();

        foreach (var s in active)
        {
            // A fresh regex is built per trigger on every call, so the cost grows with the number
            // of shortcuts times the text length.
            var rx = BoundaryRegex(s.Spoken);
            if (rx is null) continue;
            var replacement = s.Replacement;
            // The replacement is inserted literally, not as a replacement pattern, so a "$" or
            // "\" in it survives unchanged.
            text = rx.Replace(text, _ => replacement);
        }
        return text;
    }

    private static Regex? BoundaryRegex(string spoken)
    {
        // Allow any run of whitespace between the words, so "send signature" matches even if the
        // recogniser heard it as "send  signature" or across a line.
        var parts = spoken.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return null;

        // The lookarounds refuse a match with a letter or digit on either side, so "sig" matches
        // in "sig," but not in "signature" or "xsig"; IgnoreCase lets "Sig" trigger as well.
        var pattern = $@"(?<![\p{{L}}\p{{N}}]){string.Join(@"\s+", parts.Select(Regex.Escape))}(?![\p{{L}}\p{{N}}])";
        return new Regex(pattern, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    }
}

/// <summary>
/// Where the user's dictionary and shortcuts live, and the one place that reads and writes them.
///
/// <para>Persisted and thread-safe, with a change event.</para>
/// </summary>
public sealed class VocabularyStore
{
    /// <summary>
    /// Both words and shortcuts share one file, so every save rewrites both lists together.
    /// </summary>
    private static string FilePath => Storage.PathTo("dictionary.json");

    public event Action? Changed;

    private readonly object gate = new();
    private readonly List<CustomWord> words;
    private readonly List<TextShortcut> shortcuts;
    private bool isEnabled;
    /// <summary>
    /// Set when the file was there but could not be read: the first save copies it aside to
    /// dictionary.json.bak before replacing it, so the words and shortcuts in it are never lost.
    /// </summary>
    private bool keepUnreadFile;

    /// <summary>
    /// The lists are taken as they are, not copied; only Load calls this, and it passes lists it
    /// has just built.
    /// </summary>
    private VocabularyStore(List<CustomWord> words, List<TextShortcut> shortcuts, bool isEnabled)
    {
        this.words = words;
        this.shortcuts = shortcuts;
        this.isEnabled = isEnabled;
    }

    public static VocabularyStore Load()
    {
        bool unread = false;
        try
        {
            if (File.Exists(FilePath))
            {
                // A missing file, unreadable JSON or a JSON null all end in an empty store that is
                // enabled, never in an exception.
                var doc = JsonSerializer.Deserialize<Document>(File.ReadAllText(FilePath));
                if (doc is not null)
                {
                    // Drop empty rows rather than carrying a canonical that can never match.
                    var w = doc.Words.Where(w => !string.IsNullOrWhiteSpace(w.Canonical)).ToList();
                    var s = doc.Shortcuts.Where(s => !string.IsNullOrWhiteSpace(s.Spoken)).ToList();
                    return new VocabularyStore(w, s, doc.IsEnabled);
                }
            }
        }
        catch { unread = true; /* fall through to empty */ }
        // A store that has fallen back to empty writes its lists over the file at the first
        // change, once an unreadable file has been copied aside.
        return new VocabularyStore(new List<CustomWord>(), new List<TextShortcut>(), isEnabled: true) { keepUnreadFile = unread };
    }

    /// <summary>
    /// Callers get copies, so editing a returned word changes nothing until it is passed back
    /// through UpdateWord.
    /// </summary>
    public IReadOnlyList<CustomWord> Words() { lock (gate) return words.Select(w => w.Copy()).ToArray(); }
    public IReadOnlyList<TextShortcut> Shortcuts() { lock (gate) return shortcuts.Select(s => s.Copy()).ToArray(); }
    public bool IsEnabled { get { lock (gate) return isEnabled; } }

    /// <summary>
    /// True only when at least one word is long enough for the matcher to consider; words below the
    /// minimum length are kept in the store but never applied.
    /// </summary>
    public bool HasActionableWords()
    {
        lock (gate)
            return words.Any(w => !w.IsTooShortToMatch);
    }

    public void SetEnabled(bool enabled) => Mutate(() => isEnabled = enabled);

    public void AddWord(CustomWord word) => Mutate(() => words.Add(word.Copy()));

    public void UpdateWord(CustomWord word) => Mutate(() =>
    {
        var i = words.FindIndex(w => w.Id == word.Id);
        var copy = word.Copy();
        // An Id that is not found is added as a new row rather than ignored, so an update after a
        // concurrent removal puts the row back.
        if (i >= 0) words[i] = copy; else words.Add(copy);
    });

    public void RemoveWord(string id) => Mutate(() => words.RemoveAll(w => w.Id == id));

    public void AddShortcut(TextShortcut shortcut) => Mutate(() => shortcuts.Add(shortcut.Copy()));

    public void UpdateShortcut(TextShortcut shortcut) => Mutate(() =>
    {
        var i = shortcuts.FindIndex(s => s.Id == shortcut.Id);
        var copy = shortcut.Copy();
        if (i >= 0) shortcuts[i] = copy; else shortcuts.Add(copy);
    });

    public void RemoveShortcut(string id) => Mutate(() => shortcuts.RemoveAll(s => s.Id == id));

    /// <summary>
    /// The change and the save happen under one lock, so the file never holds a half-applied change
    /// and two writers cannot interleave.
    /// </summary>
    private void Mutate(Action change)
    {
        lock (gate)
        {
            change();
            Persist();
        }
        // Raised outside the lock, so a handler can call back into the store without deadlocking.
        Changed?.Invoke();
    }

    private void Persist()
    {
        try
        {
            Directory.CreateDirectory(Storage.Dir);
            // The live lists are serialised while the lock is still held, so they cannot change
            // part-way through the write.
            var doc = new Document { IsEnabled = isEnabled, Words = words, Shortcuts = shortcuts };
            // A failed copy skips the write, so the unread file stays until a later change copies it.
            if (keepUnreadFile) { File.Copy(FilePath, FilePath + ".bak", overwrite: true); keepUnreadFile = false; }
            File.WriteAllText(FilePath, JsonSerializer.Serialize(doc, Options));
        }
        catch { /* memory still holds the change */ }
    }

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private sealed class Document
    {
        /// <summary>
        /// Written to the file with every save but never read back on Load.
        /// </summary>
        public int Version { get; set; } = 1;
        public bool IsEnabled { get; set; } = true;
        public List<CustomWord> Words { get; set; } = new();
        public List<TextShortcut> Shortcuts { get; set; } = new();
    }
}
