namespace Fenvavik.Core.Formatting;

using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Deterministic text cleanup: pure functions only. It changes whitespace, punctuation and
/// capitalisation, plus whatever the <see cref="FormattingStyle"/> asks for.
///
/// The steps run in this order: spoken commands, filler and repeat removal, spoken email
/// addresses, number conversion and emoji removal. A spacing tidy follows, then the email shaper
/// and capitalisation.
/// </summary>
public static class DeterministicFormatter
{
    const RegexOptions Opts = RegexOptions.CultureInvariant;

    /// <summary>Is NeMo inverse-text normalization loaded in this process?</summary>
    public static bool NumberConversionAvailable => NemoTextProcessing.Available;

    /// <summary>NeMo's version string, or null if it isn't loaded.</summary>
    public static string NumberEngineVersion => NemoTextProcessing.Version;

    /// <summary>
    /// Runs each enabled step once, in the order given in the class summary. An empty string passes
    /// through every step and comes back empty.
    /// </summary>
    public static string Clean(string text, FormattingStyle style)
    {
        string t = text;

        if (style.SpokenCommands)
        {
            // Paragraphs go first. The line pattern would also match inside nothing here, but each
            // pattern swallows the comma or stop and the spaces around the command, so "end, new
            // paragraph, next" becomes "end\n\nnext".
            t = NewParagraph.Replace(t, "\n\n");
            t = NewLine.Replace(t, "\n");
        }

        if (style.RemoveFillers)
        {
            t = Filler.Replace(t, "");
            // Fillers are dropped before repeats collapse, so "the um the" leaves "the the", which
            // can then collapse to "the".
            t = RepeatedPhrase.Replace(t, CollapseRepeats);
        }

        // Spoken email addresses go through before spacing, so the tidy-up below removes the
        // spaces they leave behind. This is separate from the Email register shaper below, which
        // applies only when EmailShape is asked for.
        t = SpokenEmail.Apply(t);

        // Number conversion comes after the spoken-command step on purpose: "new line" must never
        // be taken for a number, and the conversion works line by line.
        if (style.NumbersAsDigits)
        {
            t = InverseTextNormalizer.Apply(t, style.SpokenSymbols);
        }

        if (!style.KeepEmoji)
        {
            t = StripEmoji(t);
        }

        // Spacing tidy of the joins just made, so the register shaper sees close to final text.
        t = SpaceBeforePunctuation.Replace(t, "$1");
        // Filler removal can leave ", ," where a filler sat between two commas. This folds that
        // into one comma.
        t = DoubledComma.Replace(t, ",");
        // The lookarounds spare ellipses and "?!" runs. Only a lone ., ! or ? followed by a stray
        // full stop is reduced: "done.." becomes "done.", but "wait..." stays.
        t = DoubledStop.Replace(t, "$1");
        // Trailing blanks go before runs are folded and leading blanks are removed, so the blanks
        // on either side of a line break are cleared without folding a single space.
        t = TrailingSpaceOnLine.Replace(t, "\n");
        t = RunOfSpaces.Replace(t, " ");
        t = LeadingSpaceOnLine.Replace(t, "\n");
        // The text has not been trimmed yet, so a leading comma left by an opening filler is
        // matched at the very start.
        t = OrphanPunctuation.Replace(t, "");
        t = t.Trim();

        if (style.EmailShape)
        {
            // Shaping runs on tidied text, because its anchors (^ for the greeting, \z for the
            // sign-off) rely on the text having no leading or trailing blanks.
            t = EmailShaper.Apply(t);
        }

        switch (style.Capitalization)
        {
            case Capitalization.Lowercase:
                t = t.ToLowerInvariant();
                break;
            case Capitalization.Sentence:
                // Code mode keeps the casing as spoken even when sentence case is asked for.
                if (!style.CodeMode)
                {
                    t = CapitalizeSentenceStarts(t);
                    // Weekday matches lowercase names only, so only the first letter is raised.
                    // "friday" becomes "Friday".
                    t = Weekday.Replace(t, m => char.ToUpperInvariant(m.Value[0]) + m.Value[1..]);
                    // The lookbehind excludes '.' and '-', so "e.i" and "x-i" keep their lowercase
                    // i. The lookahead limits matches to "i" alone or to "i'll", "i'm", "i've" and
                    // "i'd".
                    t = PronounI.Replace(t, "I");
                }
                break;
            case Capitalization.AsSpoken:
                break;
        }

        // Only one final full stop is dropped, and only after capitalisation, so a trailing "..."
        // loses a single dot.
        if (style.Punctuation == Punctuation.Minimal && t.EndsWith('.'))
        {
            t = t[..^1];
        }

        return t;
    }

