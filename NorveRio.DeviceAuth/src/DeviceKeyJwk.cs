using System.Text.Json.Serialization;

namespace NorveRio.DeviceAuth;

/// <summary>
/// The device's RSA public key as the server's key registry reads it (RFC 7517), identified by its
/// RFC 7638 thumbprint.
/// </summary>
public sealed record DeviceKeyJwk(
    [property: JsonPropertyName("kty")] string Kty,
    [property: JsonPropertyName("n")] string N,
    [property: JsonPropertyName("e")] string E,
    [property: JsonPropertyName("alg")] string Alg,
    [property: JsonPropertyName("kid")] string Kid);
