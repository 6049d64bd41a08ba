using System.Security.Cryptography;
using System.Text;

namespace NorveRio.DeviceAuth;

/// <summary>How the device key is shown to the server: its public JWK and RS256 challenge signatures.</summary>
public static class DeviceKeyFormat
{
    public static DeviceKeyJwk ToPublicKeyJwk(RSA rsa)
    {
        var parameters = rsa.ExportParameters(false);
        var n = Base64Url(parameters.Modulus!);
        var e = Base64Url(parameters.Exponent!);
        // RFC 7638: the required members in lexicographic order, no white space.
        var canonical = "{\"e\":\"" + e + "\",\"kty\":\"RSA\",\"n\":\"" + n + "\"}";
        using var sha = SHA256.Create();
        var kid = Base64Url(sha.ComputeHash(Encoding.UTF8.GetBytes(canonical)));
        return new DeviceKeyJwk("RSA", n, e, "RS256", kid);
    }

    /// <summary>The base64url RS256 (PKCS#1 v1.5, SHA-256) signature of the challenge's UTF-8 bytes.</summary>
    public static string SignChallenge(RSA rsa, string challenge) =>
        Base64Url(rsa.SignData(Encoding.UTF8.GetBytes(challenge), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

    internal static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
