using System.Text.Json;

namespace NorveRio.CrashReporting;

/// <summary>Writes one JSON report per captured failure into the crash-reports folder under the user data folder.</summary>
public sealed class CrashReporter : IDisposable
{
    private readonly object _gate = new();
    private readonly string _folder;
    private readonly string _product;
    private readonly string _version;
    private string? _tenantId;
    private string? _bindingId;
    private bool _disposed;

    private CrashReporter(string folder, string product, string version)
    {
        _folder = folder;
        _product = product;
        _version = version;
    }

    public static CrashReporter Start(string userDataFolder, string product, string version) =>
        new(Path.Combine(userDataFolder, "crash-reports"), product, version);

    /// <summary>The session the next reports belong to; null after sign-out.</summary>
    public void SetIdentity(string? tenantId, string? bindingId)
    {
        lock (_gate) { _tenantId = tenantId; _bindingId = bindingId; }
    }

    /// <summary>Writes the report; a report that cannot be written is dropped, since this runs inside failure handlers.</summary>
    public void Capture(Exception error, string source, bool fatal)
    {
        lock (_gate)
        {
            if (_disposed) return;
            var now = DateTimeOffset.UtcNow;
            try
            {
                Directory.CreateDirectory(_folder);
                File.WriteAllText(Path.Combine(_folder, $"crash-{now:yyyyMMddTHHmmssfff}-{Guid.NewGuid():N}.json"),
                    JsonSerializer.Serialize(new
                    {
                        product = _product,
                        version = _version,
                        occurred_at = now,
                        source,
                        fatal,
                        tenant_id = _tenantId,
                        binding_id = _bindingId,
                        exception_type = error.GetType().FullName,
                        message = error.Message,
                        stack_trace = error.ToString(),
                    }));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    public void Dispose()
    {
        lock (_gate) { _disposed = true; }
    }
}
