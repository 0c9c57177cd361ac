using Fenvavik.Core.Formatting;

namespace Fenvavik.Tests;

public class FormattingTests
{
    private static string Clean(string text, Action<FormattingStyle>? set = null)
    {
        var style = FormattingStyle.Default;
        set?.Invoke(style);
        return DeterministicFormatter.Clean(text, style);
    }

    [Fact]
    public void CleansATranscriptWithAStyle()
    {
        Assert.Equal("I think we should ship it.", Clean("um i think we we should uh ship it."));
        Assert.Equal("Dear sam\nThanks.\n\nBye.", Clean("dear sam, new line thanks. new paragraph bye.", s => s.SpokenCommands = true));
        Assert.Equal("Write to sam.jones@example.com today.", Clean("write to sam dot jones at example dot com today."));
        Assert.Equal("Nice work 🎉", Clean("nice work 🎉"));
        Assert.Equal("Nice work", Clean("nice work 🎉", s => s.KeepEmoji = false));
        Assert.Equal("hello there. see you", Clean("Hello there. See you", s => s.Capitalization = Capitalization.Lowercase));
        Assert.Equal("hello there. see you", Clean("hello there. see you", s => s.Capitalization = Capitalization.AsSpoken));
        Assert.Equal("See you on Friday", Clean("see you on friday.", s => s.Punctuation = Punctuation.Minimal));
    }
}
