namespace NorveRio.DeviceAuth;

/// <summary>The device key store cannot give a trustworthy device identity.</summary>
public sealed class DeviceKeyException(string message, Exception? innerException = null)
    : Exception(message, innerException);
