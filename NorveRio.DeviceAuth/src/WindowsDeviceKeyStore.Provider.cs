using System.Text.Json;

namespace NorveRio.DeviceAuth;

public sealed partial class WindowsDeviceKeyStore
{
    /// <summary>
    /// The recorded provider metadata, or null when none was written. A file that cannot be read
    /// or parsed is refused rather than treated as absent, so a damaged record never leads to a
    /// second identity.
    /// </summary>
    private ProviderMetadata? ReadProvider()
    {
        if (!File.Exists(ProviderPath)) { return null; }
        try
        {
            var metadata = JsonSerializer.Deserialize<ProviderMetadata>(File.ReadAllText(ProviderPath));
            if (metadata is null || metadata.SchemaVersion != 1 || (metadata.Provider != TpmId && metadata.Provider != SoftwareId))
            {
                throw new DeviceKeyException("The device key provider record is not valid.");
            }
            return metadata;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            throw new DeviceKeyException("The device key provider record could not be read.", e);
        }
    }
}
