/*
 * Sends telemetry through ClientTelemetryReporter to the stub server's collector and inspects the
 * batches the collector records. Reporter builds each instance with fixed instance and version
 * attributes, a heartbeat provider whose resources report update_state ready, and an optional
 * clock so tests can step time.
 */
using System.Text.Json;
using NorveRio.Pos.Desktop;
using NorveRio.Pos.Desktop.Diagnostics;
using Xunit;

namespace NorveRio.Tests.Shell;

public class TelemetryTests
{
    /// <summary>
    /// token is read when sending, and revalidate is called when the collector refuses the token.
    /// </summary>
    static ClientTelemetryReporter Reporter(AppConfig config, Func<string?> token, Action revalidate, Func<DateTimeOffset>? now = null) =>
        new(new HttpClient(), config, "1.2.3", token, new Dictionary<string, string> { ["instance_id"] = "i1", ["app_version"] = "1.2.3" },
            _ => Task.FromResult(new Dictionary<string, string> { ["update_state"] = "ready" }), revalidate, (_, _) => { }, now);

    [Fact]
    public async Task EventsGoToTheCollectorInBatchesWithTheSessionToken()
    {
        using var server = Servers.Start();
        using var keys = DeviceKeys.Create();
        var token = await server.EnrolAsync(keys);
        await using var reporter = Reporter(Ui.Config(server), () => token, () => { });
        // Seven events go out over three sends. The first batch carries five events plus the
        // heartbeat, the second carries the other two with a null heartbeat, and the third records
        // no batch yet still returns true.
        for (var i = 0; i < 7; i++) reporter.Report("pos.test", "INFO", $"event {i}");

        Assert.True(await reporter.SendAsync(heartbeat: true));
        Assert.True(await reporter.SendAsync(heartbeat: false));
        Assert.True(await reporter.SendAsync(heartbeat: false));

        var batches = server.Telemetry.ToArray();
        Assert.Equal(2, batches.Length);
        Assert.Equal(5, batches[0].GetProperty("events").GetArrayLength());
        Assert.Equal("ready", batches[0].GetProperty("heartbeat").GetProperty("resources").GetProperty("update_state").GetString());
        Assert.Equal(JsonValueKind.Null, batches[1].GetProperty("heartbeat").ValueKind);
        // events[1] of the second batch is the seventh event, with the message event 6.
        Assert.Equal("event 6", batches[1].GetProperty("events")[1].GetProperty("attributes").GetProperty("message").GetString());
    }

    [Fact]
    public async Task RepeatsAreSuppressedForFiveMinutesAndSecretsRedacted()
    {
        using var server = Servers.Start();
        using var keys = DeviceKeys.Create();
        var token = await server.EnrolAsync(keys);
        var now = DateTimeOffset.UtcNow;
        await using var reporter = Reporter(Ui.Config(server), () => token, () => { }, () => now);

        reporter.Report("pos.test", "ERROR", "printer failed accessToken=abc123");
        reporter.Report("pos.test", "ERROR", "printer failed accessToken=abc123");
        // The identical second report is dropped. Five minutes later the same message is accepted
        // again, which gives two events.
        now = now.AddMinutes(5);
        reporter.Report("pos.test", "ERROR", "printer failed accessToken=abc123");
        await reporter.SendAsync(heartbeat: false);

        var events = server.Telemetry.Single().GetProperty("events");
        Assert.Equal(2, events.GetArrayLength());
        // The equals sign and the value after accessToken are replaced.
        Assert.Equal("printer failed accessToken [redacted]", events[0].GetProperty("attributes").GetProperty("message").GetString());
    }

    [Fact]
    public async Task ARefusedTokenAsksTheSessionToRevalidate()
    {
        using var server = Servers.Start();
        using var keys = DeviceKeys.Create();
        var token = await server.EnrolAsync(keys);
        // This keeps the header and payload but replaces the signature, so the collector refuses
        // the token.
        var forged = token.Substring(0, token.LastIndexOf('.') + 1) + "forged";
        var revalidations = 0;
        await using var reporter = Reporter(Ui.Config(server), () => forged, () => revalidations++);
        reporter.Report("pos.test", "INFO", "kept");

        // A refused send returns false, triggers exactly one revalidation and stores nothing.
        Assert.False(await reporter.SendAsync(heartbeat: true));
        Assert.Equal(1, revalidations);
        Assert.Empty(server.Telemetry);

        // Without a session nothing is sent at all.
        await using var signedOut = Reporter(Ui.Config(server), () => null, () => revalidations++);
        Assert.False(await signedOut.SendAsync(heartbeat: true));
        Assert.Equal(1, revalidations);
    }
}
