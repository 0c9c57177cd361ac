/*
 * Talks to the account backend over HTTP. It builds the sign-in address, pulls a handoff code out
 * of a callback URI and redeems it for a session in two calls. It also refreshes and signs out
 * sessions, and reads usage, the entitlement and the word limit. Every call is built by Request,
 * which adds the apikey header, an optional bearer token and a JSON body. A SendAsync variant then
 * turns transport failures, non-success statuses and unreadable bodies into BackendException.
 * ToSession turns each token reply into a UserSession whose expiry is counted from the local
 * clock.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fenvavik.Core;

/// The Supabase account backend: browser sign-in handoff, session refresh,
/// usage reporting, entitlements and word limits.
public sealed class SupabaseAccountBackend : IAccountBackend
{
    /// <summary>
    /// Addresses and key for one backend; an instance keeps the Config it was built with.
    /// </summary>
    public sealed class Config
    {
        public required Uri BaseUrl { get; init; }
        public required string ApiKey { get; init; }
        public required Uri SignInUrl { get; init; }
        public required Uri AccountUrl { get; init; }

        /// <summary>
        /// Builds a fresh Config on every read; the API address and key and the sign-in and account
        /// URLs read their environment variables at that moment.
        /// </summary>
        public static Config Production => new()
        {
            BaseUrl = DefaultBaseUrl(),
            ApiKey = DefaultApiKey(),
            SignInUrl = DefaultSignInUrl(),
            AccountUrl = DefaultAccountUrl(),
        };

        /// <summary>FENVAVIK_API_URL points the app at another backend, such as a local stand-in.</summary>
        private static Uri DefaultBaseUrl()
        {
            var configured = Environment.GetEnvironmentVariable("FENVAVIK_API_URL");
            // An unset, blank or non-absolute value falls back to the built-in address, so a
            // relative value such as "/api" is ignored rather than used.
            if (!string.IsNullOrWhiteSpace(configured) && Uri.TryCreate(configured, UriKind.Absolute, out var u))
            {
                return u;
            }

            return new Uri("https://your-project-ref.supabase.co");
        }

        /// <summary>FENVAVIK_API_KEY is the key that backend checks.</summary>
        private static string DefaultApiKey()
        {
            var configured = Environment.GetEnvironmentVariable("FENVAVIK_API_KEY");
            // A blank value counts as unset.
            return string.IsNullOrWhiteSpace(configured) ? "YOUR_SUPABASE_PUBLISHABLE_KEY" : configured;
        }

        private static Uri DefaultSignInUrl()
        {
            var configured = Environment.GetEnvironmentVariable("FENVAVIK_SIGNIN_URL");
            if (!string.IsNullOrWhiteSpace(configured) && Uri.TryCreate(configured, UriKind.Absolute, out var u))
            {
                return u;
            }

            return new Uri("https://accounts.example/login?from=app");
        }

        private static Uri DefaultAccountUrl()
        {
            var configured = Environment.GetEnvironmentVariable("FENVAVIK_ACCOUNT_URL");
            if (!string.IsNullOrWhiteSpace(configured) && Uri.TryCreate(configured, UriKind.Absolute, out var u))
            {
                return u;
            }

            return new Uri("https://accounts.example/account");
        }
    }

    /// <summary>
    /// One client is shared by every instance and by every call, and its 20-second timeout surfaces
    /// as TaskCanceledException.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Case-insensitive binding lets reply properties match despite casing, and null values are
    /// left out of request bodies.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly Config config;

    public Uri AccountUrl => config.AccountUrl;

    public SupabaseAccountBackend(Config? config = null)
    {
        // Production is read once here, so environment changes made later are not seen by this
        // instance.
        this.config = config ?? Config.Production;
    }

    /// The page that signs the browser in and hands the account back,
    /// carrying the challenge when one is given.
    public Uri SignInUrl(string? challenge)
    {
        if (string.IsNullOrEmpty(challenge))
        {
            return config.SignInUrl;
        }

        var builder = new UriBuilder(config.SignInUrl);
        var query = builder.Query.TrimStart('?');
        var added = "challenge=" + Uri.EscapeDataString(challenge);
        builder.Query = query.Length > 0 ? query + "&" + added : added;
        return builder.Uri;
    }

    public string? HandoffCode(Uri callback)
    {
        if (!string.Equals(callback.Host, "auth", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        foreach (var item in callback.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // The split limit of 2 keeps any '=' inside the value intact; an empty "handoff=" is
            // skipped and the search goes on, and the first non-empty match wins.
            var pair = item.Split('=', 2);
            if (pair.Length == 2 && pair[0] == "handoff" && pair[1].Length > 0)
            {
                return Uri.UnescapeDataString(pair[1]);
            }
        }

        return null;
    }

    public async Task<UserSession> RedeemHandoffAsync(
        string code,
        string? verifier,
        CancellationToken ct = default)
    {
        // The handoff function trades the code for a token hash, and the hash is then verified as
        // a magic link to obtain the actual tokens.
        var body = new Dictionary<string, string>
        {
            ["action"] = "redeem",
            ["code"] = code,
        };
        // When the verifier is null, the key is left out of the body entirely rather than sent as
        // null.
        if (verifier != null)
        {
            body["verifier"] = verifier;
        }

        using var redeem = Request(HttpMethod.Post, "functions/v1/handoff", body: body);
        var redeemed = await SendAsync<RedeemResponse>(redeem, ct);
        // A missing or empty hash stops the redemption before the second call.
        if (string.IsNullOrEmpty(redeemed?.TokenHash))
        {
            throw BackendException.Malformed();
        }

        using var verify = Request(HttpMethod.Post, "auth/v1/verify", body: new Dictionary<string, string>
        {
            ["type"] = "magiclink",
            ["token_hash"] = redeemed.TokenHash,
        });
        return ToSession(await SendAsync<TokenResponse>(verify, ct));
    }

    public async Task<UserSession> RefreshAsync(
        UserSession session,
        CancellationToken ct = default)
    {
        using var request = Request(
            HttpMethod.Post,
            "auth/v1/token?grant_type=refresh_token",
            body: new Dictionary<string, string> { ["refresh_token"] = session.RefreshToken });
        // The old session is passed as fallback so its user id and email survive when the refresh
        // reply carries no user object.
        return ToSession(await SendAsync<TokenResponse>(request, ct), session);
    }

    public async Task SignOutAsync(UserSession session, CancellationToken ct = default)
    {
        // Every exception is swallowed, including cancellation, so this call never throws.
        try
        {
            using var request = Request(HttpMethod.Post, "auth/v1/logout", bearer: session.AccessToken);
            await SendAsync(request, ct);
        }
        catch
        {
            // Logging out is local; a refused/unreachable call must not reopen it.
        }
    }

    public async Task<int> ReportUsageAsync(
        int deltaWords,
        UserSession session,
        CancellationToken ct = default)
    {
        using var request = Request(
            HttpMethod.Post,
            "rest/v1/rpc/report_usage",
            bearer: session.AccessToken,
            body: new Dictionary<string, int> { ["delta"] = deltaWords });
        // The reply must be a bare integer, which SendScalarAsync parses, and it is taken as the
        // new week total.
        return await SendScalarAsync(request, ct);
    }

    public async Task<int> FetchWeekUsageAsync(UserSession session, CancellationToken ct = default)
    {
        // Only the row for the current week start is selected; when no row exists the result is 0.
        var path = "rest/v1/usage_weeks?select=words&week_start=eq."
            + UsageWeek.CurrentStartUtc();
        using var request = Request(HttpMethod.Get, path, bearer: session.AccessToken);
        var rows = await SendAsync<List<UsageRow>>(request, ct);
        return rows is { Count: > 0 } ? rows[0].Words : 0;
    }

    public async Task<Entitlement> FetchEntitlementAsync(UserSession session, CancellationToken ct = default)
    {
        using var request = Request(
            HttpMethod.Get,
            "rest/v1/entitlements?select=plan,status",
            bearer: session.AccessToken);
        var rows = await SendAsync<List<Entitlement>>(request, ct);
        // An account with no entitlement row is treated as Entitlement.Free.
        return rows is { Count: > 0 } ? rows[0] : Entitlement.Free;
    }

    public async Task<int> FetchWordLimitAsync(UserSession session, CancellationToken ct = default)
    {
        using var request = Request(
            HttpMethod.Post,
            "rest/v1/rpc/my_word_limit",
            bearer: session.AccessToken,
            body: new Dictionary<string, string> { ["p_platform"] = "windows" });
        return await SendScalarAsync(request, ct);
    }

    private static UserSession ToSession(TokenResponse? token, UserSession? fallback = null)
    {
        // An empty access token counts as malformed; an empty refresh token is accepted.
        if (token == null || token.AccessToken.Length == 0)
        {
            throw BackendException.Malformed();
        }

        return new UserSession
        {
            UserId = token.User?.Id ?? fallback?.UserId ?? "",
            Email = token.User?.Email ?? fallback?.Email,
            AccessToken = token.AccessToken,
            RefreshToken = token.RefreshToken,
            ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(token.ExpiresIn),
        };
    }

    private HttpRequestMessage Request(
        HttpMethod method,
        string path,
        string? bearer = null,
        object? body = null)
    {
        // Paths carry no leading slash and are resolved against BaseUrl by URI rules; a base with
        // no path gives base + "/" + path.
        var request = new HttpRequestMessage(method, new Uri(config.BaseUrl, path));
        // Adding without validation passes the header values through unparsed.
        request.Headers.TryAddWithoutValidation("apikey", config.ApiKey);
        if (bearer != null)
        {
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + bearer);
        }

        if (body != null)
        {
            request.Content = new StringContent(
                JsonSerializer.Serialize(body, Json),
                Encoding.UTF8,
                "application/json");
        }

        return request;
    }

    private static async Task<string> SendAsync(
        HttpRequestMessage request,
        CancellationToken ct)
    {
        HttpResponseMessage response;
        try
        {
            response = await Http.SendAsync(request, ct);
        }
        catch (Exception exc) when (
            (exc is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            throw BackendException.Network(exc.Message);
        }

        using (response)
        {
            // The body is read before the status check so a failed reply's message can be
            // extracted from it.
            var body = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
            {
                throw BackendException.Http((int)response.StatusCode, ErrorMessage(body));
            }

            return body;
        }
    }

    private static async Task<T> SendAsync<T>(
        HttpRequestMessage request,
        CancellationToken ct)
    {
        var body = await SendAsync(request, ct);
        try
        {
            // A literal "null" body deserializes to null despite the '!', so callers check for
            // null themselves (?. in redemption, ToSession's check, the "rows is" patterns).
            return JsonSerializer.Deserialize<T>(body, Json)!;
        }
        catch (JsonException)
        {
            throw BackendException.Malformed();
        }
    }

    private static async Task<int> SendScalarAsync(
        HttpRequestMessage request,
        CancellationToken ct)
    {
        // Surrounding whitespace is trimmed, so "42\n" gives 42, while a quoted "\"42\"" fails to
        // parse and is reported as malformed.
        var raw = (await SendAsync(request, ct)).Trim();
        if (!int.TryParse(raw, out var value))
        {
            throw BackendException.Malformed();
        }

        return value;
    }

    private static string ErrorMessage(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // The first key with a string value wins, in this order; e.g. {"error":"x","msg":"y"}
            // yields "y".
            foreach (var key in new[] { "msg", "message", "error_description", "error" })
            {
                if (doc.RootElement.TryGetProperty(key, out var value)
                    && value.ValueKind == JsonValueKind.String)
                {
                    return value.GetString() ?? "";
                }
            }
        }
        catch (JsonException)
        {
            // Non-JSON errors are reported with an empty message.
        }

        return "";
    }

    /// <summary>
    /// Bound from snake_case token replies.
    /// </summary>
    private sealed class TokenResponse
    {
        [JsonPropertyName("access_token")]
        public string AccessToken { get; set; } = "";

        [JsonPropertyName("refresh_token")]
        public string RefreshToken { get; set; } = "";

        [JsonPropertyName("expires_in")]
        public double ExpiresIn { get; set; }

        [JsonPropertyName("user")]
        public TokenUser? User { get; set; }
    }

    private sealed class TokenUser
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";

        [JsonPropertyName("email")]
        public string? Email { get; set; }
    }

    private sealed class RedeemResponse
    {
        [JsonPropertyName("token_hash")]
        public string TokenHash { get; set; } = "";
    }

    private sealed class UsageRow
    {
        [JsonPropertyName("words")]
        public int Words { get; set; }
    }
}