    // ---------------------------------------------------------------- spoken cleanup

    /// <summary>
    /// Collapse a repeated span to a single copy. A single word from <see cref="DoubledWords"/> is
    /// kept as said, and so is a span made only of spoken digits and symbols.
    /// </summary>
    static string CollapseRepeats(Match m)
    {
        // The match is the whole repeated span, and the group holds one copy. Returning m.Value
        // keeps what was said, and returning unit collapses it.
        string unit = m.Groups["unit"].Value;
        string[] words = unit.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

        // The exemption covers a single word only. "no no" is kept, but "thank you thank you" has
        // two words and collapses.
        if (words.Length == 1 && DoubledWords.Contains(words[0]))
        {
            return m.Value;
        }

        foreach (string word in words)
        {
            // One word outside SpokenForms is enough to collapse the span, so "one two one two" is
            // kept and "one day one day" becomes "one day".
            if (!SpokenForms.Contains(word))
            {
                return unit;
            }
        }

        return m.Value;
    }

    /// <summary>
    /// The optional leading comma and trailing comma are consumed with the filler, so "so, um,
    /// then" becomes "so then" rather than leaving ", ,".
    /// </summary>
    static readonly Regex Filler = new(
        @"(?i)(?:,[ \t]*)?(?<![\p{L}\p{N}'’])(?:u+m+|u+h+|uhm|erm+)(?![\p{L}\p{N}'’]),?",
        RegexOptions.CultureInvariant);

    // A span of one to four space-separated words, said twice or more in a row. It uses a
    // backreference rather than hand-unrolled copies, so a repeat of any length collapses in one pass.
    static readonly Regex RepeatedPhrase = new(
        @"(?i)(?<![\p{L}\p{N}'’])"
        + @"(?<unit>[\p{L}'’]+(?:[ \t]+[\p{L}'’]+){0,3}?)"
        + @"(?:(?:[ \t]*,)?[ \t]+\k<unit>)+"
        + @"(?![\p{L}\p{N}'’])",
        RegexOptions.CultureInvariant);

