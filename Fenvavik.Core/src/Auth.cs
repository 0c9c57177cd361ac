using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fenvavik.Core;

/// <summary>
/// A live sign-in. Mirrors Fenvavik.Mac's FenvavikCore/Account.swift UserSession.
/// </summary>
public sealed class UserSession
{
    public string UserId { get; init; } = "";
    public string Email { get; init; }
    public string AccessToken { get; init; } = "";
    public string RefreshToken { get; init; } = "";
    public DateTimeOffset ExpiresAt { get; init; }

    /// <summary>True once the access token is inside its last two minutes.</summary>
    public bool NeedsRefresh => DateTimeOffset.UtcNow > ExpiresAt.AddSeconds(-120);
}

/// <summary>
/// What the cloud says this account may do. Mirrors Fenvavik.Mac's
/// FenvavikCore/UsageSync.swift Entitlement.
/// </summary>
public sealed class Entitlement
{
    public string Plan { get; init; } = "free";   // "pro" | "free"
    public string Status { get; init; } = "active";

    public static Entitlement Free => new();
}

/// <summary>
/// A failed backend call. Mirrors Fenvavik.Mac's FenvavikCore/Auth.swift
/// BackendError.
/// </summary>
public sealed class BackendException : Exception
{
    public int? Status { get; }
    private BackendException(string message, int? status = null) : base(message) => Status = status;

    public static BackendException Http(int status, string message) =>
        new(message.Length > 0 ? message : $"Server error ({status})", status);
    public static BackendException NotSignedIn() => new("Not signed in");
    public static BackendException Malformed() => new("Unexpected server response");
    public static BackendException Network(string detail) => new($"Network unavailable — {detail}");

    /// <summary>
    /// The server answered definitively that the session is no longer good.
    /// Network failures and 5xx are not this.
    /// </summary>
    public bool IsAuthRejection => Status is >= 400 and <= 403;
}

/// <summary>
/// The start of the current week in UTC, fixed to Monday, as a yyyy-MM-dd date.
/// Mirrors Fenvavik.Mac's FenvavikCore/UsageSync.swift UsageWeek.
/// </summary>
public static class UsageWeek
{
    public static string CurrentStartUtc(DateTimeOffset? now = null)
    {
        var date = (now ?? DateTimeOffset.UtcNow).UtcDateTime.Date;
        // DayOfWeek has Sunday as 0, so adding 6 mod 7 shifts Monday to 0; a Sunday maps back to
        // the Monday six days before.
        int daysSinceMonday = ((int)date.DayOfWeek + 6) % 7; // Monday == 0 … Sunday == 6
        // Invariant culture keeps the digits and calendar fixed whatever the user's locale.
        return date.AddDays(-daysSinceMonday).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    }
}
