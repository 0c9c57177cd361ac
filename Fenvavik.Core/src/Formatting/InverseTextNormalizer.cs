namespace Fenvavik.Core.Formatting;

using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

/// <summary>
/// Turns spoken number runs into digits, line by line, through the NeMo text-processing engine
/// (<see cref="NemoTextProcessing"/>). Words that must stay words are masked before the engine
/// runs and restored afterwards. A line whose masks don't come back intact is left as it was.
/// </summary>
static class InverseTextNormalizer
{
    const RegexOptions Opts = RegexOptions.CultureInvariant;

    // A private-use character that never occurs in dictated text. It wraps each masked word.
    const string Marker = "\uF8FE";

    // Spoken symbol words. They are masked unless symbol conversion is asked for.
    static readonly HashSet<string> SymbolWords = new(System.StringComparer.Ordinal)
    {
        "period", "dash", "colon", "semicolon", "pipe", "slash", "backslash", "dot",
        "plus", "hash", "equals", "asterisk", "underscore", "tilde", "ampersand", "caret"
    };

    // Always masked, so a spoken address ("name at host dot com") is never read as anything else.
    static readonly HashSet<string> AlwaysMasked = new(System.StringComparer.Ordinal) { "at" };

    // A symbol word after one of these is a noun ("the dash") and stays a word.
    static readonly HashSet<string> Determiners = new(System.StringComparer.Ordinal)
    {
        "a", "an", "the", "this", "that", "these", "those", "my", "your", "his", "her",
        "its", "our", "their", "each", "every", "some", "any", "no", "one"
    };

    static readonly Regex PercentSpace = new(@"(?<=\d) +%", Opts);

    // A colon before a digit joins both sides ("port: 8080" -> "port:8080").
    static readonly Regex ColonBeforeDigit = new(@"(?<=\S) *: *(?=\d)", Opts);

    // A colon before a word gets no space before it and one after it.
    static readonly Regex ColonBeforeWord = new(@"(?<=\S) *: +(?=\S)", Opts);

    // A slash between two words joins them ("path / name" -> "path/name").
    static readonly Regex SlashRun = new(@"(?<=\S) */ *(?=\S)", Opts);

    static readonly Regex DotBeforeLower = new(@"(?<=\S) *\. *(?=[a-z0-9])", Opts);

    /// <summary>A dot with spaces before it is joined to the word before.</summary>
    static readonly Regex SpaceBeforeDot = new(@"(?<=\S) +\.", Opts);

    /// <summary>"localhost 8080" becomes "localhost:8080".</summary>
    static readonly Regex LocalhostPort = new(@"(?i)\b(localhost) +(?=\d)", Opts);

    public static string Apply(string text, bool convertSymbols)
    {
        if (!NemoTextProcessing.Available)
        {
            return text;
        }

        // Lines are normalized one at a time, so a number never spans a break made by the spoken
        // commands.
        string[] lines = text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            lines[i] = NormalizeLine(lines[i], convertSymbols);
        }
        return string.Join("\n", lines);
    }

    static string NormalizeLine(string line, bool convertSymbols)
    {
        if (!HasNonWhitespace(line))
        {
            return line;
        }

        int start = 0;
        while (start < line.Length && char.IsWhiteSpace(line[start]))
        {
            start++;
        }
        // Leading whitespace is kept apart and put back, because the engine may not preserve it.
        string indent = line[..start];

        var (masked, masks) = MaskGuardedWords(line[start..], !convertSymbols);
        string result = NemoTextProcessing.NormalizeSentence(masked);

        foreach (var (token, original) in masks)
        {
            // Each mask must come back exactly once, or the line is left as dictated.
            if (CountOccurrences(result, token) != 1)
            {
                // If a mask was dropped or duplicated by the engine, the line is left as dictated,
                // because partial restoration could misplace words.
                return line;
            }
            // Masks are restored in order. Token indices differ by digits, but each is wrapped in
            // markers on both sides, so "1" never matches inside "11".
            result = result.Replace(token, original, StringComparison.Ordinal);
        }

        // Catches a marker the engine split or merged, which survives the per-token checks.
        if (result.Contains(Marker, StringComparison.Ordinal))
        {
            return line;
        }

        result = PercentSpace.Replace(result, "%");
        if (convertSymbols)
        {
            result = JoinSymbols(result);
        }
        return indent + result;
    }

    static (string Masked, List<(string Token, string Original)> Masks) MaskGuardedWords(string text, bool maskAllSymbols)
    {
        string previous = "";
        var masks = new List<(string Token, string Original)>();
        // The text is split on single spaces only, so the masking sees tabs as part of a word.
        string[] words = text.Split(' ');

        for (int i = 0; i < words.Length; i++)
        {
            string core = TrimToAlphanumeric(words[i]);
            string lower = core.ToLowerInvariant();

            bool guarded = AlwaysMasked.Contains(lower)
                || (SymbolWords.Contains(lower) && (maskAllSymbols || Determiners.Contains(previous)));
            if (guarded)
            {
                string token = $"{Marker}{masks.Count}{Marker}";
                masks.Add((token, core));
                // Only the alphanumeric core is replaced, so punctuation such as "at," stays
                // outside the mask.
                words[i] = words[i].Replace(core, token, StringComparison.Ordinal);
            }

            // Stores the lowercase core, so a determiner with punctuation ("the,") still counts as
            // a determiner.
            previous = lower;
        }

        return (string.Join(" ", words), masks);
    }

    static string TrimToAlphanumeric(string token)
    {
        int start = 0;
        int end = token.Length;
        while (start < end && !char.IsLetterOrDigit(token[start]))
        {
            start++;
        }
        while (end > start && !char.IsLetterOrDigit(token[end - 1]))
        {
            end--;
        }
        return token[start..end];
    }

    static string JoinSymbols(string text)
    {
        string t = text;
        // The digit case runs first, so "port : 80" becomes "port:80" before the word rule adds a
        // space.
        t = ColonBeforeDigit.Replace(t, ":");
        t = ColonBeforeWord.Replace(t, ": ");
        t = SlashRun.Replace(t, "/");
        // Only a dot before a lowercase letter or digit is joined, so "host . com" becomes
        // "host.com" while a sentence stop before a capital keeps its space.
        t = DotBeforeLower.Replace(t, ".");
        t = SpaceBeforeDot.Replace(t, ".");
        t = LocalhostPort.Replace(t, "$1:");
        return t;
    }

    /// <summary>Does <paramref name="s"/> contain anything other than whitespace?</summary>
    static bool HasNonWhitespace(string s)
    {
        for (int i = 0; i < s.Length; i++)
        {
            if (!char.IsWhiteSpace(s[i]))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Count non-overlapping occurrences of <paramref name="needle"/>.</summary>
    static int CountOccurrences(string haystack, string needle)
    {
        int n = 0;
        int at = 0;
        while ((at = haystack.IndexOf(needle, at, System.StringComparison.Ordinal)) >= 0)
        {
            n++;
            at += needle.Length;
        }
        return n;
    }

}
