using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Fenvavik.Core;

/// <summary>
/// Owns the sign-in for one running instance. Mirrors Fenvavik.Mac's
/// FenvavikCore/Account.swift AccountManager. The session sits in a
/// <see cref="ISecretStore"/> so it is not written to a plain file.
/// </summary>
public sealed class AccountManager
{
    private const string SessionKey = "session";
    private const string VerifierKey = "auth-verifier";

    private readonly IAccountBackend backend;
    private readonly ISecretStore store;
    private readonly object gate = new();
    private readonly SemaphoreSlim refreshGate = new(1, 1);

    private UserSession session;
    /// <summary>
    /// Counts sign-outs. A task notes it when it starts, and its session is not stored once a
    /// sign-out has come in between.
    /// </summary>
    private volatile int signOuts;
    /// <summary>
    /// Reads take the lock so the background refresh, sign-in and sign-out tasks swap the reference
    /// atomically.
    /// </summary>
    public UserSession Session { get { lock (gate) return session; } }

    public event Action Changed;
    public event Action<string> SignInFailed;

    public bool IsSignedIn => Session != null;
    public string Email => Session?.Email;
    public Uri AccountUrl => backend.AccountUrl;

    public AccountManager(IAccountBackend backend, ISecretStore store)
    {
        this.backend = backend;
        this.store = store;

        var data = store.Read(SessionKey);
        if (data != null)
        {
            // Runs in the constructor, so no Changed event fires for the restored session.
            try { session = JsonSerializer.Deserialize<UserSession>(data); }
            catch (JsonException) { /* corrupt secret — treated as signed out */ }
        }
    }

    /// <summary>
    /// Keeps the session alive across a long idle stretch. Best effort and
    /// silent: a failure here surfaces at the next dictation, not as a prompt.
    /// </summary>
    public void RefreshIfNeeded()
    {
        var s = Session;
        if (s == null || !s.NeedsRefresh) return;
        // Fire and forget: the caller returns at once. The refresh waits on the same gate as
        // ValidSessionAsync and checks again, so a refresh token is spent once.
        _ = Task.Run(async () =>
        {
            await refreshGate.WaitAsync();
            // An auth rejection signs the user out, unless the session has changed meanwhile; any
            // other failure keeps the old tokens for the next request to retry.
            try
            {
                var seen = signOuts;
                s = Session;
                if (s == null || !s.NeedsRefresh) return;
                Persist(await backend.RefreshAsync(s, CancellationToken.None), seen);
            }
            catch (BackendException e) when (e.IsAuthRejection && Session == s) { Clear(); }
            catch { /* offline, timeout — the next real request tells the truth */ }
            finally { refreshGate.Release(); }
        });
    }

    /// <summary>
    /// Starts a sign-in: a fresh PKCE pair, the verifier kept so the handoff
    /// that comes back can prove this instance asked. Returns the URL to open.
    /// </summary>
    public Uri BeginSignIn()
    {
        // 32 random bytes give a 43-character base64url verifier.
        string verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        // Stored before the browser opens, so the handoff can still be redeemed after a restart.
        store.Write(VerifierKey, Encoding.UTF8.GetBytes(verifier));
        return backend.SignInUrl(Sha256Base64Url(verifier));
    }

    /// <summary>
    /// Handles a sign-in handoff. Returns whether the URL was one
    /// this manager owns, so the caller can leave other URLs alone.
    /// </summary>
    public bool HandleCallback(Uri url)
    {
        var code = backend.HandoffCode(url);
        // A null code means the URL is not a sign-in handoff, so nothing is read or started.
        if (code == null) return false;

        var verifierBytes = store.Read(VerifierKey);
        // A missing verifier is still passed on as null, and the backend decides the outcome.
        var verifier = verifierBytes != null ? Encoding.UTF8.GetString(verifierBytes) : null;
        var seen = signOuts;
        _ = Task.Run(async () =>
        {
            try
            {
                var fresh = await backend.RedeemHandoffAsync(code, verifier, CancellationToken.None);
                // Deleted only after a successful redeem, so a failed attempt can be retried with
                // the same verifier.
                store.Delete(VerifierKey);
                Persist(fresh, seen);
            }
            catch (Exception e)
            {
                // Raised on a thread-pool thread; handlers must marshal to the UI themselves.
                SignInFailed?.Invoke(e.Message);
            }
        });
        return true;
    }

    /// <summary>Local sign-out always wins; the server's copy of the session is best effort.</summary>
    public void SignOut()
    {
        var s = Session;
        // Captures the session before Clear so the server call still has the tokens.
        if (s != null) _ = Task.Run(() => backend.SignOutAsync(s, CancellationToken.None));
        Clear();
    }

    /// <summary>
    /// What one upload needs: tokens that are not about to expire. Mirrors
    /// Fenvavik.Mac's AccountManager.validSession().
    /// </summary>
    public async Task<UserSession> ValidSessionAsync(CancellationToken ct = default)
    {
        var current = Session ?? throw BackendException.NotSignedIn();
        if (!current.NeedsRefresh) return current;
        // Serialises refreshes so concurrent uploads spend the refresh token once; later waiters
        // see the fresh session on the second check.
        await refreshGate.WaitAsync(ct);
        try
        {
            var seen = signOuts;
            current = Session ?? throw BackendException.NotSignedIn(); // signed out while waiting for the lock
            if (!current.NeedsRefresh) return current;
            var refreshed = await backend.RefreshAsync(current, ct);
            Persist(refreshed, seen);
            return refreshed;
        }
        finally { refreshGate.Release(); }
    }

    private void Persist(UserSession fresh, int seenSignOuts)
    {
        // Memory is updated before the store write, so a failed write still leaves this run signed
        // in. Both happen under the lock, so a sign-out that came in since the task began wins.
        lock (gate)
        {
            if (signOuts != seenSignOuts) return;
            session = fresh;
            try { store.Write(SessionKey, JsonSerializer.SerializeToUtf8Bytes(fresh)); }
            catch (NotSupportedException) { /* UserSession is a plain tree of strings and one DateTimeOffset */ }
        }
        // Raised outside the lock, so handlers can read Session without deadlocking.
        Changed?.Invoke();
    }

    private void Clear()
    {
        lock (gate)
        {
            session = null;
            signOuts++;
            store.Delete(SessionKey);
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// URL-safe base64 without padding, as PKCE expects; Sha256Base64Url gives the S256 challenge.
    /// </summary>
    private static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    private static string Sha256Base64Url(string input) =>
        Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(input)));
}
