namespace NorveRio.DeviceAuth;

/// <summary>
/// Device sign-in failed. A transient failure (no answer, a server error) is retried later; any
/// other is the server's refusal of this device.
/// </summary>
public sealed class DeviceAuthException(string message, bool isTransient, Exception? innerException = null)
    : Exception(message, innerException)
{
    public bool IsTransient { get; } = isTransient;
}
