namespace NorveRio.Pos.Desktop;

/// <summary>
/// Work that is started and not awaited: if it fails, the failure is logged here, at the point it is known.
/// A task that is cancelled is not a failure, and is left alone.
/// </summary>
public static class TaskObservation
{
    public static void Observe(this Task work, string what)
    {
        // The two Not* options leave only faulted tasks. Reading failed.Exception also keeps it
        // from surfacing as an unobserved task exception.
        work.ContinueWith(
            failed => AppLog.Error($"{what} failed", failed.Exception),
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled
                | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }
}
