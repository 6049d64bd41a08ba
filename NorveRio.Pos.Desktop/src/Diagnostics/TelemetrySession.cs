using NorveRio.DeviceAuth;

namespace NorveRio.Pos.Desktop.Diagnostics;

/// <summary>The tenant and binding an unexpired access token speaks for.</summary>
public sealed record TelemetrySession(string TenantId, string BindingId, string AccessToken)
{
    /// <summary>Null without a token, for a token that cannot be read or lacks the claims, and once it has expired.</summary>
    public static TelemetrySession? Read(string? accessToken, DateTimeOffset now)
    {
        if (accessToken is null || DeviceAuthSession.Claims(accessToken) is not { } root) return null;
        try
        {
            if (!root.TryGetProperty("exp", out var exp) || DateTimeOffset.FromUnixTimeSeconds(exp.GetInt64()) <= now) return null;
            return root.TryGetProperty("tenant_id", out var tenant) && tenant.GetString() is { Length: > 0 } tenantId &&
                   root.TryGetProperty("binding_id", out var binding) && binding.GetString() is { Length: > 0 } bindingId
                ? new TelemetrySession(tenantId, bindingId, accessToken)
                : null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }
}

/// <summary>One queued telemetry event, as the collector receives it.</summary>
public sealed record ClientTelemetryEvent(
    string Name,
    string Severity,
    Dictionary<string, string> Attributes,
    string? ExceptionType,
    string? ExceptionMessage,
    string? ExceptionStackTrace);
