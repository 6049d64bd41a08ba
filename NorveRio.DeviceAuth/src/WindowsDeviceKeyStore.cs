using System.Security.Cryptography;
using System.Text.Json;

namespace NorveRio.DeviceAuth;

/// <summary>
/// <para>
/// Windows CNG-backed device key store with an explicit TPM-first fallback chain:
/// TPM → software KSP on first explicit creation. Existing keys are never migrated across
/// providers. Provider choice is persisted in <c>device-key-provider.json</c> so CNG API entry
/// order cannot silently orphan a previously created key.
/// </para>
/// <para>
/// Keys are 2048-bit RSA with signing usage and no export policy. For user scope, the
/// key uses the standard user identity; for machine scope it is also marked Local Machine.
/// </para>
/// </summary>
/// <param name="userDataDirectory">
/// Per-user application data directory (typically <c>%APPDATA%\NorveRio-App</c>). Not used for
/// Windows key storage; provider metadata is stored here so this instance needs to know its
/// location. Key material is always in the CNG key container.
/// </param>
/// <param name="keyName">
/// CNG key container name. Should be prefixed per environment (e.g.
/// <c>Production_NorveRioDeviceID</c>) so debug/test and prod identities never collide.
/// </param>
/// <param name="machineKey">
/// <see langword="true"/> = machine-wide key store (shared by all users on this machine,
/// requires admin to create). <see langword="false"/> = per-user key store (no admin).
/// Per-user is the default for a tray companion app.
/// </param>
/// <remarks>
/// Thread-safe: a single lock guards cached-key state.
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed partial class WindowsDeviceKeyStore(
    string userDataDirectory,
    string keyName,
    bool machineKey = false) : IDeviceKeyStore, IDisposable
{
    private static readonly CngProvider TpmProvider = CngProvider.MicrosoftPlatformCryptoProvider;
    private static readonly CngProvider SoftwareProvider = CngProvider.MicrosoftSoftwareKeyStorageProvider;
    private const string TpmId = "TPM";
    private const string SoftwareId = "SOFTWARE";
    private const string ProviderFileName = "device-key-provider.json";
    private readonly Lock _lock = new();
    private RSACng? _rsa;
    private bool _disposed;

    private string ProviderPath => Path.Combine(userDataDirectory, ProviderFileName);

    /// <summary>
    /// Whether a device key is already known: a cached handle, recorded provider metadata, or a
    /// CNG key under the key name. Probes TPM-then-software without creating a key. Benign against
    /// a stale TPM OwnerAuth (a replaced motherboard's TPM can reject the open; we treat that as
    /// absent so the software fallback is reached).
    /// </summary>
    public bool HasKey
    {
        get
        {
            using var scope = _lock.EnterScope();
            return _rsa is not null ||
                File.Exists(ProviderPath) ||
                Exists(keyName, TpmProvider) ||
                Exists(keyName, SoftwareProvider);
        }
    }

    public DeviceKeyJwk GetPublicKeyJwk() => DeviceKeyFormat.ToPublicKeyJwk(GetOrCreateKey());

    public string SignChallenge(string challenge)
    {
        ArgumentNullException.ThrowIfNull(challenge);
        var key = GetOrCreateKey();
        return DeviceKeyFormat.SignChallenge(key, challenge);
    }

    public void ImportPkcs8PrivateKey(byte[] privateKey)
    {
        using var scope = _lock.EnterScope();
        ObjectDisposedException.ThrowIf(_disposed, this);
        // HasKey re-enters the same lock, which is allowed because Lock is reentrant on the owning
        // thread.
        if (HasKey)
        {
            throw new DeviceKeyException("An existing Windows device identity cannot be replaced by an import.");
        }
        // Imports always land in the software provider, so the metadata records SOFTWARE
        // regardless of TPM availability.
        PersistentKeyImport.Import(privateKey, keyName, machineKey);
        using var imported = Open(keyName, SoftwareProvider);
        WriteProvider(SoftwareId, imported);
    }

    /// <summary>
    /// Removes the CNG key from whichever provider currently holds it and clears any cached
    /// handle. No-ops a provider the key does not live in (so a stale TPM OwnerAuth can't make
    /// this fail when the key is actually in the software store, or vice versa).
    /// </summary>
    public void DeleteKey()
    {
        using var scope = _lock.EnterScope();
        ObjectDisposedException.ThrowIf(_disposed, this);
        _rsa?.Dispose();
        _rsa = null;
        // Both providers are tried because a key may exist without metadata; each step skips a
        // provider where the key is absent.
        DeleteIfPresent(keyName, TpmProvider);
        DeleteIfPresent(keyName, SoftwareProvider);
        // Metadata is removed last, after both stores are cleared; File.Delete does not throw when
        // the file is missing.
        File.Delete(ProviderPath);
    }

    /// <summary>
    /// Releases the cached CNG handle. Idempotent.
    /// </summary>
    public void Dispose()
    {
        using var scope = _lock.EnterScope();
        _rsa?.Dispose();
        _rsa = null;
        _disposed = true;
    }

    private RSACng GetOrCreateKey()
    {
        using var scope = _lock.EnterScope();
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_rsa is not null)
        {
            return _rsa;
        }
        // Recorded metadata wins over probing: once a provider is recorded, only that provider is
        // consulted, so a key later appearing in the other store is never picked up.
        var recorded = ReadProvider();
        if (recorded is not null)
        {
            var recordedProvider = ProviderOf(recorded.Provider);
            if (!Exists(keyName, recordedProvider))
            {
                throw new DeviceKeyException(
                    "The device identity is missing from Windows key storage; explicit identity recovery is required.");
            }
            var loaded = Open(keyName, recordedProvider);
            // Metadata written before the hash existed has no PublicKeySha256; only a present hash
            // is compared, so such a record is trusted once and then upgraded below.
            if (recorded.PublicKeySha256 is not null &&
                !PublicKeyHash(loaded).Equals(recorded.PublicKeySha256, StringComparison.OrdinalIgnoreCase))
            {
                loaded.Dispose();
                throw new DeviceKeyException("The device identity in Windows key storage changed; it was not silently accepted.");
            }
            if (recorded.PublicKeySha256 is null)
            {
                // Backfills the hash so later launches detect a swapped key; if the write fails
                // the opened handle is released rather than leaked.
                try { WriteProvider(recorded.Provider, loaded); }
                catch { loaded.Dispose(); throw; }
            }
            return _rsa = loaded;
        }
        // No metadata yet: probe both stores so an existing key is adopted instead of creating a
        // second identity beside it.
        var (tpm, software) = (Exists(keyName, TpmProvider), Exists(keyName, SoftwareProvider));
        // Two keys under one name is ambiguous; picking either could change the enrolled identity,
        // so this stops instead of choosing.
        if (tpm && software)
        {
            throw new DeviceKeyException(
                "The device identity exists in both Windows key providers.");
        }
        if (tpm || software)
        {
            var provider = tpm ? TpmProvider : SoftwareProvider;
            var existing = Open(keyName, provider);
            try { WriteProvider(tpm ? TpmId : SoftwareId, existing); }
            catch { existing.Dispose(); throw; }
            return _rsa = existing;
        }
        RSACng key;
        string providerId;
        // TPM first; any CryptographicException from it (no chip, provider unavailable, policy
        // refusal) falls back to the software provider. A failure there propagates.
        try
        {
            key = Create(keyName, TpmProvider);
            providerId = TpmId;
        }
        catch (CryptographicException)
        {
            key = Create(keyName, SoftwareProvider);
            providerId = SoftwareId;
        }
        // Metadata is written before the key is cached; if it cannot be written the key stays in
        // CNG but the handle is disposed, and the next call adopts it through the probe path.
        try { WriteProvider(providerId, key); }
        catch { key.Dispose(); throw; }
        return _rsa = key;
    }

    private sealed record ProviderMetadata(
        int SchemaVersion,
        string Provider,
        string? PublicKeySha256 = null);

    private void WriteProvider(string providerId, RSACng rsa)
    {
        Directory.CreateDirectory(userDataDirectory);
        // Write to a unique temp file then move over the target, so a crash never leaves a
        // half-written metadata file in place.
        var temp = ProviderPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // The hash covers the SubjectPublicKeyInfo DER encoding, hex-encoded uppercase, so
            // comparison elsewhere ignores case.
            File.WriteAllText(temp, JsonSerializer.Serialize(new ProviderMetadata(1, providerId, PublicKeyHash(rsa))));
            File.Move(temp, ProviderPath, overwrite: true);
        }
        finally { if (File.Exists(temp)) { File.Delete(temp); } }
    }

    private static CngProvider ProviderOf(string providerId) =>
        providerId == TpmId ? TpmProvider : SoftwareProvider;

    private static string PublicKeyHash(RSACng rsa) =>
        Convert.ToHexString(SHA256.HashData(rsa.ExportSubjectPublicKeyInfo()));

    private bool Exists(string keyName, CngProvider provider)
    {
        try
        {
            return CngKey.Exists(keyName, provider, OpenOptions);
        }
        catch (CryptographicException) when (provider == TpmProvider)
        {
            // A stale TPM OwnerAuth or unavailable platform crypto provider can fail
            // simple existence checks. Treat it as "absent" so the
            // caller falls through to the software provider.
            return false;
        }
    }

    private RSACng Open(string keyName, CngProvider provider)
    {
        // RSACng takes its own handle to the key, so the CngKey wrapper here can be disposed right
        // after.
        using var cng = CngKey.Open(keyName, provider, OpenOptions);
        return new RSACng(cng);
    }

    private RSACng Create(string keyName, CngProvider provider)
    {
        var parameters = new CngKeyCreationParameters
        {
            Provider = provider,
            ExportPolicy = CngExportPolicies.None,
            KeyUsage = CngKeyUsages.Signing,
            KeyCreationOptions = machineKey ? CngKeyCreationOptions.MachineKey : CngKeyCreationOptions.None,
        };
        // Length property is a 4-byte integer in platform byte order, here 2048 bits.
        parameters.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(2048), CngPropertyOptions.None));
        using var created = CngKey.Create(CngAlgorithm.Rsa, keyName, parameters);
        return new RSACng(created);
    }

    private void DeleteIfPresent(string keyName, CngProvider provider)
    {
        if (!Exists(keyName, provider)) { return; }
        using var key = CngKey.Open(keyName, provider, OpenOptions);
        key.Delete();
    }

    /// <summary>
    /// Open options must match the scope the key was created in, or a machine key would not be
    /// found under user scope and vice versa.
    /// </summary>
    private CngKeyOpenOptions OpenOptions => machineKey
        ? CngKeyOpenOptions.MachineKey
        : CngKeyOpenOptions.None;
}
