using NorveRio.DeviceAuth;
using Xunit;

namespace NorveRio.Tests.DeviceAuth;

public class DeviceSignInTests
{
    static DeviceAuthSession Session(string deviceApi, IDeviceKeyStore keys) =>
        new(new DeviceAuthClient(new HttpClient(), deviceApi, keys));

    [Fact]
    public async Task UnenrolledKeyAwaitsBoarding()
    {
        using var server = Servers.Start();
        using var keys = DeviceKeys.Create();
        using var session = Session(server.DeviceApi(), keys);
        var changes = 0;
        session.SessionChanged += () => changes++;

        await session.AuthenticateAsync();

        Assert.True(session.AwaitingBoarding);
        Assert.Null(session.AccessToken);
        Assert.Null(session.NextRefreshDelay);
        // While the device awaits boarding, there is no token and no refresh is scheduled, and
        // only one change event fires.
        Assert.Equal(1, changes);
    }

    [Fact]
    public async Task EnrolledKeyGetsATokenAndSchedulesRenewal()
    {
        using var server = Servers.Start();
        using var keys = DeviceKeys.Create();
        await server.EnrolAsync(keys);
        using var session = Session(server.DeviceApi(), keys);
        var events = new List<string>();
        session.Authenticated += _ => events.Add("authenticated");
        session.SessionChanged += () => events.Add("changed");

        // Callers during one exchange share it.
        var first = session.AuthenticateAsync();
        Assert.Same(first, session.AuthenticateAsync());
        await first;

        Assert.False(session.AwaitingBoarding);
        Assert.NotNull(session.ValidAccessToken);
        // Authenticated fires before SessionChanged.
        Assert.Equal(["authenticated", "changed"], events);
        // A quarter of the 15-minute lifetime is kept as margin.
        Assert.InRange(session.NextRefreshDelay!.Value, TimeSpan.FromMinutes(11), TimeSpan.FromMinutes(11.25));
    }

    [Fact]
    public async Task AdoptedTokenIsRenewedBeforeItExpires()
    {
        using var server = Servers.Start(tokenSeconds: 4);
        using var keys = DeviceKeys.Create();
        var adopted = await server.EnrolAsync(keys);
        using var session = Session(server.DeviceApi(), keys);
        var renewed = new TaskCompletionSource<string>();
        session.Authenticated += _ => renewed.TrySetResult(session.AccessToken!);

        session.AdoptToken(adopted);
        Assert.Equal(adopted, session.ValidAccessToken);
        // A 4-second token with a quarter kept as margin renews at about 3 seconds; the lower
        // bound allows for time already passed.
        Assert.InRange(session.NextRefreshDelay!.Value, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(3.1));

        var next = await renewed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The renewal produces a new token.
        Assert.NotEqual(adopted, next);
    }

    [Fact]
    public async Task SuspendStopsRenewalsAndRetriesAndResumeRestartsThem()
    {
        using var server = Servers.Start();
        using var keys = DeviceKeys.Create();
        using var session = Session(server.DeviceApi(), keys);
        session.AdoptToken(await server.EnrolAsync(keys));

        // Suspend clears the scheduled refresh, and Resume schedules it again.
        session.Suspend();
        Assert.Null(session.NextRefreshDelay);
        session.Resume();
        Assert.NotNull(session.NextRefreshDelay);

        // Still waiting to sign in when the machine sleeps: the retry comes back on waking.
        using var waiting = Session($"http://127.0.0.1:{Servers.FreePort()}/device-api", keys);
        await Assert.ThrowsAsync<DeviceAuthException>(waiting.AuthenticateAsync);
        waiting.Suspend();
        Assert.Null(waiting.NextRefreshDelay);
        waiting.Resume();
        Assert.NotNull(waiting.NextRefreshDelay);
    }

    [Fact]
    public async Task UnreachableServerIsTransientAndRetriedLater()
    {
        using var keys = DeviceKeys.Create();
        using var session = Session($"http://127.0.0.1:{Servers.FreePort()}/device-api", keys);

        var error = await Assert.ThrowsAsync<DeviceAuthException>(session.AuthenticateAsync);

        Assert.True(error.IsTransient);
        // The first transient failure schedules a retry after 5 seconds.
        Assert.Equal(TimeSpan.FromSeconds(5), session.NextRefreshDelay);
        // The next failure waits longer.
        await Assert.ThrowsAsync<DeviceAuthException>(session.AuthenticateAsync);
        // The wait doubles: 5 seconds, then 10.
        Assert.Equal(TimeSpan.FromSeconds(10), session.NextRefreshDelay);
    }

    [Fact]
    public async Task EveryAuthenticationAfterAFailedOneRunsANewExchange()
    {
        using var keys = DeviceKeys.Create();
        // A request that fails at once, before anything goes out: the exchange may finish before AuthenticateAsync returns.
        using var http = new HttpClient();
        // Sending on a disposed HttpClient throws ObjectDisposedException, so every exchange
        // fails.
        http.Dispose();
        using var session = new DeviceAuthSession(new DeviceAuthClient(http, $"http://127.0.0.1:{Servers.FreePort()}/device-api", keys));

        // Many rounds, so that a failed exchange still being shared after it finishes would show
        // up.
        for (var i = 0; i < 1000; i++)
        {
            var failed = session.AuthenticateAsync();
            await Assert.ThrowsAsync<DeviceAuthException>(() => failed);
            // A finished failed exchange is never handed out again.
            Assert.NotSame(failed, session.AuthenticateAsync());
        }
    }
}