    // Words that are often doubled on purpose ("that that", "no no", "blah blah"). A repeat made of
    // a single one of these is kept. "thank you thank you" still becomes "thank you".
    static readonly HashSet<string> DoubledWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "no", "so", "that", "had", "has", "have", "is", "was", "were", "are", "be", "been",
        "do", "does", "did", "can", "very", "really", "well", "yeah", "bye", "ha", "aye", "blah"
    };

    // Spoken digits and symbols. A repeat made only of these ("one one two") is meant and kept.
    static readonly HashSet<string> SpokenForms = new(StringComparer.OrdinalIgnoreCase)
    {
        "oh", "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine",
        "ten", "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen",
        "eighteen", "nineteen", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty",
        "ninety", "hundred", "thousand", "million", "billion",
        "point", "double", "triple", "dot", "dash", "colon", "semicolon", "slash", "backslash",
        "comma", "hash", "star", "plus", "minus", "equals", "underscore", "percent"
    };

    /// <summary>
    /// The optional punctuation and \s* around the command absorb the separators, so no spacing is
    /// left at the break. \s also eats existing newlines next to the command.
    /// </summary>
    static readonly Regex NewParagraph = new(
        @"(?i)[,;]?\s*\bnew paragraph\b[,.;:]?\s*", RegexOptions.CultureInvariant);

    static readonly Regex NewLine = new(
        @"(?i)[,;]?\s*\bnew line\b[,.;:]?\s*", RegexOptions.CultureInvariant);

    /// <summary>
    /// Leaves a space before punctuation only when a line break sits in between.
    /// </summary>
    static readonly Regex SpaceBeforePunctuation = new(@"[ \t]+([,.;:!?])", RegexOptions.CultureInvariant);
    static readonly Regex DoubledComma = new(@",\s*,", RegexOptions.CultureInvariant);
    static readonly Regex DoubledStop = new(@"(?<![.!?])([.!?])[ \t]*\.(?![.!?])", RegexOptions.CultureInvariant);
    static readonly Regex TrailingSpaceOnLine = new(@"[ \t]+\n", RegexOptions.CultureInvariant);
    static readonly Regex RunOfSpaces = new(@"[ \t]{2,}", RegexOptions.CultureInvariant);
    static readonly Regex LeadingSpaceOnLine = new(@"\n[ \t]+", RegexOptions.CultureInvariant);

    // Punctuation left with nothing before it where a whole phrase was cut. The tidy passes above
    // handle it elsewhere. This catches the one case they can't: the text opening with it.
    static readonly Regex OrphanPunctuation = new(@"^[,.;:]+\s*", RegexOptions.CultureInvariant);

    static readonly Regex Weekday = new(
        @"(?<![\p{L}\p{N}'’])(?:monday|tuesday|wednesday|thursday|friday|saturday|sunday)(?![\p{L}\p{N}])",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Applied after sentence capitalisation, which has already raised a sentence-initial "i". This
    /// pass catches the mid-sentence ones.
    /// </summary>
    static readonly Regex PronounI = new(
        @"(?<![\p{L}\p{N}'’.\-])i(?=$|[ \t\n]|[,;:!?]|['’](?:ll|m|ve|d)\b)",
        RegexOptions.CultureInvariant);

    // ---------------------------------------------------------------- Cleaning

    /// <summary>
    /// Capitalise the first letter of the text, of each line, and after ., ! or ? followed by
    /// whitespace. An opening quote or bracket may stand before that letter ("Really," she said).
    /// The rule is syntactic, not semantic.
    ///
    /// Works on codepoints rather than UTF-16 chars, so surrogate pairs are never split.
    /// </summary>
    static string CapitalizeSentenceStarts(string text)
    {
        var sb = new StringBuilder(text.Length);
        Span<char> buf = stackalloc char[2];
        // Starts true, so the first letter of the text is raised even after a leading quote or
        // bracket.
        bool atSentenceStart = true;
        bool afterPunct = false;

        foreach (Rune rune in text.EnumerateRunes())
        {
            // A closing quote or bracket may sit between the stop and the whitespace: "... said." Right.
            if (afterPunct)
            {
                if (Rune.IsWhiteSpace(rune))
                {
                    atSentenceStart = true;
                    afterPunct = false;
                }
                else if (!IsCloser(rune.Value))
                {
                    afterPunct = false;
                }
            }

            // Only letters are raised. Digits, symbols and openers leave the flag set until a
            // letter appears or another character clears it.
            if (atSentenceStart && Rune.IsLetter(rune))
            {
                Append(sb, Rune.ToUpperInvariant(rune), buf);
                atSentenceStart = false;
                continue;
            }

            Append(sb, rune, buf);
            int c = rune.Value;

            // A stop only arms afterPunct. Capitalisation waits for whitespace, so "3.5" and "e.g"
            // are never raised.
            if (c is '.' or '!' or '?')
            {
                afterPunct = true;
            }
            else if (IsNewline(c))
            {
                atSentenceStart = true;
            }
            else if (!Rune.IsWhiteSpace(rune) && !IsOpener(c))
            {
                // Blanks and opening quotes keep the sentence start pending, so in "(really" the r
                // is raised.
                atSentenceStart = false;
            }
        }
        return sb.ToString();
    }

    // Line breaks: \n \v \f \r, NEL, line separator and paragraph separator.
    static bool IsNewline(int c) => c is 0x0A or 0x0B or 0x0C or 0x0D or 0x85 or 0x2028 or 0x2029;

    static bool IsOpener(int c) => c is '"' or '\'' or '(' or '‘' or '“';
    static bool IsCloser(int c) => c is '"' or '\'' or ')' or '’' or '”';

    // ---------------------------------------------------------------- emoji

    /// <summary>
    /// Drop emoji when the style asks for it. Joiners, the emoji variation selector and skin tone
    /// modifiers go with them, so no invisible remains are left behind.
    /// </summary>
    static string StripEmoji(string text)
    {
        var sb = new StringBuilder(text.Length);
        Span<char> buf = stackalloc char[2];
        bool removed = false;

        foreach (Rune rune in text.EnumerateRunes())
        {
            if (IsEmoji(rune.Value))
            {
                removed = true;
                continue;
            }
            // After a removed emoji, a blank is dropped when one already precedes it. The gap the
            // emoji leaves does not widen, and text without emoji is untouched.
            bool blank = rune.Value is ' ' or '\t';
            // Only a blank that directly follows an existing blank is dropped, and only while the
            // removed flag is set. "a 😀 b" becomes "a b".
            if (removed && blank && sb.Length > 0 && (sb[^1] == ' ' || sb[^1] == '\t'))
            {
                continue;
            }
            // A non-blank ends the removal state, so double spaces later in the text are left to
            // the spacing tidy.
            if (!blank)
            {
                removed = false;
            }
            Append(sb, rune, buf);
        }

        return sb.ToString();
    }

    static bool IsEmoji(int c)
    {
        foreach ((int lo, int hi) in EmojiRanges)
        {
            if (c >= lo && c <= hi) return true;
        }
        return false;
    }

    static void Append(StringBuilder sb, Rune rune, Span<char> buf)
    {
        // The two-char buffer fits any rune, because a supplementary codepoint encodes as a
        // surrogate pair.
        sb.Append(buf[..rune.EncodeToUtf16(buf)]);
    }

    // These are stripped wherever they sit. ZWJ joins emoji into one sequence, the variation
    // selector forces emoji presentation, and skin tone modifiers follow a base character. The
    // single emoji in the BMP and the emoji blocks of the supplementary planes follow.
    static readonly (int Lo, int Hi)[] EmojiRanges =
    {
        (0x200D, 0x200D), (0xFE0F, 0xFE0F), (0x1F3FB, 0x1F3FF), (0x231A, 0x231B), (0x23E9, 0x23EC),
        (0x23F0, 0x23F0), (0x23F3, 0x23F3), (0x25FD, 0x25FE), (0x2614, 0x2615), (0x2648, 0x2653),
        (0x267F, 0x267F), (0x2693, 0x2693), (0x26A1, 0x26A1), (0x26AA, 0x26AB), (0x26BD, 0x26BE),
        (0x26C4, 0x26C5), (0x26CE, 0x26CE), (0x26D4, 0x26D4), (0x26EA, 0x26EA), (0x26F2, 0x26F3),
        (0x26F5, 0x26F5), (0x26FA, 0x26FA), (0x26FD, 0x26FD), (0x2705, 0x2705), (0x270A, 0x270B),
        (0x2728, 0x2728), (0x274C, 0x274C), (0x274E, 0x274E), (0x2753, 0x2755), (0x2757, 0x2757),
        (0x2795, 0x2797), (0x27B0, 0x27B0), (0x27BF, 0x27BF), (0x2B1B, 0x2B1C), (0x2B50, 0x2B50),
        (0x2B55, 0x2B55), (0x1F004, 0x1F004), (0x1F0CF, 0x1F0CF), (0x1F18E, 0x1F18E), (0x1F191, 0x1F19A),
        (0x1F1E6, 0x1F1FF), (0x1F201, 0x1F202), (0x1F21A, 0x1F21A), (0x1F22F, 0x1F22F),
        (0x1F232, 0x1F23A), (0x1F250, 0x1F251), (0x1F300, 0x1FAFF),
    };
}

