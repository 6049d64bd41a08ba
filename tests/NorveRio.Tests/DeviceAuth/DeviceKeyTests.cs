using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorveRio.DeviceAuth;
using Xunit;

namespace NorveRio.Tests.DeviceAuth;

public class DeviceKeyTests
{
    [Fact]
    public void PublicKeyJwkCarriesTheRfc7638Thumbprint()
    {
        // The example key of RFC 7638, section 3.1.
        const string n = "0vx7agoebGcQSuuPiLJXZptN9nndrQmbXEps2aiAFbWhM78LhWx4cbbfAAtVT86zwu1RK7aPFFxuhDR1L6tSoc_BJECPebWKRXjBZCiFV4n3oknjhMstn64tZ_2W-5JsGY4Hc5n9yBXArwl93lqt7_RN5w6Cf0h4QyQ5v-65YGjQR0_FDW2QvzqY368QQMicAtaSqzs8KJZgnYb9c7d0zgdAZHzu6qMQvRL5hajrn1n91CbOpbISD08qNLyrdkt-bFTWhAI4vMQFh6WeZu0fM4lFd2NcRwr3XPksINHaQ-G_xBniIqbw0Ls1jF44-csFCur-kEgU8awapJzKnqDKgw";
        using var rsa = RSA.Create();
        // The exponent bytes 1, 0, 1 are 65537, which encodes as AQAB.
        rsa.ImportParameters(new RSAParameters { Modulus = FromBase64Url(n), Exponent = [1, 0, 1] });

        var jwk = DeviceKeyFormat.ToPublicKeyJwk(rsa);

        Assert.Equal(new DeviceKeyJwk("RSA", n, "AQAB", "RS256", "NzbLsXh8uDCcd-6MNwXF4W_7noWXFZAfHkxZsRGC9Xs"), jwk);
        // Member order kty, n, e, alg, kid is part of the serialized form checked here.
        Assert.Equal("{\"kty\":\"RSA\",\"n\":\"" + n + "\",\"e\":\"AQAB\",\"alg\":\"RS256\",\"kid\":\"" + jwk.Kid + "\"}",
            System.Text.Json.JsonSerializer.Serialize(jwk));
    }

    [Fact]
    public void ChallengeSignatureVerifiesAsRs256()
    {
        using var rsa = RSA.Create();
        var signature = DeviceKeyFormat.SignChallenge(rsa, "challenge-1");

        // Signatures are base64url without padding.
        Assert.DoesNotContain('=', signature);
        Assert.True(rsa.VerifyData(Encoding.UTF8.GetBytes("challenge-1"), FromBase64Url(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        // PKCS#1 v1.5 signing is deterministic, so the same challenge always gives the same text.
        Assert.Equal(signature, DeviceKeyFormat.SignChallenge(rsa, "challenge-1"));
    }

    static string NewFolder() => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    [Fact]
    public void TheFirstKeyLandsInTheSoftwareProviderAndAKeyWithoutARecordIsAdopted()
    {
        // The key name must be unique per test, because the key is stored under its name and
        // outlives the folder.
        var (folder, name) = (NewFolder(), "Test_" + Guid.NewGuid().ToString("N"));
        using var store = new WindowsDeviceKeyStore(folder, name);

        var jwk = store.GetPublicKeyJwk();

        // No TPM here: the record names the software provider and the hash of the public key.
        var record = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "device-key-provider.json"))).RootElement;
        Assert.Equal("SOFTWARE", record.GetProperty("Provider").GetString());
        using var publicKey = RSA.Create();
        publicKey.ImportParameters(new RSAParameters { Modulus = FromBase64Url(jwk.N), Exponent = FromBase64Url(jwk.E) });
        // The record pins the uppercase-hex SHA-256 of the SubjectPublicKeyInfo.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(publicKey.ExportSubjectPublicKeyInfo())), record.GetProperty("PublicKeySha256").GetString());
        // Signatures are made with that key.
        Assert.True(publicKey.VerifyData(Encoding.UTF8.GetBytes("c1"), FromBase64Url(store.SignChallenge("c1")), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

        // Without a record, the key already under the name is adopted rather than a second one made.
        var other = NewFolder();
        using var adopting = new WindowsDeviceKeyStore(other, name);
        Assert.Equal(jwk, adopting.GetPublicKeyJwk());
        Assert.True(File.Exists(Path.Combine(other, "device-key-provider.json")));
    }

    [Fact]
    public void ASwappedKeyAnImportOverAKeyAndAnUnreadableRecordAreRefused()
    {
        var (folder, name) = (NewFolder(), "Test_" + Guid.NewGuid().ToString("N"));
        var recordPath = Path.Combine(folder, "device-key-provider.json");
        string record;
        using (var store = new WindowsDeviceKeyStore(folder, name))
        {
            store.GetPublicKeyJwk();
            // Importing a private key over an existing key throws.
            Assert.Throws<DeviceKeyException>(() => store.ImportPkcs8PrivateKey([]));
            record = File.ReadAllText(recordPath);
            store.DeleteKey();
        }
        // Another key under the same name, below the old record.
        using (var other = new WindowsDeviceKeyStore(NewFolder(), name)) { other.GetPublicKeyJwk(); }
        File.WriteAllText(recordPath, record);
        using var swapped = new WindowsDeviceKeyStore(folder, name);
        // A key whose public hash differs from the record is refused rather than adopted.
        Assert.Throws<DeviceKeyException>(() => swapped.GetPublicKeyJwk());

        File.WriteAllText(recordPath, "{ not json");
        using var unreadable = new WindowsDeviceKeyStore(folder, name);
        // An unreadable record throws instead of being replaced.
        Assert.Throws<DeviceKeyException>(() => unreadable.GetPublicKeyJwk());
    }

    /// <summary>
    /// Restores the standard alphabet and padding; a 43-character string gets one '='.
    /// </summary>
    static byte[] FromBase64Url(string text)
    {
        var padded = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '='));
    }
}
