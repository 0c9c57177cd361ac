using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Fenvavik.Core;

/// <summary>
/// Storage for the session's secrets.
/// </summary>
public interface ISecretStore
{
    /// <summary>
    /// Reads the bytes stored under a key.
    /// </summary>
    byte[] Read(string key);

    void Write(string key, byte[] data);

    void Delete(string key);
}

/// <summary>
/// Sign-in, session refresh, usage metering and the entitlement check.
/// </summary>
public interface IAccountBackend
{
    Uri SignInUrl(string challenge);

    Uri AccountUrl { get; }
    /// <summary>
    /// Pulls the one-time code out of the sign-in callback address.
    /// </summary>
    string HandoffCode(Uri callback);

    /// <summary>
    /// Exchanges that code plus the verifier paired with the sign-in challenge for a session.
    /// </summary>
    Task<UserSession> RedeemHandoffAsync(
        string code,
        string verifier,
        CancellationToken ct = default
    );

    /// <summary>Trades the refresh token for a fresh pair.</summary>
    Task<UserSession> RefreshAsync(UserSession session, CancellationToken ct = default);

    /// <summary>
    /// Ends the session at the server, so the refresh token stops working.
    /// </summary>
    Task SignOutAsync(UserSession session, CancellationToken ct = default);

    /// <summary>Adds transcribed words to this week's total and returns the new total.</summary>
    Task<int> ReportUsageAsync(int deltaWords, UserSession session, CancellationToken ct = default);

    /// <summary>This week's words so far, for display.</summary>
    Task<int> FetchWeekUsageAsync(UserSession session, CancellationToken ct = default);

    /// <summary>The account's plan and billing state, for display and for gating.</summary>
    Task<Entitlement> FetchEntitlementAsync(UserSession session, CancellationToken ct = default);

    /// <summary>
    /// The weekly word limit, from the server's current policy.
    /// </summary>
    Task<int> FetchWordLimitAsync(UserSession session, CancellationToken ct = default);
}
