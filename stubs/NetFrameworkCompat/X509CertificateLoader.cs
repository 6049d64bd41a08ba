// Stand-in for a newer .NET API on net48/Mono: X509CertificateLoader.LoadCertificate, which loads
// one DER or PEM certificate.
namespace System.Security.Cryptography.X509Certificates;

internal static class X509CertificateLoader
{
    public static X509Certificate2 LoadCertificate(byte[] data) => new(data);
}
