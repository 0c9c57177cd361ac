/*
 * Drives AccountManager, SupabaseAccountBackend and UsageSyncService against the AccountServer
 * that StandIn runs, covering browser sign-in, refresh, sign-out and weekly usage. Each test
 * starts its own server and MemorySecretStore, so no session or usage carries from one test to the
 * next. Several tests set TokenSeconds to 60 so a new session already counts as near expiry.
 * Others hold one route with Hold so a request stays in flight while the test signs out. Where the
 * client's behaviour shows only in its requests, the assertions read the server's Log, such as
 * "401 POST /auth/v1/token".
 */
using Fenvavik.Core;

namespace Fenvavik.Tests;

public class AccountTests
{
    private const string Email = "ada@example.com";

    [Fact]
    public async Task SignInThroughTheBrowserHandoffStoresTheSession()
    {
        using var data = new TempData();
        await using var standIn = await StandIn.StartAsync();
        var store = new MemorySecretStore();
        var account = new AccountManager(new SupabaseAccountBackend(standIn.Config), store);

        // BeginSignIn's URI carries the challenge that /login stores; the handoff route later
        // checks that the base64url SHA-256 of the client's verifier matches it.
        Assert.Contains("challenge=", account.BeginSignIn().Query);
        await standIn.SignInAsync(account, Email);

        Assert.Equal(Email, account.Email);
        Assert.NotNull(store.Read("session"));
        // The server's callback comes back on the auth host, but this URI uses the settings host,
        // so HandleCallback returns false despite its handoff parameter.
        Assert.False(account.HandleCallback(new Uri("fenvavik://settings?handoff=abc")));
    }

    [Fact]
    public async Task ASessionNearExpiryIsRefreshed()
    {
        using var data = new TempData();
        await using var standIn = await StandIn.StartAsync();
        // With 60-second tokens the session taken at sign-in is already near expiry, so
        // ValidSessionAsync must refresh it rather than return it.
        standIn.Server.TokenSeconds = 60;
        var account = new AccountManager(new SupabaseAccountBackend(standIn.Config), new MemorySecretStore());
        await standIn.SignInAsync(account, Email);
        var old = account.Session;

        var fresh = await account.ValidSessionAsync();

        // The token route spends the old refresh token and Issue makes a new pair, so a different
        // refresh token shows that the refresh reached the server.
        Assert.NotEqual(old.RefreshToken, fresh.RefreshToken);
        Assert.Same(fresh, account.Session);
        Assert.Equal(Email, fresh.Email);
    }

    [Fact]
    public async Task AnIdleRefreshBesideAnUploadSpendsEachRefreshTokenOnce()
    {
        using var data = new TempData();
        await using var standIn = await StandIn.StartAsync();
        standIn.Server.TokenSeconds = 60;
        var account = new AccountManager(new SupabaseAccountBackend(standIn.Config), new MemorySecretStore());
        await standIn.SignInAsync(account, Email);

        // The upload's refresh and the idle RefreshIfNeeded overlap. Because the server removes a
        // refresh token when it is used, sending the same one twice would earn a 401.
        var upload = account.ValidSessionAsync();
        account.RefreshIfNeeded();
        await upload;

        // Two token requests and no 401 mean the second refresh used the token the first one
        // returned.
        await StandIn.Until(() => standIn.Server.Log.Count(l => l.EndsWith(" /auth/v1/token")) == 2);
        Assert.DoesNotContain("401 POST /auth/v1/token", standIn.Server.Log);
        Assert.True(account.IsSignedIn);
    }

    [Fact]
    public async Task ASignInThatLandsAfterSignOutDoesNotUndoIt()
    {
        using var data = new TempData();
        await using var standIn = await StandIn.StartAsync();
        var store = new MemorySecretStore();
        var account = new AccountManager(new SupabaseAccountBackend(standIn.Config), store);
        await standIn.SignInAsync(account, Email);
        // Holding the redeem step lets the test sign out while the second sign-in is part way
        // through.
        var (arrived, release) = standIn.Hold("/functions/v1/handoff");

        var again = standIn.SignInAsync(account, Email);
        await arrived;
        account.SignOut();
        await again;
        release.SetResult();

        // Once the stored verifier is gone the late sign-in has run its course, and it must not
        // have brought a session back.
        await StandIn.Until(() => store.Read("auth-verifier") == null);
        Assert.False(account.IsSignedIn);
        Assert.Null(store.Read("session"));
    }

