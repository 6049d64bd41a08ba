namespace NorveRio.Pos.Desktop.Updates;

/// <summary>
/// What the POS shell knows about the updater: whether it is running, whether
/// a downloaded update waits for a restart, and errors from the last round.
/// </summary>
public sealed record UpdateStatus(
    string State,
    string? Version = null,
    long DownloadedBytes = 0,
    long TotalBytes = 0,
    string? Error = null,
    bool InitialUpdateComplete = true);
