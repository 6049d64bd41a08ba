namespace LorvoTor;

/// <summary>
/// Keeps the updater's private runtime copies and staged downloads from piling up. A copy in use
/// holds a lease file open without sharing; cleanup leaves such a copy alone.
/// </summary>
internal static class UpdateRetention
{
    private const string LeaseFileName = "runtime.lease";

    public static IDisposable AcquireRuntimeLease(string directory) =>
        File.Open(Path.Combine(directory, LeaseFileName), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

    /// <summary>Deletes every copy under <paramref name="root"/> that is not leased, except <paramref name="keep"/>.</summary>
    public static void CleanupRuntimeCopies(string root, string? keep = null)
    {
        if (!Directory.Exists(root)) return;
        var kept = keep is null ? null : Path.GetFullPath(keep).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        foreach (var copy in Directory.GetDirectories(root))
        {
            if (string.Equals(Path.GetFullPath(copy), kept, StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                // Taking the lease proves nobody runs from this copy; it is released before the delete.
                using (AcquireRuntimeLease(copy)) { }
                Directory.Delete(copy, true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Deletes leftover downloads in the staging folder, keeping the staged installer.</summary>
    public static void CleanupStaging(string dataDirectory, string? keepInstallerPath)
    {
        var staging = Path.Combine(dataDirectory, "staging");
        if (!Directory.Exists(staging)) return;
        foreach (var file in Directory.GetFiles(staging))
        {
            if (keepInstallerPath is not null && string.Equals(Path.GetFullPath(file), Path.GetFullPath(keepInstallerPath), StringComparison.OrdinalIgnoreCase)) continue;
            try { File.Delete(file); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }
}
