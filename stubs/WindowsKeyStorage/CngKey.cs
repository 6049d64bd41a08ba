// Stand-in for Windows key storage (CNG) and the TPM, a host and a device these machines lack:
// CngKey with the members WindowsDeviceKeyStore calls, compiled into NorveRio.DeviceAuth only off
// Windows. A key is a file per provider and key name, under ApplicationData for a user key and
// CommonApplicationData for a machine key. The platform (TPM) provider has no chip here.
namespace System.Security.Cryptography;

public sealed class CngKey : IDisposable
{
    private readonly string _path;

    private CngKey(string path) => _path = path;

    /// <summary>The stored RSA key, as RSA.ToXmlString(true) wrote it.</summary>
    internal string KeyXml => File.ReadAllText(_path);

    public static bool Exists(string keyName, CngProvider provider, CngKeyOpenOptions options) =>
        provider != CngProvider.MicrosoftPlatformCryptoProvider &&
        File.Exists(PathOf(keyName, provider, (options & CngKeyOpenOptions.MachineKey) != 0));

    public static CngKey Open(string keyName, CngProvider provider, CngKeyOpenOptions openOptions)
    {
        var path = PathOf(keyName, provider, (openOptions & CngKeyOpenOptions.MachineKey) != 0);
        return File.Exists(path) ? new CngKey(path) : throw new CryptographicException("The key " + keyName + " does not exist.");
    }

    public static CngKey Create(CngAlgorithm algorithm, string keyName, CngKeyCreationParameters creationParameters)
    {
        var length = BitConverter.ToInt32(creationParameters.Parameters.Single(property => property.Name == "Length").GetValue(), 0);
        using var rsa = new RSACryptoServiceProvider(length);
        return Store(keyName, creationParameters.Provider!, (creationParameters.KeyCreationOptions & CngKeyCreationOptions.MachineKey) != 0, rsa);
    }

    /// <summary>Persists <paramref name="rsa"/> as a new named key; an existing key is not replaced.</summary>
    internal static CngKey Store(string keyName, CngProvider provider, bool machineKey, RSA rsa)
    {
        var path = PathOf(keyName, provider, machineKey);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        try
        {
            using var file = new StreamWriter(new FileStream(path, FileMode.CreateNew));
            file.Write(rsa.ToXmlString(true));
        }
        catch (IOException e) when (File.Exists(path))
        {
            throw new CryptographicException("The key " + keyName + " already exists.", e);
        }
        return new CngKey(path);
    }

    public void Delete() => File.Delete(_path);

    public void Dispose() { }

    private static string PathOf(string keyName, CngProvider provider, bool machineKey)
    {
        if (provider == CngProvider.MicrosoftPlatformCryptoProvider) { throw new CryptographicException("No TPM is present."); }
        var root = Environment.GetFolderPath(machineKey ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.ApplicationData);
        return Path.Combine(root, "WindowsKeyStorage", Uri.EscapeDataString(provider.Provider), Uri.EscapeDataString(keyName));
    }
}
