// Stand-in for a newer .NET API on net48/Mono: RSA.ExportSubjectPublicKeyInfo(), the DER
// SubjectPublicKeyInfo of an RSA public key (RFC 8017 / RFC 5280), written with System.Formats.Asn1.
using System.Formats.Asn1;
using System.Numerics;

namespace System.Security.Cryptography;

internal static class RsaSubjectPublicKeyInfo
{
    public static byte[] ExportSubjectPublicKeyInfo(this RSA rsa)
    {
        var parameters = rsa.ExportParameters(false);
        var key = new AsnWriter(AsnEncodingRules.DER);
        using (key.PushSequence())
        {
            key.WriteIntegerUnsigned(parameters.Modulus);
            key.WriteIntegerUnsigned(parameters.Exponent);
        }
        var info = new AsnWriter(AsnEncodingRules.DER);
        using (info.PushSequence())
        {
            using (info.PushSequence())
            {
                info.WriteObjectIdentifier("1.2.840.113549.1.1.1");
                info.WriteNull();
            }
            info.WriteBitString(key.Encode());
        }
        return info.Encode();
    }
}
