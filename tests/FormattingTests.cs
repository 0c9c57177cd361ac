/*
 * Checks DeterministicFormatter.Clean by pairing spoken transcripts with the written text they
 * should become. Each case starts from FormattingStyle.Default, changes at most one or two
 * settings, and then cleans. The cases cover filler and repeat removal, stray spacing and
 * punctuation, spoken line-break commands, sentence case, minimal punctuation, emoji removal,
 * email layout and spoken email addresses, including the prose each one must leave alone.
 */
using Fenvavik.Core.Formatting;

namespace Fenvavik.Tests;

public class FormattingTests
{
    /// <summary>
    /// The optional setter changes the style before cleaning; when it is null the defaults apply.
    /// </summary>
    private static string Clean(string text, Action<FormattingStyle>? set = null)
    {
        var style = FormattingStyle.Default;
        set?.Invoke(style);
        return DeterministicFormatter.Clean(text, style);
    }

    [Fact]
    public void CleansATranscriptWithAStyle()
    {
        // By default the fillers um and uh are dropped, the repeated "we" collapses to one, and
        // the sentence start and the pronoun are raised.
        Assert.Equal("I think we should ship it.", Clean("um i think we we should uh ship it."));
        // With SpokenCommands, "new line" gives one line break and "new paragraph" gives a blank
        // line, and the comma before a command is dropped.
        Assert.Equal("Dear sam\nThanks.\n\nBye.", Clean("dear sam, new line thanks. new paragraph bye.", s => s.SpokenCommands = true));
        // The spoken words "dot" and "at" become symbols only where they form an address; "today"
        // and the closing stop are kept.
        Assert.Equal("Write to sam.jones@example.com today.", Clean("write to sam dot jones at example dot com today."));
        Assert.Equal("Nice work 🎉", Clean("nice work 🎉"));
        Assert.Equal("Nice work", Clean("nice work 🎉", s => s.KeepEmoji = false));
        Assert.Equal("hello there. see you", Clean("Hello there. See you", s => s.Capitalization = Capitalization.Lowercase));
        Assert.Equal("hello there. see you", Clean("hello there. see you", s => s.Capitalization = Capitalization.AsSpoken));
        // Minimal punctuation drops the closing stop, while sentence case still raises the start
        // and the weekday.
        Assert.Equal("See you on Friday", Clean("see you on friday.", s => s.Punctuation = Punctuation.Minimal));
    }

    /// <summary>
    /// Repeats of one or two words collapse even across a comma or a filler. "No no" and "one two
    /// one two" stay as spoken, and "um" is removed only as a whole word, so "umbrella" is kept.
    /// </summary>
    [Theory]
    [InlineData("The the end", "The end")]
    [InlineData("go, go now", "Go now")]
    [InlineData("thank you thank you", "Thank you")]
    [InlineData("the um the plan", "The plan")]
    [InlineData("no no", "No no")]
    [InlineData("one two one two", "One two one two")]
    [InlineData("one day one day", "One day")]
    [InlineData("the theory", "The theory")]
    [InlineData("so, um, then", "So then")]
    [InlineData("an umbrella", "An umbrella")]
    [InlineData("uh. hello", "Hello")]
    public void FillersGoAndRepeatsCollapseUnlessMeant(string spoken, string written)
    {
        Assert.Equal(written, Clean(spoken));
    }

    [Fact]
    public void FillersAndRepeatsStayWhenTheStyleKeepsThem()
    {
        Assert.Equal("Um we we go", Clean("um we we go", s => s.RemoveFillers = false));
    }

    /// <summary>
    /// Spaces before commas are removed and doubled commas or stops are merged, but a three-dot
    /// ellipsis is kept. Spaces around a line break are trimmed and the next line is capitalised.
    /// </summary>
    [Theory]
    [InlineData("hello , world", "Hello, world")]
    [InlineData("wait, , what", "Wait, what")]
    [InlineData("done..", "Done.")]
    [InlineData("wait...", "Wait...")]
    [InlineData("a  \n  b", "A\nB")]
    public void SpacingAndStrayPunctuationAreTidied(string spoken, string written)
    {
        Assert.Equal(written, Clean(spoken));
    }

