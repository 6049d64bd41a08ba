/*
 * Sends unhandled exceptions from the WinForms UI thread, the AppDomain and unobserved tasks to an
 * optional crash reporter and to the error log. UI-thread failures also pass a fixed message to an
 * optional operator callback. Install has to run before any window is created, because the
 * unhandled-exception mode cannot be changed after that. Unobserved task exceptions are marked
 * observed once logged.
 */
using NorveRio.CrashReporting;

namespace NorveRio.Pos.Desktop;

/// <summary>
/// Catches unhandled exceptions from the UI thread, background threads and unobserved tasks, reports them
/// and writes them to the local log.
/// </summary>
public static class CrashGuard
{
    /// <summary>
    /// When null, failures are only reported and logged, with nothing shown to the operator.
    /// </summary>
    private static Action<string>? _tellOperator;

    /// <summary>
    /// Where crashes are reported to, if anywhere.
    /// </summary>
    public static CrashReporter? Reporter { private get; set; }

    public static void Install(Action<string>? tellOperator = null)
    {
        _tellOperator = tellOperator;

        // UI-thread exceptions go to ThreadException instead of ending the process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

        Application.ThreadException += OnUiThreadException;
        AppDomain.CurrentDomain.UnhandledException += OnBackgroundThreadException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }

    public static void TellOperatorWith(Action<string>? tellOperator) => _tellOperator = tellOperator;

    public static void ReportStartupFailure(Exception error)
    {
        Reporter?.Capture(error, "startup", true);
        AppLog.Error("NorveRio Desktop failed to start", error);
    }

    private static void OnUiThreadException(object sender, ThreadExceptionEventArgs e)
    {
        Reporter?.Capture(e.Exception, "winforms.thread_exception", false);
        AppLog.Error("Unhandled exception on the UI thread", e.Exception);
        Report("Something went wrong in NorveRio Desktop.");
    }

    private static void OnBackgroundThreadException(object sender, UnhandledExceptionEventArgs e)
    {
        // A thrown object that is not an Exception is not captured. It is still logged, with the
        // message alone.
        if (e.ExceptionObject is Exception exception)
        {
            Reporter?.Capture(exception, "appdomain.unhandled_exception", e.IsTerminating);
        }

        AppLog.Error(e.IsTerminating
                ? "Unhandled exception on a background thread - the process is terminating"
                : "Unhandled exception on a background thread",
            e.ExceptionObject as Exception);
    }

    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        Reporter?.Capture(e.Exception, "task.unobserved_exception", false);
        AppLog.Error("A background task failed and nothing was waiting for it", e.Exception);
        // Keeps the runtime's own handling of unobserved task exceptions from applying.
        e.SetObserved();
    }

    private static void Report(string message)
    {
        try
        {
            // A failing operator callback is ignored, so the UI-thread handler does not throw from
            // here.
            _tellOperator?.Invoke(message);
        }
        catch (Exception)
        {
        }
    }
}
