/*
 * Tests the shell's recovery and upkeep pieces. PageLoadRecovery is driven as a state machine by
 * navigation ids, and the main window's Retry overlay is tested against a server that goes away
 * and comes back. UpdateReminder's once-a-day rule and TelemetrySession's reading of claims from a
 * token's payload are covered as well.
 */
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using NorveRio.Pos.Desktop;
using NorveRio.Pos.Desktop.Diagnostics;
using Xunit;

namespace NorveRio.Tests.Shell;

public class SessionUpkeepTests
{
    [Fact]
    public void FailedAppPagesAreReloadedAfterGrowingDelaysThenWaitForRetry()
    {
        var recovery = new PageLoadRecovery(new NavigationPolicy("https://pos.norverio.example"));
        const string page = "https://pos.norverio.example/sales";
        var delays = new List<TimeSpan?>();
        // Status 0 with no response stands for an unreachable server, and six failures in a row
        // walk the whole reload schedule.
        for (ulong id = 1; id <= 6; id++)
        {
            recovery.NavigationStarting(id, page);
            Assert.True(recovery.AwaitsResponse);
            var step = recovery.NavigationCompleted(id, 0, cancelled: false);
            Assert.Equal((PageLoadOutcome.Failed, page), (step.Outcome, step.FailedUrl));
            delays.Add(step.ReloadIn);
        }
        // Each automatic reload waits longer than the one before; then only Retry reloads.
        Assert.All(delays.Take(4).Zip(delays.Skip(1).Take(4), (shorter, longer) => shorter < longer), Assert.True);
        Assert.Null(delays[5]);

        // A server error fails too; Retry starts the delays afresh.
        recovery.Retry();
        recovery.NavigationStarting(7, page);
        // A received response does not make a 503 a success.
        recovery.ResponseReceived(page, "GET");
        Assert.Equal(delays[0], recovery.NavigationCompleted(7, 503, cancelled: false).ReloadIn);

        recovery.NavigationStarting(8, page);
        // A response to an app GET clears AwaitsResponse, but the outcome waits for completion.
        Assert.Equal(PageLoadOutcome.Unchanged, recovery.ResponseReceived(page, "GET").Outcome);
        Assert.False(recovery.AwaitsResponse);
        Assert.Equal(PageLoadOutcome.Loaded, recovery.NavigationCompleted(8, 200, cancelled: false).Outcome);
        Assert.Null(recovery.FailedUrl);

        // Pages outside the app, cancelled navigations and other views' ids change nothing.
        recovery.NavigationStarting(9, "https://www.example.org/");
        // A failed page outside the app is ignored. Id 11 was never started and id 10 is
        // cancelled, so neither counts.
        Assert.Equal(PageLoadOutcome.Unchanged, recovery.NavigationCompleted(9, 0, cancelled: false).Outcome);
        recovery.NavigationStarting(10, page);
        Assert.Equal(PageLoadOutcome.Unchanged, recovery.NavigationCompleted(11, 0, cancelled: false).Outcome);
        Assert.Equal(PageLoadOutcome.Unchanged, recovery.NavigationCompleted(10, 0, cancelled: true).Outcome);
    }

    [Fact]
    public void AnUnavailableAppPageIsCoveredAndReloadedOnceTheServerIsBack() => Ui.Run(async () =>
    {
        var server = Servers.Start();
        // The port is kept so that the returning server listens at the address the page uses.
        var port = new Uri(server.BaseUrl).Port;
        using var keys = DeviceKeys.Create();
        var config = Ui.Config(server);
        var (window, auth, _) = await Ui.ShowMainWindowAsync(config, keys);
        using var signIn = auth;
        await Ui.Until(() => window.Opacity == 1);
        // The overlay is found as the TableLayoutPanel that holds a Retry button.
        var overlay = window.Controls.OfType<TableLayoutPanel>().Single(panel => panel.Controls.OfType<Button>().Any(button => button.Text == "Retry"));

        server.Dispose();
        window.WebViewCore.Navigate(config.AppUrl("/"));
        await Ui.Until(() => overlay.Visible);
        Assert.False(window.WebView.Visible);

        // The first reload comes two seconds later, the next ones later still.
        using var back = new NorveRio.StubServers.StubServer(port, Servers.Passphrase, TimeSpan.FromMinutes(15));
        // Thirty seconds leaves room for several growing reload delays before the server is
        // reached again.
        await Ui.Until(() => !overlay.Visible, seconds: 30);
        Assert.True(window.WebView.Visible);
        Assert.Equal(config.AppUrl("/"), window.WebViewCore.Source);
        window.Close();
    });

    [Fact]
    public void TheUpdateNoticeIsDueOnLaterDaysUntilDismissedForTheDay()
    {
        var started = new DateOnly(2026, 12, 14);
        // The reminder is not due on its start day, and Dismiss silences it only for the day it is
        // given.
        var reminder = new UpdateReminder(started);

        Assert.False(reminder.IsDue(started));
        Assert.True(reminder.IsDue(new DateOnly(2026, 12, 15)));
        reminder.Dismiss(new DateOnly(2026, 12, 15));
        Assert.False(reminder.IsDue(new DateOnly(2026, 12, 15)));
        Assert.True(reminder.IsDue(new DateOnly(2027, 1, 2)));
    }

    /// <summary>
    /// Builds a JWT-shaped string from a fixed header segment, the claims as base64url with the
    /// padding trimmed, and a literal signature part.
    /// </summary>
    static string Token(object claims) =>
        "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(claims))).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".sig";

    [Fact]
    public void TelemetrySessionNeedsAnUnexpiredTokenWithTenantAndBinding()
    {
        var now = DateTimeOffset.UtcNow;
        var token = Token(new { tenant_id = "t1", binding_id = "b1", exp = now.AddMinutes(5).ToUnixTimeSeconds() });

        // Read returns a value equal to one built from the claims and the token. It returns null
        // after expiry, without binding_id, for a string that is not a JWT, and for null.
        Assert.Equal(new TelemetrySession("t1", "b1", token), TelemetrySession.Read(token, now));
        Assert.Null(TelemetrySession.Read(token, now.AddMinutes(6)));
        Assert.Null(TelemetrySession.Read(Token(new { tenant_id = "t1", exp = now.AddMinutes(5).ToUnixTimeSeconds() }), now));
        Assert.Null(TelemetrySession.Read("not-a-jwt", now));
        Assert.Null(TelemetrySession.Read(null, now));
    }
}
