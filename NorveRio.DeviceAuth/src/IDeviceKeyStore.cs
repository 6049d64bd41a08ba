namespace NorveRio.DeviceAuth;

/// <summary>
/// Desktop-shared face of a per-user device identity store. A device identity is a single
/// persisted key that the server enrolls exactly once; every later launch signs challenges with it
/// rather than inventing a new identity. <c>SignChallenge</c> is the only way to use the private key.
/// </summary>
public interface IDeviceKeyStore
{
    /// <summary>
    /// The public half in server key-registry JWK form.
    /// The server keys enrollment on this thumbprint, so it must stay byte-stable for the life of
    /// the identity.
    /// </summary>
    DeviceKeyJwk GetPublicKeyJwk();

    /// <summary>Signs a server challenge; the raw private key is never returned.</summary>
    string SignChallenge(string challenge);

    /// <summary>
    /// Destroys the private key. This is irreversible and deletes the device identity; the server
    /// still holds the enrolled public key until it is explicitly reclaimed, so a fresh device
    /// identity would be needed afterward.
    /// </summary>
    void DeleteKey();
}
