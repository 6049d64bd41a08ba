// Stand-in for a newer .NET API on net48/Mono: CngProvider.MicrosoftPlatformCryptoProvider, the
// TPM-backed key storage provider (a C# 14 static extension on CngProvider).
namespace System.Security.Cryptography;

internal static class CngPlatformProvider
{
    extension(CngProvider)
    {
        public static CngProvider MicrosoftPlatformCryptoProvider => new("Microsoft Platform Crypto Provider");
    }
}
