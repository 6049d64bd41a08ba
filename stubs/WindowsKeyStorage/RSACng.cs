// Stand-in for Windows key storage (CNG): RSACng over a stored CngKey of the stand-in, compiled
// into NorveRio.DeviceAuth only off Windows. It signs with the stored key.
namespace System.Security.Cryptography;

public sealed class RSACng : RSA
{
    private readonly RSA _key = new RSACryptoServiceProvider();

    public RSACng(CngKey key) => _key.FromXmlString(key.KeyXml);

    public override RSAParameters ExportParameters(bool includePrivateParameters) => _key.ExportParameters(includePrivateParameters);

    public override void ImportParameters(RSAParameters parameters) => _key.ImportParameters(parameters);

    public override byte[] SignData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding) =>
        _key.SignData(data, offset, count, hashAlgorithm, padding);

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _key.Dispose(); }
        base.Dispose(disposing);
    }
}