/// <summary>
/// Spoken-email shaping for the Email register. It is deterministic and made of pure functions.
/// It changes only whitespace and punctuation: the greeting gets its own line, paragraph breaks
/// go before sentences that signal a new point, and the sign-off moves onto lines of its own.
/// </summary>
internal static class EmailShaper
{
    const RegexOptions Opts = RegexOptions.CultureInvariant;

    // A greeting must open the text, and a sign-off must close it with at most a name after it.
    // Anything that doesn't fit is left alone.
    const string Title = @"(?:(?i:mr|mrs|ms|miss|dr|prof|sir)\.?[ \t]+)?";
    /// <summary>
    /// The name is one to four capitalised words with an optional title. Lowercase words never
    /// match, so "hi everyone" is taken through the fixed list instead.
    /// </summary>
    const string Name = Title + @"\p{Lu}[\p{L}'’\-]+(?:[ \t]+\p{Lu}[\p{L}'’\-]+){0,3}";

    /// <summary>
    /// Longer alternatives come first, so "best regards" matches before "best" and "thanks a lot"
    /// matches before "thanks".
    /// </summary>
    const string SignWords =
        "best regards|kind regards|warm regards|warmest regards|all the best|yours sincerely|"
        + "yours truly|many thanks|thanks a lot|thank you|talk soon|thanks|regards|sincerely|"
        + "cheers|best";

