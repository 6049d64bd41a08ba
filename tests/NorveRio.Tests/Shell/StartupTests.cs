using Microsoft.Web.WebView2.Core;
using NorveRio.CrashReporting;
using NorveRio.DeviceAuth;
using NorveRio.Pos.Desktop;
using NorveRio.Pos.Desktop.Auth;
using NorveRio.Pos.Desktop.Bridge;
using Xunit;

namespace NorveRio.Tests.Shell;

public class StartupTests
{
    static AuthCoordinator Coordinator(AppConfig config, IDeviceKeyStore keys, IAuthHost host) =>
        new(config, new DeviceAuthClient(new HttpClient(), config.DeviceApiBaseUrl, keys), keys, host);

    [Fact]
    public void MainWindowSignsInLoadsTheAppAndIsRevealed() => Ui.Run(async () =>
    {
        using var server = Servers.Start();
        var keys = new MemoryKeyStore();
        await server.EnrolAsync(keys);
        var config = Ui.Config(server);
        MainForm? window = null;
        using var auth = Coordinator(config, keys, new WindowAuthHost(() => window?.WebViewCore, config));
        var factory = new BrowserWindowFactory(await WebViewEnvironmentFactory.GetOrCreateAsync(config),
            new NorverioBridge(auth, keys), new NavigationPolicy(config.AppOrigin), "1.2.3");
        var splash = new SplashForm("1.2.3");
        splash.Show();
        window = new MainForm(config, factory, auth, splash, "1.2.3");
        window.Show();

        await Ui.Until(() => window.Opacity == 1);

        Assert.True(splash.IsDisposed);
        Assert.Equal(config.AppUrl("/"), window.WebViewCore.Source);
        var cookies = await window.WebViewCore.CookieManager.GetCookiesAsync(config.AppOrigin);
        Assert.Equal("native_device", cookies.Single(cookie => cookie.Name == "sb_auth_mode").Value);
        Assert.Equal(auth.AccessToken, cookies.Single(cookie => cookie.Name == "sb_access_token").Value);
        Assert.True(cookies.All(cookie => cookie.IsHttpOnly));
        window.Close();
    });

    [Fact]
    public void StartupFailuresAreReportedToACrashFile()
    {
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        using var reporter = CrashReporter.Start(folder, "norverio-pos-desktop", "1.2.3");
        reporter.SetIdentity("tenant-1", "binding-1");
        CrashGuard.Reporter = reporter;

        CrashGuard.ReportStartupFailure(new InvalidOperationException("boom"));

        var report = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(folder, "crash-reports"))));
        Assert.Contains("\"source\":\"startup\",\"fatal\":true,\"tenant_id\":\"tenant-1\",\"binding_id\":\"binding-1\"", report);
        Assert.Contains("boom", report);
        CrashGuard.Reporter = null;
    }

    [Fact]
    public void ConfigurationComesFromTheFileTheSettingNames()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, """{"browserWindowUrl":"http://127.0.0.1:5180/","deviceApiBaseUrl":"http://127.0.0.1:5180/device-api"}""");
        Environment.SetEnvironmentVariable(AppConfig.ConfigVariable, path);
        try
        {
            var config = AppConfig.Load();
            Assert.Equal("http://127.0.0.1:5180", config.AppOrigin);
            Assert.Equal("http://127.0.0.1:5180/device_onboarding", config.AppUrl("/device_onboarding"));
            Assert.Equal("http://127.0.0.1:5180/api/tenants/t%201/client-telemetry", config.TelemetryUrl("t 1"));
            Assert.Null(config.BrowserExecutableFolder);
        }
        finally { Environment.SetEnvironmentVariable(AppConfig.ConfigVariable, null); }
    }

    [Fact]
    public async Task EnrolledDeviceStartsInTheApp()
    {
        using var server = Servers.Start();
        var keys = new MemoryKeyStore();
        await server.EnrolAsync(keys);
        var host = new RecordingHost();
        using var auth = Coordinator(Ui.Config(server), keys, host);

        Assert.Equal(StartupDestination.App, await auth.RunStartupAsync());
        Assert.Equal([null, auth.AccessToken], host.Tokens);
        Assert.Empty(host.Navigations);
    }

    [Fact]
    public async Task UnknownDeviceIsSentToOnboardingAndAdoptsTheTokenItGets()
    {
        using var server = Servers.Start();
        var keys = new MemoryKeyStore();
        var config = Ui.Config(server);
        var host = new RecordingHost();
        using var auth = Coordinator(config, keys, host);

        Assert.Equal(StartupDestination.DeviceOnboarding, await auth.RunStartupAsync());
        Assert.Equal([config.AppUrl("/device_onboarding")], host.Navigations);

        var token = await server.EnrolAsync(keys);
        await auth.CompleteDeviceOnboardingAsync(token);
        Assert.Equal(token, host.Tokens[^1]);
        Assert.NotNull(auth.NextRefreshDelay);
    }

    [Fact]
    public async Task UnreachableServerWaitsUntilTheSessionSettles()
    {
        var port = Servers.FreePort();
        var keys = new MemoryKeyStore();
        var config = new AppConfig($"http://127.0.0.1:{port}/", $"http://127.0.0.1:{port}/device-api");
        var host = new RecordingHost();
        using var auth = Coordinator(config, keys, host);

        Assert.Equal(StartupDestination.Retry, await auth.RunStartupAsync());
        using var server = new NorveRio.StubServers.StubServer(port, Servers.Passphrase, TimeSpan.FromMinutes(15));
        await server.EnrolAsync(keys);

        // The session retries on its own after five seconds.
        Assert.Equal(StartupDestination.App, await auth.WaitForStartupAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(20)));
        Assert.Equal(auth.AccessToken, host.Tokens[^1]);
    }

    [Fact]
    public async Task LogOutClearsTheSessionDeletesTheKeyAndAwaitsBoarding()
    {
        using var server = Servers.Start();
        var keys = new MemoryKeyStore();
        await server.EnrolAsync(keys);
        var config = Ui.Config(server);
        var host = new RecordingHost();
        var reset = false;
        using var auth = new AuthCoordinator(config, new DeviceAuthClient(new HttpClient(), config.DeviceApiBaseUrl, keys), keys, host,
            beforeIdentityReset: () => reset = true);
        await auth.RunStartupAsync();

        await auth.LogOutAsync();

        Assert.True(reset);
        Assert.True(keys.Deleted);
        Assert.Null(auth.AccessToken);
        Assert.Null(host.Tokens[^1]);
        Assert.Equal(config.AppUrl("/device_onboarding"), host.Navigations[^1]);
    }
}