    [Fact]
    public void SpokenCommandsBreakLinesOnlyWhenAsked()
    {
        Assert.Equal("End\n\nNext\nLast", Clean("end, new paragraph, next new line. last", s => s.SpokenCommands = true));
        // Without SpokenCommands the phrase stays as ordinary text.
        Assert.Equal("End, new line next", Clean("end, new line next"));
    }

    /// <summary>
    /// A decimal point does not start a sentence, but a stop followed by a closing quote does. A
    /// letter outside the Basic Multilingual Plane is raised too. "friday" is capitalised but
    /// "fridays" is not, and "i" is raised alone or before an apostrophe, but not inside e.i, x-i
    /// or i.e, nor in "i's".
    /// </summary>
    [Theory]
    [InlineData("it costs 3.5 now", "It costs 3.5 now")]
    [InlineData("he said.\" right", "He said.\" Right")]
    [InlineData("(really? yes", "(Really? Yes")]
    [InlineData("\U00010428x", "\U00010400x")]
    [InlineData("see you friday or fridays", "See you Friday or fridays")]
    [InlineData("then i left and i'll be back, i said", "Then I left and I'll be back, I said")]
    [InlineData("pi and e.i and x-i and i.e and i's", "Pi and e.i and x-i and i.e and i's")]
    public void SentenceCaseRaisesStartsWeekdaysAndTheLonePronoun(string spoken, string written)
    {
        Assert.Equal(written, Clean(spoken));
    }

    [Fact]
    public void CodeModeKeepsTheCasingAsSpoken()
    {
        // CodeMode leaves both the casing and the stop exactly as spoken.
        Assert.Equal("var i = x. see friday", Clean("var i = x. see friday", s => s.CodeMode = true));
    }

    /// <summary>
    /// Only one final mark is removed, so "..." becomes "..", and a question mark stays.
    /// </summary>
    [Theory]
    [InlineData("wait...", "Wait..")]
    [InlineData("really?", "Really?")]
    public void MinimalPunctuationDropsOneFinalStopOnly(string spoken, string written)
    {
        Assert.Equal(written, Clean(spoken, s => s.Punctuation = Punctuation.Minimal));
    }

    [Fact]
    public void EmojiGoWithTheirJoinersAndModifiers()
    {
        // A skin-tone modifier and a joiner-linked family sequence are each removed as a single
        // unit, and the spaces left behind collapse to one.
        Assert.Equal("Ok done", Clean("ok 👍🏽 👨‍👩‍👧 done", s => s.KeepEmoji = false));
    }

    /// <summary>
    /// A greeting at the very start gets a comma and a blank line, each sentence becomes its own
    /// paragraph, and a sign-off gets a comma with the name below it. A text that opens with "so"
    /// stays as prose, and a lone greeting keeps its "!".
    /// </summary>
    [Theory]
    [InlineData("hi Sam, thanks for the call. also the file is attached. best regards Ann",
        "Hi Sam,\n\nThanks for the call.\n\nAlso the file is attached.\n\nBest regards,\nAnn")]
    [InlineData("hello everyone! the build is green. thanks", "Hello everyone,\n\nThe build is green.\n\nThanks,")]
    [InlineData("so hi Sam, thanks for that. see you", "So hi Sam, thanks for that. See you")]
    [InlineData("hello!", "Hello!")]
    public void EmailShapeSetsOffGreetingParagraphsAndSignOff(string spoken, string written)
    {
        Assert.Equal(written, Clean(spoken, s => s.EmailShape = true));
    }

    /// <summary>
    /// "underscore", "dash", "at the rate of", "at sign" and a spoken "." become address
    /// characters, and the domain is lowercased while the local part keeps its case. The last three
    /// cases stay as prose.
    /// </summary>
    [Theory]
    [InlineData("mail sam underscore lee at the rate of example dot io", "Mail sam_lee@example.io")]
    [InlineData("mail ann dash b at sign example . org", "Mail ann-b@example.org")]
    [InlineData("mail Sam at Example dot COM", "Mail Sam@example.com")]
    [InlineData("look at this dot com", "Look at this dot com")]
    [InlineData("meet at noon", "Meet at noon")]
    [InlineData("sam at example dot community", "Sam at example dot community")]
    public void SpokenEmailAddressesAreWrittenButProseIsLeft(string spoken, string written)
    {
        Assert.Equal(written, Clean(spoken));
    }
}
