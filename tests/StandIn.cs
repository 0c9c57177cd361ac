using System.Collections.Concurrent;
using System.Net;
using Fenvavik.Core;
using Fenvavik.Stubs;
using Microsoft.AspNetCore.Builder;

namespace Fenvavik.Tests;

/// <summary>
/// Hosts the stand-in account server for one test on a free loopback port, with the Config that
/// points the app's backend and telemetry at it.
/// </summary>
public sealed class StandIn : IAsyncDisposable
{
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    private readonly WebApplication app;
    private readonly ConcurrentDictionary<string, (TaskCompletionSource Arrived, TaskCompletionSource Release)> held = new();

    public AccountServer Server { get; }
    public SupabaseAccountBackend.Config Config { get; }

    private StandIn(AccountServer server, WebApplication app)
    {
        Server = server;
        this.app = app;
        var root = new Uri(app.Urls.Single());
        Config = new() { BaseUrl = root, ApiKey = server.ApiKey, SignInUrl = new Uri(root, "login"), AccountUrl = new Uri(root, "account") };
    }

    public static async Task<StandIn> StartAsync()
    {
        var server = new AccountServer();
        var app = server.Build("--urls", "http://127.0.0.1:0");
        StandIn? standIn = null;
        app.Use(async (http, next) =>
        {
            if (standIn!.held.TryGetValue(http.Request.Path, out var hold))
            {
                hold.Arrived.TrySetResult();
                await hold.Release.Task;
            }
            await next();
        });
        await app.StartAsync();
        return standIn = new StandIn(server, app);
    }

    /// <summary>
    /// Keeps requests to <paramref name="path"/> waiting before the server answers them until the
    /// release is set, so a test can act while one is in flight; Arrived tells when one is waiting.
    /// </summary>
    public (Task Arrived, TaskCompletionSource Release) Hold(string path)
    {
        var hold = held[path] = (new(TaskCreationOptions.RunContinuationsAsynchronously), new(TaskCreationOptions.RunContinuationsAsynchronously));
        return (hold.Arrived.Task, hold.Release);
    }

    public Task StopAsync() => app.StopAsync();

    public async ValueTask DisposeAsync()
    {
        foreach (var hold in held.Values) hold.Release.TrySetResult();
        await app.StopAsync();
        await app.DisposeAsync();
    }

    /// <summary>
    /// The browser step: opens the sign-in URL as the given email and hands the callback it
    /// redirects to over to the account, then waits for the account to change.
    /// </summary>
    public async Task SignInAsync(AccountManager account, string email = "ada@example.com")
    {
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var page = await browser.GetAsync(account.BeginSignIn() + "&email=" + Uri.EscapeDataString(email));
        Assert.Equal(HttpStatusCode.Found, page.StatusCode);
        Assert.Equal(page.Headers.Location, new Uri(await page.Content.ReadAsStringAsync()));

        var changed = new TaskCompletionSource();
        void Done() => changed.TrySetResult();
        account.Changed += Done;
        Assert.True(account.HandleCallback(page.Headers.Location!));
        await changed.Task.WaitAsync(Wait);
        account.Changed -= Done;
    }

    /// <summary>Waits, within <see cref="Wait"/>, for what fire-and-forget work should bring about.</summary>
    public static async Task Until(Func<bool> done)
    {
        var deadline = DateTime.UtcNow + Wait;
        while (!done())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The expected result did not arrive in time.");
            await Task.Delay(20);
        }
    }
}
