namespace Fenvavik.App;

using Fenvavik.Core.Formatting;

/// <summary>One run of a preview string, flagged if dictation produced it.</summary>
public readonly record struct StyleRun(string Text, bool Accent);

/// <summary>
/// The live preview under the Dictation Style rows. No audio here: <c>DeterministicFormatter</c>
/// cleans a finished string.
/// </summary>
internal static class StylePreview
{
    /// <summary>
    /// Keyed by everything that shapes the output, so repeat redraws of the same card skip the
    /// formatter; entries are never evicted.
    /// </summary>
    private static readonly Dictionary<string, IReadOnlyList<StyleRun>> Cache = new(StringComparer.Ordinal);

    /// <summary>
    /// Apart from <paramref name="style"/> every flag an app type picks is dropped: a row
    /// previews the style, never the app type it is being edited under.
    /// </summary>
    internal static IReadOnlyList<StyleRun> Build(string source, FormattingStyle style)
    {
        // Works on a copy so the style being edited keeps its own digit, symbol and email flags.
        var shaped = style.Copy();
        shaped.NumbersAsDigits = false;
        shaped.SpokenSymbols = false;
        shaped.EmailShape = false;

        // Fields the formatter sees but that are reset above stay out of the key; the source goes
        // last so any separator inside it cannot shift the flag fields.
        var key = string.Join('|', shaped.Capitalization, shaped.Punctuation, shaped.CodeMode,
            shaped.RemoveFillers, shaped.KeepEmoji, shaped.SpokenCommands, source);
        if (Cache.TryGetValue(key, out var cached))
        {
            return cached;
        }

        string cleaned;
        try
        {
            cleaned = DeterministicFormatter.Clean(source, shaped);
        }
        catch
        {
            // A failed clean shows the raw sentence unflagged and uncached. Unflagged beats wrong.
            return [new StyleRun(source, false)];
        }

        var runs = Highlight(cleaned, shaped);
        Cache[key] = runs;
        return runs;
    }

    /// <summary>
    /// Flags the first letter of each sentence under sentence casing, and a closing
    /// full stop when the style keeps one.
    /// </summary>
    private static IReadOnlyList<StyleRun> Highlight(string text, FormattingStyle style)
    {
        if (text.Length == 0)
        {
            return [];
        }

        var flagged = new bool[text.Length];

        // Code mode keeps casing as spoken, so no capital is credited to the style there.
        if (style.Capitalization == Capitalization.Sentence && !style.CodeMode)
        {
            var capitalNext = true;
            for (var i = 0; i < text.Length; i++)
            {
                if (capitalNext && char.IsLetter(text[i]))
                {
                    flagged[i] = true;
                    capitalNext = false;
                }

                // A terminator re-arms capitalising, so in "Buy oat milk. Book" both B's are
                // flagged.
                if (text[i] is '.' or '?' or '!')
                {
                    capitalNext = true;
                }
            }
        }

        // Only a trailing full stop counts; a closing question or exclamation mark is treated as
        // the speaker's own.
        if (style.Punctuation == Punctuation.Full && text.EndsWith('.'))
        {
            flagged[^1] = true;
        }

        var runs = new List<StyleRun>();
        var begin = 0;
        // Splits into runs wherever the flag changes; "Hi there." under formal gives "H"(flagged),
        // "i there", "."(flagged).
        for (var i = 1; i <= text.Length; i++)
        {
            if (i == text.Length || flagged[i] != flagged[begin])
            {
                runs.Add(new StyleRun(text[begin..i], flagged[begin]));
                begin = i;
            }
        }

        return runs;
    }
}
