using System.Text.Json;

namespace Fenvavik.Core;

/// Usage sync: reports this device's word counts to the account backend and
/// caches the week's total, the word limit and the entitlement.
///
/// Reporting never waits on the network and fails quietly.
public sealed class UsageSyncService
{
    private sealed class SyncState
    {
        public int PendingWords { get; set; }
        public int? ServerWeekWords { get; set; }
        public string? ServerWeekStart { get; set; }
        public int? WordLimit { get; set; }
        public Entitlement? Entitlement { get; set; }
    }

    private const string StateKey = "usage-sync";
    private const int MaxDelta = 5000;

    private readonly IAccountBackend backend;
    private readonly AccountManager account;
    private readonly ISecretStore store;
    private readonly object gate = new();
    private readonly SemaphoreSlim flushGate = new(1, 1);
    private SyncState state = new();

    /// The server may have learned of a usage change; indicators refresh.
    public event Action? Changed;

    public UsageSyncService(
        IAccountBackend backend,
        AccountManager account,
        ISecretStore store)
    {
        this.backend = backend;
        this.account = account;
        this.store = store;
        var saved = store.Read(StateKey);
        if (saved != null)
        {
            // A corrupt saved state is dropped, including words not yet reported.
            try { state = JsonSerializer.Deserialize<SyncState>(saved) ?? new SyncState(); }
            catch (JsonException) { }
        }
    }

    /// This week, counting words not yet reported; null until first
    /// contact — a spinner, never a wrong "0".
    public int? WeekWords
    {
        get
        {
            lock (gate)
            {
                // Null after the UTC week rolls over or before any server total, until the next
                // fetch or report stamps the current week.
                return state.ServerWeekStart == UsageWeek.CurrentStartUtc()
                    ? state.ServerWeekWords + state.PendingWords
                    : null;
            }
        }
    }

    public int? WordLimit
    {
        get { lock (gate) { return state.WordLimit; } }
    }

    /// The cached entitlement; null until first contact.
    public Entitlement? Entitlement
    {
        get { lock (gate) { return state.Entitlement; } }
    }

    public int PendingWords
    {
        get { lock (gate) { return state.PendingWords; } }
    }

    /// Counts the words for reporting and flushes them. Fire and forget.
    public void NoteWords(int words)
    {
        // Words dictated while signed out are not queued for later.
        if (words <= 0 || !account.IsSignedIn)
        {
            return;
        }

        lock (gate) { state.PendingWords += words; }
        Save();
        // Raised before sending so indicators include the pending words at once.
        Changed?.Invoke();
        Flush();
    }

    /// Signed in, refreshes; signed out, clears the cached state.
    public void HandleAccountChange()
    {
        if (account.IsSignedIn)
        {
            Refresh();
            return;
        }

        // Signing out also discards unreported words.
        lock (gate) { state = new SyncState(); }
        Save();
        Changed?.Invoke();
    }

    /// Pulls the entitlement, the current week and the limit. Fire and
    /// forget.
    public void Refresh()
    {
        if (!account.IsSignedIn)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                var session = await account.ValidSessionAsync();
                var entitlement = backend.FetchEntitlementAsync(session);
                var weekWords = backend.FetchWeekUsageAsync(session);
                var limit = WordLimitOrNullAsync(session);
                // Fetches run in parallel. An entitlement or week failure leaves the whole cache
                // untouched, while a failed limit only keeps the previous one.
                await Task.WhenAll(entitlement, weekWords, limit);
                lock (gate)
                {
                    state.Entitlement = entitlement.Result;
                    state.ServerWeekWords = weekWords.Result;
                    state.ServerWeekStart = UsageWeek.CurrentStartUtc();
                    if (limit.Result is { } words)
                    {
                        state.WordLimit = words;
                    }
                }

                Save();
                Changed?.Invoke();
                // Sends words noted while the fetches were in flight.
                Flush();
            }
            catch
            {
                // Offline or temporarily refused: the cache stays in place.
            }
        });
    }

    private async Task<int?> WordLimitOrNullAsync(UserSession session)
    {
        try
        {
            return await backend.FetchWordLimitAsync(session);
        }
        catch
        {
            return null;
        }
    }

    // MARK: - Sending

    public void Flush()
    {
        if (!account.IsSignedIn)
        {
            return;
        }

        // Avoids starting a task when there is nothing to send.
        lock (gate) { if (state.PendingWords <= 0) return; }
        _ = Task.Run(async () =>
        {
            await flushGate.WaitAsync();
            try
            {
                while (true)
                {
                    int delta;
                    SyncState reported;
                    lock (gate)
                    {
                        if (state.PendingWords <= 0) break;
                        reported = state;
                        // At most 5000 per report: 7200 pending are sent as 5000, then 2200.
                        delta = Math.Min(state.PendingWords, MaxDelta);
                    }

                    var session = await account.ValidSessionAsync();
                    var week = await backend.ReportUsageAsync(delta, session);
                    lock (gate)
                    {
                        // A sign-out during the call replaced the state, and the fresh one owes
                        // nothing for this report.
                        if (state != reported) break;
                        // Subtracted only after the server accepts the report. Subtracting the
                        // delta, not zeroing, keeps words noted during the call.
                        state.PendingWords -= delta;
                        state.ServerWeekWords = week;
                        state.ServerWeekStart = UsageWeek.CurrentStartUtc();
                    }

                    Save();
                }
            }
            catch
            {
                // Unreachable or refused: the words wait for the next flush.
            }
            finally
            {
                flushGate.Release();
            }

            // Raised after every flush attempt, whether it succeeded or failed.
            Changed?.Invoke();
        });
    }

    private void Save()
    {
        byte[] data;
        // Written under the lock, so an older snapshot can never land after a newer one.
        lock (gate) { data = JsonSerializer.SerializeToUtf8Bytes(state); store.Write(StateKey, data); }
    }
}