    public static string Apply(string text)
    {
        // The count of 1 and the ^ anchor limit shaping to a greeting that opens the text. A
        // greeting must be followed by a comma or "!" and then text, or it is left alone.
        string t = Salutation.Replace(text,
            m => m.Groups["who"].Success
                ? $"{m.Groups["greet"].Value} {m.Groups["who"].Value},\n\n"
                : $"{m.Groups["greet"].Value},\n\n", 1);

        // Applied after the greeting, so its break sits after the greeting's own "\n\n" and never
        // merges with it.
        t = ParagraphStart.Replace(t, "\n\n");

        // \z anchors the sign-off to the very end, so "thanks" in mid-text is never moved.
        return SignOff.Replace(t,
            m => m.Groups["who"].Success
                ? $"\n\n{m.Groups["sign"].Value},\n{m.Groups["who"].Value}"
                : $"\n\n{m.Groups["sign"].Value},", 1);
    }

    static readonly Regex Salutation = new(
        @"^(?<greet>(?i:good morning|good afternoon|good evening|hi there|hello|hey|hi|dear))\b"
        + @"(?:[ \t]+(?<who>" + Name + @"|(?i:there|all|everyone|team|folks)))?"
        + @"[ \t]*[,!][ \t]*(?=[\p{L}\p{N}])",
        RegexOptions.CultureInvariant);

    // The sign-off follows the end of a sentence or a line break. A negative lookahead on
    // SignWords guards the optional name, so a second sign-off word is never taken for the name.
    static readonly Regex SignOff = new(
        @"(?:(?<=[.!?])[ \t\n]*|(?<=[^\s])[ \t]*\n[ \t\n]*)"
        + @"(?<sign>(?i:" + SignWords + @"))[ \t]*[,.!]?[ \t\n]*"
        + @"(?<who>(?!(?i:" + SignWords + @")\b)" + Name + @")?[ \t]*[.!]?[ \t\n]*\z",
        RegexOptions.CultureInvariant);

    static readonly Regex ParagraphStart = new(
        @"(?<=[.!?])[ \t]+(?=(?i:also|additionally|in addition|moreover|furthermore|however|"
        + @"that said|meanwhile|separately|on another note|by the way|one more thing|"
        + @"please note|let me know|finally|lastly|in short)\b)",
        RegexOptions.CultureInvariant);
}
