namespace Fenvavik.Speech;

/// <summary>
/// Recovering the words an <see cref="Transcription"/>'s token timings cover. Pure lexical matching;
/// nothing here touches a model.
/// </summary>
public static class TokenSpans
{
    /// <summary>
    /// The words of <paramref name="tokens"/> whose timing falls within <c>[start, end]</c> (±
    /// <paramref name="slack"/>), regrown to whole words: both ends are extended to a word boundary
    /// (SentencePiece-style: a leading space or ▁ opens a word).
    /// </summary>
    public static string? WordsAcross(TokenTiming[] tokens, double start, double end, double slack = 0.12)
    {
        // No tokens means no timings to match, so the span has no words rather than an empty
        // string.
        if (tokens.Length == 0)
        {
            return null;
        }
        var first = -1;
        var last = -1;
        for (var token = 0; token < tokens.Length; token++)
        {
            // Each token's audio runs from its start to the next one's; one with no successor gets a
            // plausible syllable's width.
            var until = token + 1 < tokens.Length ? tokens[token + 1].Start : tokens[token].Start + 0.32f;
            // A token counts when the midpoint of its audio falls inside the window, so a token
            // straddling an edge is kept only if most of it lies inside.
            var middle = (tokens[token].Start + until) / 2;
            if (middle >= start - slack && middle <= end + slack)
            {
                if (first < 0)
                {
                    first = token;
                }
                last = token;
            }
        }
        if (first < 0)
        {
            return null;
        }
        // Walk back to the token that opens the word; token 0 is accepted as a start even without
        // a marker.
        while (first > 0 && !StartsWord(tokens[first].Token))
        {
            first--;
        }
        // Extend forward until the next token opens a new word, so the last word is never cut
        // mid-piece.
        while (last + 1 < tokens.Length && !StartsWord(tokens[last + 1].Token))
        {
            last++;
        }
        // Markers become spaces and the outer ones are trimmed; a span of only markers yields null
        // below.
        var text = string.Concat(tokens[first..(last + 1)].Select(t => t.Token)).Replace('▁', ' ').Trim();
        return text.Length == 0 ? null : text;
    }

    private static bool StartsWord(string token) => token.StartsWith(' ') || token.StartsWith('▁');
}
