/*
 * Checks that DictationTrace writes entries to its file only when FENVAVIK_TRACE holds a
 * recognised word, and reads them back with ReadAll. The tests also cover a half-written last
 * line, which is skipped on reading, and an oversized file, which rolls over while ReadAll still
 * returns old entries before new ones.
 */
using Fenvavik.Core;

namespace Fenvavik.Tests;

public class TraceTests
{
    /// <summary>
    /// Clears the variable in finally, so a failing assertion inside run cannot leave tracing on
    /// for later tests.
    /// </summary>
    private static void WithTrace(string? value, Action run)
    {
        Environment.SetEnvironmentVariable("FENVAVIK_TRACE", value);
        try { run(); }
        finally { Environment.SetEnvironmentVariable("FENVAVIK_TRACE", null); }
    }

    [Fact]
    public void TheTraceIsWrittenOnlyWhenOnAndReadBack()
    {
        using var data = new TempData();
        WithTrace(null, () => DictationTrace.Write(new DictationTraceEntry { Outcome = "hidden" }));
        Assert.False(File.Exists(DictationTrace.FilePath));

        WithTrace("on", () =>
        {
            DictationTrace.Write(new DictationTraceEntry { Outcome = "pasted", Words = 2, Text = "hello there" });
            // Appends an unfinished JSON line. ReadAll is expected to skip it and return only the
            // one complete entry.
            File.AppendAllText(DictationTrace.FilePath, "{\"outcome\":\"cut of");
        });
        var entry = Assert.Single(DictationTrace.ReadAll());
        Assert.Equal(("pasted", 2, "hello there"), (entry.Outcome, entry.Words, entry.Text));
        Assert.NotEqual(default, entry.At);
    }

    [Theory]
    [InlineData("TRUE", true)]
    [InlineData("off", false)]
    [InlineData("yes", false)]
    public void OnlyTheKnownWordsTurnTheTraceOn(string value, bool on) =>
        WithTrace(value, () => Assert.Equal(on, DictationTrace.IsEnabled));

    [Fact]
    public void AFullLogRollsOverAndIsStillReadInOrder()
    {
        using var data = new TempData();
        Directory.CreateDirectory(Storage.Dir);
        // More than 4 MiB of padding makes the next Write roll the file over, leaving the new file
        // under 1 KiB while "old" is still read back first.
        File.WriteAllText(DictationTrace.FilePath, "{\"outcome\":\"old\"}\n" + new string(' ', 4 * 1024 * 1024) + "\n");
        WithTrace("on", () => DictationTrace.Write(new DictationTraceEntry { Outcome = "new" }));

        Assert.True(new FileInfo(DictationTrace.FilePath).Length < 1024);
        Assert.Equal(["old", "new"], DictationTrace.ReadAll().Select(e => e.Outcome));
    }
}
