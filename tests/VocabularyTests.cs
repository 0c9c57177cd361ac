using Fenvavik.Core;
using Fenvavik.Core.Vocabulary;

namespace Fenvavik.Tests;

public class VocabularyTests
{
    private static readonly CustomWord MemAlign = new() { Canonical = "MemAlign" };

    [Fact]
    public void VocabularySavesAndLoads()
    {
        using var data = new TempData();
        var store = VocabularyStore.Load();
        // Every change saves at once; the second Load sees it with no explicit save call.
        store.AddWord(new CustomWord { Canonical = "kubectl", Aliases = ["cube control"] });
        store.AddShortcut(new TextShortcut { Spoken = "sig", Replacement = "Best,\nSam" });
        store.SetEnabled(false);

        var again = VocabularyStore.Load();
        Assert.False(again.IsEnabled);
        Assert.Equal(["cube control"], Assert.Single(again.Words()).Aliases);
        Assert.Equal("Best,\nSam", Assert.Single(again.Shortcuts()).Replacement);
    }

    [Fact]
    public void AShortcutExpands()
    {
        var sig = new TextShortcut { Spoken = "sig", Replacement = "Best,\nSam" };
        // The replacement goes in verbatim, newline included.
        Assert.Equal("Thanks. Best,\nSam", TextShortcutExpander.Apply("Thanks. sig", [sig]));
    }

    [Fact]
    public void AMisheardWordIsCorrectedAndATooShortOneLeftAlone()
    {
        // Two spoken pieces join into the canonical form regardless of case.
        Assert.Equal("Run MemAlign today.", CustomVocabularyMatcher.Apply("Run mem align today.", [MemAlign]));
        // An alias of a word too short to match is ignored, even as an exact phrase.
        var tooShort = new CustomWord { Canonical = "C#", Aliases = ["see sharp"] };
        Assert.Equal("I like see sharp.", CustomVocabularyMatcher.Apply("I like see sharp.", [tooShort]));
    }

    [Fact]
    public void ShortcutsRespectWordBoundariesAndTheLongerTrigger()
    {
        TextShortcut[] shortcuts =
        [
            new() { Spoken = "sig", Replacement = "S" },
            new() { Spoken = "send sig", Replacement = "$1 sent" },
        ];
        // "sig" inside "signature" stays; only a whole-word trigger expands.
        Assert.Equal("My signature, S.", TextShortcutExpander.Apply("My signature, sig.", shortcuts));
        // The longer trigger wins over "sig", matching across case and a doubled space; "$1" stays
        // literal, not a regex group reference.
        Assert.Equal("$1 sent now", TextShortcutExpander.Apply("Send  sig now", shortcuts));
    }

    [Theory]
    [InlineData("MemAlign is set.")]            // already right: never touched
    [InlineData("the memalignment code")]       // inside a longer word
    [InlineData("mem\nalign")]                  // a term never spans a line break
    [InlineData("the main line")]               // too far from the word
    public void TheMatcherLeavesTextThatIsNotTheWord(string text) =>
        Assert.Equal(text, CustomVocabularyMatcher.Apply(text, [MemAlign]));

    /// <summary>
    /// Raw length isn't the measure: five-character "a.b.c" is refused while four-letter "gRPC"
    /// passes.
    /// </summary>
    [Theory]
    [InlineData("C#", true)]
    [InlineData("a.b.c", true)]
    [InlineData("gRPC", false)]
    public void ShortWordsAreRefused(string canonical, bool tooShort) =>
        Assert.Equal(tooShort, CustomVocabularyMatcher.IsTooShortToMatch(canonical));

    [Fact]
    public void ADamagedDictionaryLoadsEmptyAndBlankRowsAreDropped()
    {
        using var data = new TempData();
        Directory.CreateDirectory(Storage.Dir);
        // Rows with a blank canonical or an empty spoken form are dropped on load.
        File.WriteAllText(Storage.PathTo("dictionary.json"),
            """{ "IsEnabled": true, "Words": [ { "Canonical": " " }, { "Canonical": "FastAPI" } ], "Shortcuts": [ { "Spoken": "" } ] }""");
        var store = VocabularyStore.Load();
        Assert.Equal("FastAPI", Assert.Single(store.Words()).Canonical);
        Assert.Empty(store.Shortcuts());

        File.WriteAllText(Storage.PathTo("dictionary.json"), "null");
        // A JSON null loads as an empty store, enabled by default.
        Assert.True(VocabularyStore.Load() is { IsEnabled: true } empty && empty.Words().Count == 0);

        File.WriteAllText(Storage.PathTo("dictionary.json"), "{ not json");
        // Saving over an unreadable file keeps its old text as dictionary.json.bak.
        VocabularyStore.Load().AddWord(MemAlign);
        Assert.Equal("{ not json", File.ReadAllText(Storage.PathTo("dictionary.json.bak")));
    }
}
