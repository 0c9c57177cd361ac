/*
 * Runs TelemetryService against a StandIn account server on loopback and inspects the heartbeats
 * it records. The tests check that a heartbeat carries word, dictation and spoken-second counts
 * and brings the trial word limit back into ClientConfig. They also check that FENVAVIK_TELEMETRY
 * set to off stops sending and drops what was noted meanwhile. Finally, large counts must split
 * across several heartbeats, and counts from a rejected send must go out with the next one.
 */
using Fenvavik.Core;

namespace Fenvavik.Tests;

public class TelemetryTests
{
    /// <summary>
    /// The service and its AccountManager share one secret store, and both the backend and the
    /// telemetry use the StandIn's Config.
    /// </summary>
    private static TelemetryService Telemetry(StandIn standIn, ISecretStore store, ClientConfig clientConfig) =>
        new(store, new AccountManager(new SupabaseAccountBackend(standIn.Config), store), clientConfig, "1.0.0", standIn.Config);

    /// <summary>
    /// Reads the words value from the heartbeat at the given index, in the order the server
    /// received them.
    /// </summary>
    private static int Words(StandIn standIn, int index) => (int)standIn.Server.Heartbeats[index]["words"]!;

    [Fact]
    public async Task TheHeartbeatSendsCountsAndBringsBackTheTrialSizeUnlessTurnedOff()
    {
        using var data = new TempData();
        await using var standIn = await StandIn.StartAsync();
        standIn.Server.TrialWords = 1200;
        var store = new MemorySecretStore();
        var clientConfig = new ClientConfig(store);
        var telemetry = Telemetry(standIn, store, clientConfig);

        telemetry.NoteDictation(42, 10.4);
        await StandIn.Until(() => clientConfig.TrialWordLimit == 1200);
        var sent = Assert.Single(standIn.Server.Heartbeats);
        Assert.Equal(42, (int)sent["words"]!);
        Assert.Equal(1, (int)sent["dictations"]!);
        // The 10.4 seconds noted above are expected to arrive as 10.
        Assert.Equal(10, (int)sent["spoken_seconds"]!);

        var before = Environment.GetEnvironmentVariable("FENVAVIK_TELEMETRY");
        try
        {
            // While telemetry is off, neither NoteDictation nor PingAlive sends anything, and the
            // 5 words noted here are not carried into the next heartbeat.
            Environment.SetEnvironmentVariable("FENVAVIK_TELEMETRY", "off");
            telemetry.NoteDictation(5, 1);
            telemetry.PingAlive();
        }
        finally
        {
            Environment.SetEnvironmentVariable("FENVAVIK_TELEMETRY", before);
        }

        // Turned back on, the next send carries only what came after.
        telemetry.NoteDictation(1, 1);
        // Waits for at least two heartbeats, then requires exactly two, so any extra send from the
        // off period fails the test.
        await StandIn.Until(() => standIn.Server.Heartbeats.Count >= 2);
        Assert.Equal(2, standIn.Server.Heartbeats.Count);
        Assert.Equal(1, Words(standIn, 1));
    }

    [Fact]
    public async Task CountsAboveTheLimitsGoOutInChunks()
    {
        using var data = new TempData();
        await using var standIn = await StandIn.StartAsync();
        var store = new MemorySecretStore();
        var telemetry = Telemetry(standIn, store, new ClientConfig(store));

        telemetry.NoteDictation(12000, 60);

        await StandIn.Until(() => standIn.Server.Heartbeats.Count == 3);
        // 12000 words go out as 5000, 5000 and 2000, so one heartbeat carries at most 5000 words.
        Assert.Equal([5000, 5000, 2000], Enumerable.Range(0, 3).Select(i => Words(standIn, i)));
    }

    [Fact]
    public async Task CountsFromAFailedSendAreKeptForTheNext()
    {
        using var data = new TempData();
        await using var standIn = await StandIn.StartAsync();
        var store = new MemorySecretStore();
        var telemetry = Telemetry(standIn, store, new ClientConfig(store));
        var key = standIn.Server.ApiKey;
        // With the server's key changed, the service's next heartbeat, still using the old key, is
        // rejected with 401.
        standIn.Server.ApiKey = "rotated";

        telemetry.NoteDictation(7, 2);
        await StandIn.Until(() => standIn.Server.Log.Contains("401 POST /functions/v1/heartbeat"));
        standIn.Server.ApiKey = key;
        telemetry.PingAlive();

        await StandIn.Until(() => standIn.Server.Heartbeats.Count == 1);
        // The 7 words from the rejected send must arrive with the PingAlive heartbeat, which is
        // the only heartbeat recorded.
        Assert.Equal(7, Words(standIn, 0));
    }
}
