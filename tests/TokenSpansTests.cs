using Fenvavik.Speech;

namespace Fenvavik.Tests;

public class TokenSpansTests
{
    /// <summary>"the fenvavik app", one word cut into three pieces; each token's middle is noted.</summary>
    private static readonly TokenTiming[] Tokens =
    [
        new("▁the", 0.00f),     // middle 0.20
        new("▁fen", 0.40f),     // 0.48
        new("va", 0.56f),       // 0.64
        new("vik", 0.72f),      // 0.96
        new("▁app", 1.20f),     // 1.36, the last token being 0.32 s wide
    ];

    [Theory]
    [InlineData(0.62, 0.66, "fenvavik")]          // only "va" lies inside: grown to its whole word
    [InlineData(0.30, 0.40, "the fenvavik")]      // "the" comes in through the slack
    [InlineData(1.45, 1.50, "app")]               // the last token is taken to run 0.32 s
    [InlineData(2.00, 3.00, null)]                // past the tokens
    public void WordsAcrossGrowsTheWindowToWholeWords(double start, double end, string? words)
    {
        Assert.Equal(words, TokenSpans.WordsAcross(Tokens, start, end));
    }

    [Fact]
    public void WordsAcrossNoTokensIsNoSpan()
    {
        Assert.Null(TokenSpans.WordsAcross([], 0, 10));
    }
}
