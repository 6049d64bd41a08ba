/*
 * An immutable snapshot of update state, version, download progress and error.
 */
namespace NorveRio.Pos.Desktop.Updates;

public sealed record UpdateStatus(string State, string? Version = null, long DownloadedBytes = 0, long TotalBytes = 0,
    string? Error = null, bool InitialUpdateComplete = true);
