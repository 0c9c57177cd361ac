// A plain stand-in for the hosted account backend that Fenvavik.Core's SupabaseAccountBackend and
// TelemetryService call (browser sign-in handoff, sessions, weekly usage, entitlements, the word
// limit and the anonymous heartbeat), which can't be had here. It answers the same paths, headers
// and bodies from its own in-memory state, lost when it stops. Billing is not rebuilt: every
// account is on the free plan, with no entitlement row, unless a test's own call to SetPlan says
// otherwise.
using System.Buffers.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Fenvavik.Stubs;

/// <summary>
/// The server's state and routes. The settings are its own policy and are read on every request,
/// so a change applies to the next one.
/// </summary>
public sealed class AccountServer
{
    /// <summary>The key every API request must carry in its apikey header.</summary>
    public string ApiKey { get; set; } = "stand-in-key";

    /// <summary>The weekly word limit my_word_limit answers.</summary>
    public int WordLimit { get; set; } = 10_000;

    /// <summary>The trial size the heartbeat replies with.</summary>
    public int TrialWords { get; set; } = 5_000;

    /// <summary>How long an access token is good for, in seconds.</summary>
    public int TokenSeconds { get; set; } = 3600;

    private sealed record Grant(string UserId, string Email, string AccessToken, string RefreshToken, DateTimeOffset Expires);

    private readonly object gate = new();
    private readonly Dictionary<string, string> users = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (string Challenge, string Email)> handoffs = new();
    private readonly Dictionary<string, string> tokenHashes = new();
    private readonly Dictionary<string, Grant> accessTokens = new();
    private readonly Dictionary<string, Grant> refreshTokens = new();
    private readonly Dictionary<(string User, string Week), int> usage = new();
    private readonly Dictionary<string, (string Plan, string Status)> plans = new();
    private readonly List<JsonObject> heartbeats = new();
    private readonly List<string> log = new();

    /// <summary>Every heartbeat accepted, oldest first.</summary>
    public IReadOnlyList<JsonObject> Heartbeats { get { lock (gate) return heartbeats.ToList(); } }

    /// <summary>"status METHOD /path" for every request answered, oldest first.</summary>
    public IReadOnlyList<string> Log { get { lock (gate) return log.ToList(); } }

    /// <summary>
    /// Gives an account an entitlement row. No route reaches this: billing answers unpaid, and only
    /// a test's own call may set a plan.
    /// </summary>
    public void SetPlan(string email, string plan, string status = "active")
    {
        lock (gate) plans[UserId(email)] = (plan, status);
    }

    public WebApplication Build(params string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        app.Use(async (http, next) =>
        {
            await next();
            lock (gate) log.Add($"{http.Response.StatusCode} {http.Request.Method} {http.Request.Path}");
        });

        // The browser step. Whoever gives an email is that person here: no password is rebuilt.
        app.MapGet("/login", (HttpContext http, string challenge, string email) =>
        {
            var code = NewToken();
            lock (gate) handoffs[code] = (challenge, email);
            var callback = "fenvavik://auth?handoff=" + code;
            http.Response.Headers.Location = callback;
            return Results.Text(callback, statusCode: StatusCodes.Status302Found);
        });

        var api = app.MapGroup("").AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Headers["apikey"] == ApiKey
                ? await next(context)
                : Refuse(401, "Invalid API key"));

        api.MapPost("/functions/v1/handoff", (JsonObject body) =>
        {
            var code = (string?)body["code"] ?? "";
            var verifier = (string?)body["verifier"];
            lock (gate)
            {
                if ((string?)body["action"] != "redeem" || !handoffs.TryGetValue(code, out var handoff))
                    return Refuse(400, "Unknown handoff code");
                if (verifier == null || Base64Url.EncodeToString(SHA256.HashData(Encoding.UTF8.GetBytes(verifier))) != handoff.Challenge)
                    return Refuse(400, "The verifier does not match the challenge");
                handoffs.Remove(code);
                var hash = NewToken();
                tokenHashes[hash] = handoff.Email;
                return Results.Json(new { token_hash = hash });
            }
        });

        api.MapPost("/auth/v1/verify", (JsonObject body) =>
        {
            lock (gate)
            {
                if ((string?)body["type"] != "magiclink" || !tokenHashes.Remove((string?)body["token_hash"] ?? "", out var email))
                    return Refuse(401, "Token has expired or is invalid");
                return Issue(UserId(email), email);
            }
        });

