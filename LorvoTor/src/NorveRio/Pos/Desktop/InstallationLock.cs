/*
 * Takes a shared or exclusive hold on a machine-wide lock file and returns the open stream, which
 * the caller disposes to release the hold.
 */
namespace NorveRio.Pos.Desktop;

public static class InstallationLock
{
    public static readonly string Path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "NorveRio", "PosDesktopUpdates", "launch.lock");

    public static FileStream? Acquire(TimeSpan timeout, bool runningApp = false)
    {
        // Returns null when there is no lock file; once the timeout has passed, the IOException
        // reaches the caller.
        if (!File.Exists(Path)) return null;
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            try { return File.Open(Path, FileMode.Open, FileAccess.Read, runningApp ? FileShare.Read : FileShare.None); }
            catch (IOException) when (stopwatch.Elapsed < timeout) { Thread.Sleep(50); }
        }
    }
}
