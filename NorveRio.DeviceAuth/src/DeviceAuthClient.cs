using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace NorveRio.DeviceAuth;

/// <summary>
/// One device sign-in exchange: the server's challenge is signed with the device key and traded
/// for an access token.
/// </summary>
public sealed class DeviceAuthClient(HttpClient http, string deviceApiBaseUrl, IDeviceKeyStore keys)
{
    private readonly string _baseUrl = deviceApiBaseUrl.TrimEnd('/');

    /// <summary>The access token, or null when the server does not know this device's key.</summary>
    public async Task<string?> ExchangeAsync(CancellationToken cancellation = default)
    {
        using var challengeResponse = await SendAsync("/challenge", new { }, cancellation).ConfigureAwait(false);
        EnsureAccepted(challengeResponse);
        var challenge = (await ReadAsync(challengeResponse, cancellation).ConfigureAwait(false)).GetProperty("challenge").GetString()!;

        using var tokenResponse = await SendAsync("/token", new
        {
            publicKeyJwk = keys.GetPublicKeyJwk(),
            challenge,
            deviceTokenProof = keys.SignChallenge(challenge),
        }, cancellation).ConfigureAwait(false);
        if (tokenResponse.StatusCode == HttpStatusCode.NotFound) { return null; }
        EnsureAccepted(tokenResponse);
        return (await ReadAsync(tokenResponse, cancellation).ConfigureAwait(false)).GetProperty("accessToken").GetString();
    }

    private async Task<HttpResponseMessage> SendAsync(string path, object body, CancellationToken cancellation)
    {
        try
        {
            return await http.PostAsJsonAsync(_baseUrl + path, body, cancellation).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException || (e is OperationCanceledException && !cancellation.IsCancellationRequested))
        {
            throw new DeviceAuthException("The device API did not answer.", true, e);
        }
    }

    private static void EnsureAccepted(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) { return; }
        var permanent = response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;
        throw new DeviceAuthException($"The device API answered {(int)response.StatusCode}.", !permanent);
    }

    private static async Task<JsonElement> ReadAsync(HttpResponseMessage response, CancellationToken cancellation)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<JsonElement>(cancellation).ConfigureAwait(false);
        }
        catch (Exception e) when (e is JsonException or HttpRequestException)
        {
            throw new DeviceAuthException("The device API answer could not be read.", true, e);
        }
    }
}
