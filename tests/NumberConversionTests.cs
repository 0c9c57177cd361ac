/*
 * Checks that DeterministicFormatter.Clean turns spoken numbers into digits and spoken symbols
 * into characters. Every case goes through one helper that always asks for digits and turns
 * symbols and commands on only where a test needs them. Each result is compared with an exact
 * string, including the capitalised first letter.
 */
using Fenvavik.Core.Formatting;

namespace Fenvavik.Tests;

/// <summary>
/// Number and symbol conversion through the formatter, with the native engine built beside the
/// tests from stubs/text_processing_rs.
/// </summary>
public class NumberConversionTests
{
    /// <summary>
    /// Builds a fresh FormattingStyle on each call with NumbersAsDigits on. Symbols and commands
    /// default to off, so each test turns on only what it checks.
    /// </summary>
    private static string Clean(string text, bool symbols = false, bool commands = false) =>
        DeterministicFormatter.Clean(text, new FormattingStyle
        {
            NumbersAsDigits = true,
            SpokenSymbols = symbols,
            SpokenCommands = commands
        });

    [Fact]
    public void SpokenNumbersBecomeDigits()
    {
        // If number conversion is unavailable, the test fails here, before any string comparison.
        Assert.True(DeterministicFormatter.NumberConversionAvailable);
        // "two thousand and twenty four" must come out as the single number 2024, not 2000 and 24.
        // "three point five percent" collapses to 3.5%.
        Assert.Equal("We shipped 2024 orders, up 3.5% on last year.",
            Clean("we shipped two thousand and twenty four orders, up three point five percent on last year."));
    }

    [Theory]
    [InlineData("the notes are in home slash sam slash notes", "The notes are in home/sam/notes")]
    [InlineData("open example dot com colon eighty eighty", "Open example.com:8080")]
    [InlineData("press the dash key", "Press the dash key")]
    [InlineData("mail sam at work dot com", "Mail sam at work.com")]
    public void SpokenSymbolsJoinUnlessTheyAreNouns(string spoken, string expected)
    {
        // The rows expect symbols to join their neighbours without spaces in paths and host names.
        // "dash" after "the" and "at" in "sam at work" stay as words.
        Assert.Equal(expected, Clean(spoken, symbols: true));
    }

    [Fact]
    public void MaskedWordsComeBackInTheirPlaces()
    {
        // Eleven masks, so the eleventh's index holds the first's.
        Assert.Equal("Steps 1 dash 2 dot 3 slash 4 colon 5 pipe 6 plus 7 hash 8 equals 9 tilde 10 caret 11 at 12",
            Clean("steps one dash two dot three slash four colon five pipe six plus seven hash eight equals nine tilde ten caret eleven at twelve"));
    }

    [Fact]
    public void EachLineIsConvertedOnItsOwn()
    {
        // With commands on, "new line" becomes a line break, and the twenty and four on either
        // side of it stay 20 and 4 rather than merging into 24.
        Assert.Equal("Chapter 20\n4 more", Clean("chapter twenty new line four more", commands: true));
    }
}