        // A refresh token is spent by its use; the access token it came with lives out its time.
        api.MapPost("/auth/v1/token", (string grant_type, JsonObject body) =>
        {
            lock (gate)
            {
                if (grant_type != "refresh_token" || !refreshTokens.Remove((string?)body["refresh_token"] ?? "", out var old))
                    return Refuse(401, "Invalid Refresh Token");
                return Issue(old.UserId, old.Email);
            }
        });

        api.MapPost("/auth/v1/logout", (HttpContext http) =>
        {
            lock (gate)
            {
                if (Bearer(http) is not { } grant) return Refuse(401, "Invalid JWT");
                accessTokens.Remove(grant.AccessToken);
                refreshTokens.Remove(grant.RefreshToken);
                return Results.NoContent();
            }
        });

        api.MapPost("/rest/v1/rpc/report_usage", (HttpContext http, JsonObject body) =>
        {
            lock (gate)
            {
                if (Bearer(http) is not { } grant) return Refuse(401, "Invalid JWT");
                if ((int?)body["delta"] is not { } delta) return Refuse(400, "delta is required");
                var week = (grant.UserId, WeekStart());
                usage[week] = usage.GetValueOrDefault(week) + delta;
                return Results.Json(usage[week]);
            }
        });

        // Only the "eq." filter the app sends is understood.
        api.MapGet("/rest/v1/usage_weeks", (HttpContext http, string week_start) =>
        {
            lock (gate)
            {
                if (Bearer(http) is not { } grant) return Refuse(401, "Invalid JWT");
                return Results.Json(usage
                    .Where(row => row.Key.User == grant.UserId && "eq." + row.Key.Week == week_start)
                    .Select(row => new { words = row.Value }).ToList());
            }
        });

        api.MapGet("/rest/v1/entitlements", (HttpContext http) =>
        {
            lock (gate)
            {
                if (Bearer(http) is not { } grant) return Refuse(401, "Invalid JWT");
                return Results.Json(plans
                    .Where(row => row.Key == grant.UserId)
                    .Select(row => new { plan = row.Value.Plan, status = row.Value.Status }).ToList());
            }
        });

        // One limit for every platform.
        api.MapPost("/rest/v1/rpc/my_word_limit", (HttpContext http, JsonObject body) =>
        {
            lock (gate) return Bearer(http) is null ? Refuse(401, "Invalid JWT") : Results.Json(WordLimit);
        });

        // Anonymous: the install id is the only identity.
        api.MapPost("/functions/v1/heartbeat", (JsonObject body) =>
        {
            if ((string?)body["install_id"] is not { Length: > 0 }) return Refuse(400, "install_id is required");
            lock (gate) heartbeats.Add(body);
            return Results.Json(new { trial_words = TrialWords });
        });

        return app;
    }

    /// <summary>Caller holds the gate.</summary>
    private IResult Issue(string userId, string email)
    {
        var grant = new Grant(userId, email, NewToken(), NewToken(), DateTimeOffset.UtcNow.AddSeconds(TokenSeconds));
        accessTokens[grant.AccessToken] = grant;
        refreshTokens[grant.RefreshToken] = grant;
        return Results.Json(new
        {
            access_token = grant.AccessToken,
            token_type = "bearer",
            expires_in = TokenSeconds,
            refresh_token = grant.RefreshToken,
            user = new { id = userId, email },
        });
    }

    /// <summary>The live grant behind the request's bearer token, or null. Caller holds the gate.</summary>
    private Grant? Bearer(HttpContext http)
    {
        var header = http.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal)
            && accessTokens.TryGetValue(header["Bearer ".Length..], out var grant)
            && grant.Expires > DateTimeOffset.UtcNow
            ? grant
            : null;
    }

    /// <summary>An account is made the first time its email signs in.</summary>
    private string UserId(string email)
    {
        if (!users.TryGetValue(email, out var id)) users[email] = id = Guid.NewGuid().ToString("D");
        return id;
    }

    private static string NewToken() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

    /// <summary>Usage weeks start on Monday, UTC.</summary>
    private static string WeekStart()
    {
        var today = DateTime.UtcNow.Date;
        return today.AddDays(-(((int)today.DayOfWeek + 6) % 7)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    private static IResult Refuse(int status, string msg) => Results.Json(new { msg }, statusCode: status);
}
