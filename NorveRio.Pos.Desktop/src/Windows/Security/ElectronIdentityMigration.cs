using System.Security.Cryptography;
using NorveRio.DeviceAuth;

namespace NorveRio.Pos.Windows.Security;

/// <summary>
/// Brings the older desktop client's device identity over once: its DPAPI-protected PKCS#8 key
/// (<c>sbDeviceKey_1.bin</c>) is imported when the store has no key yet. A marker in the user data
/// folder ends the migration for good, after the first sign-in or an identity reset.
/// </summary>
public sealed class ElectronIdentityMigration(
    WindowsDeviceKeyStore keys,
    string userDataFolder,
    string electronProfile,
    Action<string, Exception?> log)
{
    private const string KeyFileName = "sbDeviceKey_1.bin";
    private string MarkerPath => Path.Combine(userDataFolder, "electron-identity-migration");

    /// <summary>Never throws: a failed import is logged and sign-in goes on with the store as it is.</summary>
    public void TryImport()
    {
        try
        {
            var keyFile = Path.Combine(electronProfile, KeyFileName);
            if (File.Exists(MarkerPath) || !File.Exists(keyFile) || keys.HasKey) return;
            var pkcs8 = ProtectedData.Unprotect(File.ReadAllBytes(keyFile), null, DataProtectionScope.CurrentUser);
            try { keys.ImportPkcs8PrivateKey(pkcs8); }
            finally { Array.Clear(pkcs8, 0, pkcs8.Length); }
            log("Imported the device identity of the older desktop client", null);
        }
        catch (Exception exception)
        {
            log("Could not import the device identity of the older desktop client", exception);
        }
    }

    public void CompleteAfterAuthentication() => End("completed");

    public void CancelForIdentityReset() => End("cancelled");

    private void End(string outcome)
    {
        try
        {
            if (File.Exists(MarkerPath)) return;
            Directory.CreateDirectory(userDataFolder);
            File.WriteAllText(MarkerPath, outcome);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            log("Could not record the end of the device identity migration", exception);
        }
    }
}
