using System.Text.Json;

namespace NorveRio.Pos.Desktop;

/// <summary>
/// Where the shell finds the cashier web app and its servers: <c>config.json</c> beside the
/// program, or the file named by the <c>NORVERIO_POS_CONFIG</c> environment variable.
/// </summary>
public sealed record AppConfig(
    string BrowserWindowUrl,
    string DeviceApiBaseUrl,
    string? BrowserExecutableFolder = null,
    string? RestEndpoint = null)
{
    public const string ConfigVariable = "NORVERIO_POS_CONFIG";

    /// <summary>%APPDATA%\norverio-pos-desktop: log, crash reports, WebView2 profile, device key record.</summary>
    public string UserDataFolder { get; init; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ProductIdentity.UserDataFolderName);

    /// <summary>The web app's origin, without a trailing slash.</summary>
    public string AppOrigin => new Uri(BrowserWindowUrl).GetLeftPart(UriPartial.Authority);

    public string AppUrl(string path) => new Uri(new Uri(AppOrigin), path).ToString();

    /// <summary>The telemetry collector of the tenant: on the REST endpoint when one is set, else on the app origin.</summary>
    public string TelemetryUrl(string tenantId) =>
        (RestEndpoint?.TrimEnd('/') ?? AppOrigin) + "/api/tenants/" + Uri.EscapeDataString(tenantId) + "/client-telemetry";

    public static AppConfig Load()
    {
        var path = Environment.GetEnvironmentVariable(ConfigVariable) is { Length: > 0 } configured
            ? configured
            : Path.Combine(AppContext.BaseDirectory, "config.json");
        return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? throw new InvalidDataException("The configuration file " + path + " is empty.");
    }
}
