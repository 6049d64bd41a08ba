// Stand-in for the ncrypt.dll import of NorveRio.DeviceAuth/src/PersistentKeyImport.cs, compiled
// in its place off Windows: reads the PKCS#8 RSA private key and stores it as a named key of the
// software provider in the Windows key storage stand-in (CngKey.cs).
using System.Formats.Asn1;
using System.Security.Cryptography;

namespace NorveRio.DeviceAuth;

internal static class PersistentKeyImport
{
    private const string RsaEncryption = "1.2.840.113549.1.1.1";

    public static void Import(byte[] pkcs8, string keyName, bool machineKey)
    {
        try
        {
            // PrivateKeyInfo: version, algorithm, and the RSAPrivateKey in an octet string.
            var info = new AsnReader(pkcs8, AsnEncodingRules.DER).ReadSequence();
            info.ReadInteger();
            if (info.ReadSequence().ReadObjectIdentifier() != RsaEncryption) { throw new CryptographicException("The key is not an RSA key."); }
            var key = new AsnReader(info.ReadOctetString(), AsnEncodingRules.DER).ReadSequence();
            key.ReadInteger();
            var modulus = Unsigned(key, 0);
            var half = (modulus.Length + 1) / 2;
            using var rsa = new RSACryptoServiceProvider();
            rsa.ImportParameters(new RSAParameters
            {
                Modulus = modulus,
                Exponent = Unsigned(key, 0),
                D = Unsigned(key, modulus.Length),
                P = Unsigned(key, half),
                Q = Unsigned(key, half),
                DP = Unsigned(key, half),
                DQ = Unsigned(key, half),
                InverseQ = Unsigned(key, half),
            });
            CngKey.Store(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider, machineKey, rsa).Dispose();
        }
        catch (Exception e) when (e is AsnContentException or CryptographicException)
        {
            throw new DeviceKeyException("Windows could not import the device key.", e);
        }
    }

    /// <summary>The next INTEGER as unsigned big-endian bytes, left-padded to <paramref name="length"/> (0: as long as it is).</summary>
    private static byte[] Unsigned(AsnReader reader, int length)
    {
        var bytes = reader.ReadIntegerBytes().Span;
        while (bytes.Length > 1 && bytes[0] == 0) { bytes = bytes.Slice(1); }
        var result = new byte[Math.Max(length, bytes.Length)];
        bytes.CopyTo(result.AsSpan(result.Length - bytes.Length));
        return result;
    }
}
