/*
 * Appends timestamped lines to a log file in a user data folder and passes warnings and errors to
 * an optional reporter callback. Nothing is written until Initialize succeeds. One lock serialises
 * initialisation and appends, and IO errors on append are swallowed.
 */
namespace NorveRio.Pos.Desktop;

public static class AppLog
{
    /// <summary>
    /// 4 MiB. It is checked only in Initialize, so a file can grow past it during a run.
    /// </summary>
    private const long MaxFileBytes = 4 * 1024 * 1024;

    private static readonly Lock Gate = new();
    private static string? _filePath;
    private static Action<string, string, Exception?>? _report;

    public static void Initialize(string userDataFolder)
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(userDataFolder);

                var path = Path.Combine(userDataFolder, "norverio-desktop.log");
                // An oversized file is deleted, not cut down, so the next append starts a fresh
                // file.
                TrimIfLarge(path);

                _filePath = path;
            }
            catch (Exception)
            {
                // On failure _filePath keeps its earlier value. On a first call that is null, and
                // every write is then dropped.
                return;
            }
        }
    }

    public static string? FilePath => _filePath;

    public static void Info(string message) => Write("INFO", message, null);

    public static void Warn(string message, Exception? error = null)
    {
        Write("WARN", message, error);
        Report("WARNING", message, error);
    }

    public static void Error(string message, Exception? error = null)
    {
        Write("ERROR", message, error);
        Report("ERROR", message, error);
    }

    /// <summary>
    /// Writes to the file only; the reporter is not called.
    /// </summary>
    public static void ErrorLocalOnly(string message, Exception? error = null) => Write("ERROR", message, error);

    public static void ReportWith(Action<string, string, Exception?>? report) => _report = report;

    private static void Report(string severity, string message, Exception? error)
    {
        // Read once into a local, so a concurrent ReportWith(null) cannot clear it between the
        // check and the call.
        var report = _report;
        if (report is null)
        {
            return;
        }

        try
        {
            report(severity, message, error);
        }
        catch (Exception reportError)
        {
            // Goes through Write and not Error, so a failing reporter is not called again from its
            // own failure.
            Write("ERROR", "Could not hand an error to the reporter", reportError);
        }
    }

    private static void Write(string level, string message, Exception? error)
    {
        // Built before taking the lock, which keeps the locked section to the append.
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}"
            + (error is null ? "" : Environment.NewLine + error);

        lock (Gate)
        {
            if (_filePath is null)
            {
                return;
            }

            try
            {
                File.AppendAllText(_filePath, line + Environment.NewLine, System.Text.Encoding.UTF8);
            }
            catch (IOException)
            {
            }
        }
    }

    private static void TrimIfLarge(string path)
    {
        var info = new FileInfo(path);
        if (info.Exists && info.Length > MaxFileBytes)
        {
            info.Delete();
        }
    }
}
