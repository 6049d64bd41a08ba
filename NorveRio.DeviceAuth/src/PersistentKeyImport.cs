using System.ComponentModel;
using System.Runtime.InteropServices;

namespace NorveRio.DeviceAuth;

/// <summary>
/// Imports a PKCS#8 RSA private key into the Microsoft Software Key Storage Provider as a named,
/// persisted signing key that cannot be exported again (ncrypt.dll).
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class PersistentKeyImport
{
    private const string SoftwareKeyStorageProvider = "Microsoft Software Key Storage Provider";
    private const string Pkcs8PrivateKeyBlob = "PKCS8_PRIVATEKEY";
    private const int PkcsKeyNameBuffer = 45; // NCRYPTBUFFER_PKCS_KEY_NAME
    private const int DoNotFinalizeFlag = 0x00000400;
    private const int MachineKeyFlag = 0x00000020;
    private const int PersistFlag = unchecked((int)0x80000000);
    private const int AllowSigningFlag = 0x00000002;

    public static void Import(byte[] pkcs8, string keyName, bool machineKey)
    {
        Check(NCryptOpenStorageProvider(out var provider, SoftwareKeyStorageProvider, 0), "open the software key storage provider");
        var name = Marshal.StringToHGlobalUni(keyName);
        var buffers = Marshal.AllocHGlobal(Marshal.SizeOf<NCryptBuffer>());
        try
        {
            Marshal.StructureToPtr(new NCryptBuffer { cbBuffer = (keyName.Length + 1) * 2, BufferType = PkcsKeyNameBuffer, pvBuffer = name }, buffers, false);
            var parameters = new NCryptBufferDesc { ulVersion = 0, cBuffers = 1, pBuffers = buffers };
            // The key stays unfinalized until its export and usage policies are set, and then persists.
            var flags = DoNotFinalizeFlag | (machineKey ? MachineKeyFlag : 0);
            Check(NCryptImportKey(provider, IntPtr.Zero, Pkcs8PrivateKeyBlob, ref parameters, out var key, pkcs8, pkcs8.Length, flags), "import the device key");
            try
            {
                SetProperty(key, "Export Policy", 0);
                SetProperty(key, "Key Usage", AllowSigningFlag);
                Check(NCryptFinalizeKey(key, 0), "finalize the device key");
            }
            finally { NCryptFreeObject(key); }
        }
        finally
        {
            Marshal.FreeHGlobal(buffers);
            Marshal.FreeHGlobal(name);
            NCryptFreeObject(provider);
        }
    }

    private static void SetProperty(IntPtr key, string property, int value)
    {
        var bytes = BitConverter.GetBytes(value);
        Check(NCryptSetProperty(key, property, bytes, bytes.Length, PersistFlag), "set " + property);
    }

    private static void Check(int status, string what)
    {
        if (status != 0) { throw new DeviceKeyException($"Windows could not {what}.", new Win32Exception(status)); }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NCryptBuffer { public int cbBuffer; public int BufferType; public IntPtr pvBuffer; }

    [StructLayout(LayoutKind.Sequential)]
    private struct NCryptBufferDesc { public int ulVersion; public int cBuffers; public IntPtr pBuffers; }

    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    private static extern int NCryptOpenStorageProvider(out IntPtr provider, string providerName, int flags);

    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    private static extern int NCryptImportKey(IntPtr provider, IntPtr importKey, string blobType, ref NCryptBufferDesc parameters,
        out IntPtr key, byte[] data, int dataLength, int flags);

    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    private static extern int NCryptSetProperty(IntPtr handle, string property, byte[] input, int inputLength, int flags);

    [DllImport("ncrypt.dll")]
    private static extern int NCryptFinalizeKey(IntPtr key, int flags);

    [DllImport("ncrypt.dll")]
    private static extern int NCryptFreeObject(IntPtr handle);
}
