/*
 * Tests how UsageTracker counts words and how DictationGate, wired to a signed-out account, holds
 * use to the trial limit. Usage is kept in a MemorySecretStore, so a second tracker over the same
 * store sees the first one's counts. A damaged stored ledger is expected to start from zero.
 */
using Fenvavik.Core;

namespace Fenvavik.Tests;

public class UsageTests
{
    /// <summary>
    /// A signed-out gate wired as the app wires it. Signed out, nothing reaches the backend, which
    /// points at this machine all the same.
    /// </summary>
    private static (DictationGate Gate, UsageTracker Usage, UsageSyncService Sync, ClientConfig Config) SignedOut()
    {
        // One secret store backs the account, the tracker, the sync service and the config.
        var secrets = new MemorySecretStore();
        var here = new Uri("http://127.0.0.1:9/");
        var backend = new SupabaseAccountBackend(new() { BaseUrl = here, ApiKey = "", SignInUrl = here, AccountUrl = here });
        var account = new AccountManager(backend, secrets);
        var usage = new UsageTracker(secrets);
        var sync = new UsageSyncService(backend, account, secrets);
        var config = new ClientConfig(secrets);
        return (new DictationGate(account, usage, sync, config), usage, sync, config);
    }

    private static string Words(int n) => string.Join(' ', Enumerable.Repeat("word", n));

    [Fact]
    public void WordsCountTowardTheWeek()
    {
        var secrets = new MemorySecretStore();
        // Record returns 3 here: the line break and the extra space do not add words.
        Assert.Equal(3, new UsageTracker(secrets).Record("one two\n three", 1.5));

        var again = new UsageTracker(secrets);
        Assert.Equal(3, again.WordsThisWeek);
        // The words recorded just now land in index 6, the last slot of LastSevenDays.
        Assert.Equal(3, again.LastSevenDays[6]);
        Assert.Equal((3, 1, 3, 1.5), (again.AllTimeWords, again.DictationCount, again.TimedWords, again.AllTimeSeconds));
    }

    [Fact]
    public void SignedOutTheTrialBlocksAtItsLimit()
    {
        var (gate, usage, _, _) = SignedOut();
        // One word short of the limit there is no block and RemainingWords is 1. The next recorded
        // word reaches the limit and blocks.
        usage.Record(Words(gate.TrialWordLimit - 1));
        Assert.Null(gate.Block);
        Assert.Equal(1, gate.RemainingWords);

        usage.Record("word");
        Assert.Equal(DictationBlock.TrialEnded, gate.Block);
    }

    [Fact]
    public void TheTrialHoldsPastItsLimitAndAgainstABadLimit()
    {
        var (gate, usage, sync, config) = SignedOut();
        int raised = 0;
        gate.Changed += () => raised++;
        usage.Record(Words(6200));
        Assert.Equal(1, raised);
        // After 6200 words against a 5000-word limit, UsedWords is capped at 5000, RemainingWords
        // at 0 and Progress at 1.0, and Changed fires only once.
        Assert.Equal((5000, 0, 1.0), (gate.UsedWords, gate.RemainingWords, gate.Progress));
        Assert.True(gate.NearLimit);

        // Neither a null nor a negative limit may lift the block. Words noted to sync while signed
        // out are expected to leave PendingWords at 0.
        config.Apply(null);
        config.Apply(-1);
        sync.NoteWords(10);
        Assert.Equal(DictationBlock.TrialEnded, gate.Block);
        Assert.Equal(0, sync.PendingWords);
    }

    [Theory]
    [InlineData("{ not json")]
    [InlineData("null")]
    public void ADamagedLedgerStartsFromNothing(string saved)
    {
        var secrets = new MemorySecretStore();
        secrets.Write("usage-ledger", System.Text.Encoding.UTF8.GetBytes(saved));
        var usage = new UsageTracker(secrets);
        Assert.Equal(0, usage.AllTimeWords);
        // Although the damaged ledger starts the tracker at zero, new words still count: "still
        // counts" records 2.
        Assert.Equal(2, usage.Record("still counts"));
    }
}
