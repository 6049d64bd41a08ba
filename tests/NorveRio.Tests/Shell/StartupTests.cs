/*
 * Covers the desktop shell's startup path: signing the device in and revealing the main window,
 * and importing the older client's DPAPI-protected key. It also covers reporting startup crashes
 * to a file, loading configuration from the file an environment variable names, and
 * AuthCoordinator's choice between the app, onboarding and retry. RecordingHost collects the
 * tokens and navigations the coordinator hands to the host, and most assertions read those. In the
 * unreachable-server theory, the server starts on a reserved port only after the first attempt has
 * failed.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using NorveRio.CrashReporting;
using NorveRio.DeviceAuth;
using NorveRio.Pos.Desktop;
using NorveRio.Pos.Desktop.Auth;
using NorveRio.Pos.Windows.Security;
using Xunit;

namespace NorveRio.Tests.Shell;

public class StartupTests
{
    [Fact]
    public void MainWindowSignsInLoadsTheAppAndIsRevealed() => Ui.Run(async () =>
    {
        using var server = Servers.Start();
        using var keys = DeviceKeys.Create();
        await server.EnrolAsync(keys);
        var config = Ui.Config(server);
        var (window, auth, splash) = await Ui.ShowMainWindowAsync(config, keys);
        using var _ = auth;

        // Opacity reaching 1 marks the reveal after sign-in and the first page load; by then the
        // splash has been disposed.
        await Ui.Until(() => window.Opacity == 1);

        Assert.True(splash.IsDisposed);
        Assert.Equal(config.AppUrl("/"), window.WebViewCore.Source);
        var cookies = await window.WebViewCore.CookieManager.GetCookiesAsync(config.AppOrigin);
        // The session reaches the page as cookies on the app origin, and every one of them is
        // HttpOnly.
        Assert.Equal("native_device", cookies.Single(cookie => cookie.Name == "sb_auth_mode").Value);
        Assert.Equal(auth.AccessToken, cookies.Single(cookie => cookie.Name == "sb_access_token").Value);
        Assert.True(cookies.All(cookie => cookie.IsHttpOnly));
        window.Close();
    });

    [Fact]
    public async Task TheOlderClientsKeyIsImportedOnceAndSignsIn()
    {
        using var server = Servers.Start();
        var config = Ui.Config(server);
        // The older client's profile folder sits inside this test's user data folder.
        var profile = Directory.CreateDirectory(Path.Combine(config.UserDataFolder, "old-client")).FullName;
        using var old = RSA.Create();
        WriteOlderClientsKey(profile, old);
        using var keys = DeviceKeys.Create(config.UserDataFolder);
        // The last argument is a callback whose calls are ignored here.
        var migration = new ElectronIdentityMigration(keys, config.UserDataFolder, profile, (_, _) => { });

        migration.TryImport();
        // Equal public JWKs show that the device keys now hold the old RSA key.
        Assert.Equal(DeviceKeyFormat.ToPublicKeyJwk(old), keys.GetPublicKeyJwk());
        await server.EnrolAsync(keys);
        using var auth = Ui.Coordinator(config, keys, new RecordingHost());
        // The marker file is written only through this event, after a successful authentication,
        // and it then holds completed.
        auth.Authenticated += migration.CompleteAfterAuthentication;
        Assert.Equal(StartupDestination.App, await auth.RunStartupAsync());
        Assert.Equal("completed", File.ReadAllText(Path.Combine(config.UserDataFolder, "electron-identity-migration")));

        // An identity reset before the first sign-in ends the migration too: the old key stays behind.
        var userData = Path.Combine(config.UserDataFolder, "reset");
        using var reset = DeviceKeys.Create(userData);
        var cancelled = new ElectronIdentityMigration(reset, userData, profile, (_, _) => { });
        // Cancelling before TryImport leaves the new key store empty even though the old key file
        // is still there.
        cancelled.CancelForIdentityReset();
        cancelled.TryImport();
        Assert.False(reset.HasKey);
    }

    /// <summary>The older client's key file: the PKCS#8 RSA private key, DPAPI-protected for the user.</summary>
    static void WriteOlderClientsKey(string profile, RSA rsa)
    {
        // Passing true exports the private parameters needed for the RSAPrivateKey fields.
        var parameters = rsa.ExportParameters(true);
        var key = new AsnWriter(AsnEncodingRules.DER);
        // The RSAPrivateKey is version 0 followed by the eight integers in the standard order,
        // each written unsigned so that a high first bit is not read as negative.
        using (key.PushSequence())
        {
            key.WriteInteger(0);
            foreach (var part in new[] { parameters.Modulus, parameters.Exponent, parameters.D, parameters.P, parameters.Q, parameters.DP, parameters.DQ, parameters.InverseQ })
                key.WriteIntegerUnsigned(part);
        }
        // The PrivateKeyInfo is version 0, then the algorithm identifier with NULL parameters,
        // then the encoded RSAPrivateKey as an octet string.
        var info = new AsnWriter(AsnEncodingRules.DER);
        using (info.PushSequence())
        {
            info.WriteInteger(0);
            using (info.PushSequence()) { info.WriteObjectIdentifier("1.2.840.113549.1.1.1"); info.WriteNull(); }
            info.WriteOctetString(key.Encode());
        }
        // The key is protected with DPAPI for the current user with no extra entropy, under the
        // file name the migration reads.
        File.WriteAllBytes(Path.Combine(profile, "sbDeviceKey_1.bin"), ProtectedData.Protect(info.Encode(), null, DataProtectionScope.CurrentUser));
    }

    [Fact]
    public void StartupFailuresAreReportedToACrashFile()
    {
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // Reports go under crash-reports in a fresh temp folder, so the single file found there
        // belongs to this test.
        using var reporter = CrashReporter.Start(folder, "norverio-pos-desktop", "1.2.3");
        reporter.SetIdentity("tenant-1", "binding-1");
        // CrashGuard reads a static reporter, which the test sets back to null at the end.
        CrashGuard.Reporter = reporter;

        CrashGuard.ReportStartupFailure(new InvalidOperationException("boom"));

        var report = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(folder, "crash-reports"))));
        // The identity set on the reporter appears in the report next to source startup and fatal
        // true.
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
            // AppOrigin drops the trailing slash. TelemetryUrl builds under /api/tenants with the
            // tenant id percent-encoded, so 't 1' becomes t%201.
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
        using var keys = DeviceKeys.Create();
        await server.EnrolAsync(keys);
        var host = new RecordingHost();
        using var auth = Ui.Coordinator(Ui.Config(server), keys, host);

        Assert.Equal(StartupDestination.App, await auth.RunStartupAsync());
        // The host first gets null and then the new access token, and no navigation is needed to
        // reach the app.
        Assert.Equal([null, auth.AccessToken], host.Tokens);
        Assert.Empty(host.Navigations);
    }

    [Fact]
    public async Task UnknownDeviceIsSentToOnboardingAndAdoptsTheTokenItGets()
    {
        using var server = Servers.Start();
        using var keys = DeviceKeys.Create();
        var config = Ui.Config(server);
        var host = new RecordingHost();
        using var auth = Ui.Coordinator(config, keys, host);

        Assert.Equal(StartupDestination.DeviceOnboarding, await auth.RunStartupAsync());
        // An unknown device is navigated to onboarding, then it adopts the token from enrolment
        // and schedules a refresh.
        Assert.Equal([config.AppUrl("/device_onboarding")], host.Navigations);

        var token = await server.EnrolAsync(keys);
        await auth.CompleteDeviceOnboardingAsync(token);
        Assert.Equal(token, host.Tokens[^1]);
        Assert.NotNull(auth.NextRefreshDelay);
    }

    [Theory]
    [InlineData(false, StartupDestination.App)]
    [InlineData(true, StartupDestination.DeviceOnboarding)]
    public async Task UnreachableServerWaitsUntilTheSessionSettles(bool refused, StartupDestination settled)
    {
        var port = Servers.FreePort();
        using var keys = DeviceKeys.Create();
        // Nothing listens on the reserved port yet, so the first attempt ends in Retry.
        var config = new AppConfig($"http://127.0.0.1:{port}/", $"http://127.0.0.1:{port}/device-api");
        var device = new Refusal();
        var host = new RecordingHost();
        // Device API requests go through the device handler, whose Refuse flag is switched only
        // once the server is up.
        using var auth = new AuthCoordinator(config, new DeviceAuthClient(new HttpClient(device), config.DeviceApiBaseUrl, keys), keys, host);

        Assert.Equal(StartupDestination.Retry, await auth.RunStartupAsync());
        using var server = new NorveRio.StubServers.StubServer(port, Servers.Passphrase, TimeSpan.FromMinutes(15));
        await server.EnrolAsync(keys);
        // A device the server turns away has to be boarded again.
        device.Refuse = refused;

        // The session retries on its own after five seconds.
        Assert.Equal(settled, await auth.WaitForStartupAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(20)));
        Assert.Equal(auth.AccessToken, host.Tokens[^1]);
        // A refused device ends with no access token, and the host's last token is that same
        // value.
        Assert.Equal(refused, auth.AccessToken is null);
    }

    [Fact]
    public async Task LogOutClearsTheSessionDeletesTheKeyAndAwaitsBoarding()
    {
        using var server = Servers.Start();
        var config = Ui.Config(server);
        using var keys = DeviceKeys.Create(config.UserDataFolder);
        await server.EnrolAsync(keys);
        var host = new RecordingHost();
        var reset = false;
        // The flag records that beforeIdentityReset ran during log out.
        using var auth = new AuthCoordinator(config, new DeviceAuthClient(new HttpClient(), config.DeviceApiBaseUrl, keys), keys, host,
            beforeIdentityReset: () => reset = true);
        await auth.RunStartupAsync();

        await auth.LogOutAsync();

        Assert.True(reset);
        // Log out also removes device-key-provider.json from the user data folder.
        Assert.False(keys.HasKey);
        Assert.False(File.Exists(Path.Combine(config.UserDataFolder, "device-key-provider.json")));
        Assert.Null(auth.AccessToken);
        Assert.Null(host.Tokens[^1]);
        Assert.Equal(config.AppUrl("/device_onboarding"), host.Navigations[^1]);
    }
}