    [Fact]
    public async Task SignOutClearsTheSessionEvenWhenTheServerIsUnreachable()
    {
        using var data = new TempData();
        await using var standIn = await StandIn.StartAsync();
        var store = new MemorySecretStore();
        var account = new AccountManager(new SupabaseAccountBackend(standIn.Config), store);
        await standIn.SignInAsync(account, Email);
        var changed = 0;
        account.Changed += () => changed++;
        // With the server stopped the logout call cannot reach it, yet the local session must
        // still be dropped and Changed raised exactly once.
        await standIn.StopAsync();

        account.SignOut();

        Assert.False(account.IsSignedIn);
        Assert.Null(store.Read("session"));
        Assert.Equal(1, changed);
    }

    [Fact]
    public async Task ARefusedRefreshSignsOut()
    {
        using var data = new TempData();
        await using var standIn = await StandIn.StartAsync();
        standIn.Server.TokenSeconds = 60;
        var backend = new SupabaseAccountBackend(standIn.Config);
        var account = new AccountManager(backend, new MemorySecretStore());
        await standIn.SignInAsync(account, Email);
        // The session is ended at the server, as from another place, while this instance keeps it.
        await backend.SignOutAsync(account.Session);

        // The logout above removed this refresh token at the server, so the token route answers
        // 401 and the manager has to sign out.
        account.RefreshIfNeeded();

        await StandIn.Until(() => !account.IsSignedIn);
    }

    [Fact]
    public async Task UsageSyncReportsWordsAndBringsThePlanAndTheLimit()
    {
        using var data = new TempData();
        await using var standIn = await StandIn.StartAsync();
        standIn.Server.WordLimit = 1000;
        var store = new MemorySecretStore();
        var backend = new SupabaseAccountBackend(standIn.Config);
        var account = new AccountManager(backend, store);
        await standIn.SignInAsync(account, Email);
        var sync = new UsageSyncService(backend, account, store);
        var gate = new DictationGate(account, new UsageTracker(store), sync, new ClientConfig(store));
        // Words another device reported this week.
        await backend.ReportUsageAsync(600, account.Session);

        // 600 words from the other device plus these 400 make the week's row 1000, and
        // PendingWords drops to 0 once the report is answered.
        sync.NoteWords(400);
        await StandIn.Until(() => sync.WeekWords == 1000 && sync.PendingWords == 0);

        sync.Refresh();
        // my_word_limit answers 1000. With no entitlement row the plan reads free, and 1000 words
        // used against a limit of 1000 blocks dictation.
        await StandIn.Until(() => sync.WordLimit == 1000);
        Assert.Equal("free", sync.Entitlement?.Plan);
        Assert.Equal(DictationBlock.WeeklyLimitReached, gate.Block);

        // SetPlan gives the account a pro row, so after a refresh the gate lifts the weekly block.
        standIn.Server.SetPlan(Email, "pro");
        sync.Refresh();
        await StandIn.Until(() => gate.IsPro);
        Assert.Null(gate.Block);
    }

    [Fact]
    public async Task WordsReportedAcrossASignOutAreNotTakenFromTheFreshState()
    {
        using var data = new TempData();
        await using var standIn = await StandIn.StartAsync();
        var store = new MemorySecretStore();
        var backend = new SupabaseAccountBackend(standIn.Config);
        var account = new AccountManager(backend, store);
        await standIn.SignInAsync(account, Email);
        var sync = new UsageSyncService(backend, account, store);
        account.Changed += sync.HandleAccountChange;
        var (reporting, report) = standIn.Hold("/rest/v1/rpc/report_usage");
        // The server ends the session only after the report is answered.
        var (_, logout) = standIn.Hold("/auth/v1/logout");

        // The report of 400 is held at the server while the test signs out. Its late answer must
        // not be subtracted from the fresh count that the sign-out started, so PendingWords has to
        // end at 0.
        sync.NoteWords(400);
        await reporting;
        account.SignOut();
        var flushed = new TaskCompletionSource();
        // This subscribes after SignOut, so only the flush that follows the released report
        // completes the wait.
        sync.Changed += () => flushed.TrySetResult();
        report.SetResult();
        await flushed.Task.WaitAsync(StandIn.Wait);
        logout.SetResult();

        Assert.Equal(0, sync.PendingWords);
    }
}
