/*
 * Runs as the signed-in user to start the POS app, installing a staged or initial update first
 * when needed. The installed launcher mostly hands its work to a copy of the updater folder in
 * local application data, started with --launch-copied and the original's process id. That copy
 * waits for the original to exit, waits for the initial update check over the LorvoTor-v1 pipe,
 * asks the service to install, waits for the worker and then starts the app. The installation lock
 * coordinates all of this: a zero-timeout acquire acts as a probe, and IOException means another
 * holder.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text.Json;
using System.Windows.Forms;
using System.IO.Pipes;
using NorveRio.Pos.Desktop;
using NorveRio.Pos.Desktop.Updates;
namespace LorvoTor;

internal static class Launcher
{
    /// <summary>
    /// The window reference is captured from RunCore so the window is disposed even when RunCore
    /// throws.
    /// </summary>
    public static int Run(string[] args)
    {
        UpdateProgressWindow? progress = null;
        try
        {
            return RunCore(args, window => progress = window);
        }
        finally
        {
            progress?.Dispose();
        }
    }

    private static int RunCore(
        string[] args,
        Action<UpdateProgressWindow> onProgressShown)
    {
        if (WindowsIdentity.GetCurrent().IsSystem)
            throw new UnauthorizedAccessException("The desktop launcher must run as the signed-in user.");
        WindowsShell.Initialize(WindowsState.Log);
        // A copied launcher's arguments are --launch-copied, the original's process id, then the
        // forwarded arguments.
        var copied = args is ["--launch-copied", _, ..];
        UpdateProgressWindow? progress = null;
        void Progress(string message)
        {
            if (progress is not null)
            {
                progress.SetMessage(message);
                return;
            }

            // The first message creates the window and later messages only update it. If TryShow
            // returns null, progress stays null and the next call tries again.
            var window = UpdateProgressWindow.TryShow(message);
            if (window is null) return;
            progress = window;
            onProgressShown(window);
        }

        void ProgressIfReady()
        {
            var manifest = WindowsState.Ready();
            if (manifest is not null)
                Progress(StartupDecision.InstallProgressMessage(manifest.LatestVersion));
        }
        // Only a copy holds a runtime lease on its own folder, and the cleanup is told to skip
        // that folder, so the running copy is not removed.
        using var _ = copied ? UpdateRetention.AcquireRuntimeLease(AppContext.BaseDirectory) : null;
        UpdateRetention.CleanupRuntimeCopies(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "NorveRio", "DesktopLaunchers"),
            copied ? AppContext.BaseDirectory : null);

        if (copied)
        {
            try
            {
                // ArgumentException means the original process has already exited, which is the
                // outcome being waited for.
                using var original = Process.GetProcessById(int.Parse(args[1]));
                if (!original.WaitForExit(10000)) throw new IOException("The original launcher did not exit.");
            }
            catch (ArgumentException) { }
            args = args[2..];
        }

        // The installed launcher never waits here itself; it hands the whole argument list, flag
        // included, to a copy. The copy waits up to 60 seconds for the given process, then
        // continues with the remaining arguments.
        if (args is ["--wait-for-app-exit", _, ..])
        {
            if (!copied)
            {
                CopyHandoff(args);
                return 0;
            }
            if (WindowsState.Ready() is not null)
                Progress("Waiting for NorveRio POS to close before updating…");
            try
            {
                using var app = Process.GetProcessById(int.Parse(args[1]));
                if (!app.WaitForExit(60000)) throw new IOException("NorveRio POS did not close in time for the update.");
            }
            catch (ArgumentException) { }
            args = args[2..];
        }

        bool skipUpdate = args.Contains("--skip-update", StringComparer.Ordinal);
        if (skipUpdate)
            WindowsState.Log("Emergency --skip-update launch: initial setup remains unchanged.");
        // An already-running app is activated before any update logic runs.
        if (TryActivateRunningApp(args)) return 0;
        if (!copied && !skipUpdate && InitialUpdate.Pending())
        {
            CopyHandoff(args);
            return 0;
        }

        // The installed launcher starts the app directly only when it takes the lock at once, no
        // install is active, and either --skip-update was given or no staged install is wanted.
        // Every other case hands off to a copy, so the installed updater files are not in use
        // while an install replaces them.
        if (!copied)
        {
            FileStream? appLock;
            try { appLock = InstallationLock.Acquire(TimeSpan.Zero); }
            catch (IOException) { CopyHandoff(args); return 0; }
            using (appLock)
            {
                if (WindowsInstallerExecution.IsActive())
                {
                    CopyHandoff(args);
                    return 0;
                }
                if (skipUpdate || !StartupDecision.InstallStagedUpdate(WindowsState.Ready() is not null,
                        WindowsState.AppIsRunning()))
                {
                    StartApp(args);
                    return 0;
                }
                CopyHandoff(args);
            }
            return 0;
        }

        // Each pass waits for any pending initial check, then takes the lock and decides. Leaving
        // the using block through break releases the lock before the install request, so the
        // worker can acquire it. If the initial update becomes pending again, the loop repeats.
        while (true)
        {
            if (!skipUpdate && InitialUpdate.Pending())
                WaitForInitialCheck(Progress);
            if (!skipUpdate) ProgressIfReady();
            using (var appLock = AcquireForLaunch(args))
            {
                if (appLock is null) return 0;
                WindowsInstallerExecution.WaitUntilIdle(TimeSpan.FromMinutes(10));
                if (!skipUpdate && StartupDecision.InstallStagedUpdate(WindowsState.Ready() is not null,
                        WindowsState.AppIsRunning()))
                    break;
                if (!skipUpdate && InitialUpdate.Pending()) continue;
                StartApp(args);
                return 0;
            }
        }

        ProgressIfReady();
        // A null result means the service pipe could not be reached; the app is then started
        // without waiting for a worker.
        var installer = RequestInstall();
        if (installer is not null) WaitForWorker(installer);
        // Passing false turns a ready state with the initial update still pending into an error,
        // because the install step has already run.
        if (InitialUpdate.Pending()) WaitForInitialCheck(Progress, false);

        // The lock is taken again for the final start, and StartApp verifies the installed files
        // first.
        using (var appLock = AcquireForLaunch(args))
        {
            if (appLock is null) return 0;
            WindowsInstallerExecution.WaitUntilIdle(TimeSpan.FromMinutes(10));
            if (installer is not null)
                progress?.SetMessage("Update complete. Starting NorveRio POS…");
            StartApp(args);
        }
        return 0;
    }

    /// <summary>
    /// Retries the zero-timeout acquire every 50 ms while IOException reports another holder; after
    /// 10 minutes the IOException propagates. Returns null only when a running app was activated
    /// instead, and throws when Acquire returns null.
    /// </summary>
    private static FileStream? AcquireForLaunch(string[] args)
    {
        var wait = Stopwatch.StartNew();
        while (true)
        {
            if (TryActivateRunningApp(args)) return null;
            try
            {
                return InstallationLock.Acquire(TimeSpan.Zero)
                    ?? throw new InvalidDataException(
                        "The installation lock is missing. Start the update service or repair the MSI installation.");
            }
            catch (IOException) when (wait.Elapsed < TimeSpan.FromMinutes(10))
            {
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>
    /// The lock works as a probe. If an exclusive hold succeeds, nobody holds it and the app is
    /// treated as not really running. If it fails, a shared attempt separates the app's shared hold
    /// from an install's exclusive hold.
    /// </summary>
    private static bool TryActivateRunningApp(string[] args)
    {
        // The probe is skipped when the app is not reported running or when an install is active.
        if (!WindowsState.AppIsRunning() || WindowsInstallerExecution.IsActive()) return false;
        try
        {
            using var lockProbe = InstallationLock.Acquire(TimeSpan.Zero);
            return false;
        }
        catch (IOException)
        {
            try
            {
                // The shared hold is kept while StartApp runs and is released on return; returning
                // true tells every caller to exit without further update work.
                using var activationLock = InstallationLock.Acquire(TimeSpan.Zero, runningApp: true);
                if (activationLock is null)
                    return false;
                StartApp(args);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Loops once per user attempt. Each attempt polls every 250 ms for up to 12 minutes, showing
    /// progress, until the initial update is no longer pending. Pipe errors are retried only within
    /// the first 20 seconds of an attempt. A failed state, a timeout or a late pipe error offers
    /// Retry; any other choice throws OperationCanceledException.
    /// </summary>
    private static void WaitForInitialCheck(Action<string> progress, bool allowReady = true)
    {
        while (true)
        {
            try
            {
                progress("Getting NorveRio POS ready: checking for updates…");
                var wait = Stopwatch.StartNew();
                bool checkRequested = false;
                while (wait.Elapsed < TimeSpan.FromMinutes(12))
                {
                    if (!InitialUpdate.Pending()) return;
                    UpdateStatus status;
                    try
                    {
                        // The first poll sends Check. Later polls send Status, so the service is
                        // told to check no more than once per wait.
                        status = RequestStatus(checkRequested ? UpdateCommands.Status : UpdateCommands.Check);
                        checkRequested = true;
                    }
                    catch (Exception exception) when ((exception is IOException or TimeoutException) &&
                                                      wait.Elapsed < TimeSpan.FromSeconds(20))
                    {
                        Thread.Sleep(250); continue;
                    }
                    if (!InitialUpdate.Pending()) return;
                    if (status.State == "ready") {
                        // With allowReady, the caller goes on to install the ready release itself.
                        // Without it, a ready state means the install already attempted did not
                        // clear the pending flag.
                        if (allowReady) return;
                        throw new IOException("The initial update was not installed. Close any other POS instance and retry.");
                    }
                    if (status.State == "failed") throw new IOException(status.Error ?? "Initial update failed.");
                    // Sizes are shown in whole MiB by integer division: 5,767,168 of 10,485,760
                    // bytes appears as 5 / 10 MB.
                    progress(status.State == "downloading"
                        ? $"Getting NorveRio POS ready: downloading {status.Version} ({status.DownloadedBytes / 1024 / 1024} / {status.TotalBytes / 1024 / 1024} MB)…"
                        : "Getting NorveRio POS ready: " + status.State + "…");
                    Thread.Sleep(250);
                }
                throw new IOException("Initial updating timed out.");
            }
            catch (Exception exception) when (exception is IOException or TimeoutException or OperationCanceledException)
            {
                if (MessageBox.Show(exception.Message + "\n\nRetry initial updating? You can also close this window and launch with --skip-update for an emergency.", "NorveRio POS setup", MessageBoxButtons.RetryCancel, MessageBoxIcon.Error) != DialogResult.Retry)
                    throw new OperationCanceledException("Initial setup was cancelled; it will retry on the next launch.");
            }
        }
    }

    /// <summary>
    /// Sends one request per connection: it writes a single command byte and reads one JSON line
    /// back. The connect may take 1 second and the whole exchange 5 seconds. Identification level
    /// lets the service identify the caller without impersonating it.
    /// </summary>
    private static UpdateStatus RequestStatus(byte command)
    {
        using var pipe = new NamedPipeClientStream(".", "LorvoTor-v1", PipeDirection.InOut,
            PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        pipe.ConnectAsync(1000, timeout.Token).GetAwaiter().GetResult();
        pipe.WriteByte(command);
        using var reader = new StreamReader(pipe);
        string line = reader.ReadLineAsync(timeout.Token).GetAwaiter().GetResult()
                      ?? throw new IOException("The update service disconnected.");
        return JsonSerializer.Deserialize<UpdateStatus>(line, WindowsState.Json)
               ?? throw new IOException("The update service returned no status.");
    }

    /// <summary>
    /// Each handoff gets a fresh folder named by a new GUID. The copy receives this process's id so
    /// it can wait for this launcher to exit. The started process handle is disposed at once, and
    /// the copy is not awaited.
    /// </summary>
    private static void CopyHandoff(string[] args)
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorveRio", "DesktopLaunchers");
        var destination = Path.Combine(root, Guid.NewGuid().ToString("D"));
        WindowsState.CopyRuntime(Path.Combine(WindowsState.InstallDirectory, "updater"), destination);
        var startInfo = new ProcessStartInfo(Path.Combine(destination, "LorvoTor.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        startInfo.ArgumentList.Add("--launch-copied");
        startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
        foreach (string argument in args) startInfo.ArgumentList.Add(argument);
        using var _ = Process.Start(startInfo) ?? throw new IOException("Could not start update handoff.");
    }

    /// <summary>
    /// Returns null when the service pipe cannot be connected within 1 second. Otherwise it reads
    /// the reply one byte at a time up to a newline, capped at 256 bytes and 60 seconds, then
    /// deserializes it as the worker's identity.
    /// </summary>
    private static InstallerProcess? RequestInstall()
    {
        using var pipe = new NamedPipeClientStream(".", "LorvoTor-v1", PipeDirection.InOut,
            PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
        try
        {
            pipe.Connect(1000);
        }
        catch (TimeoutException)
        {
            return null;
        }
        catch (IOException)
        {
            return null;
        }

        pipe.WriteByte(UpdateCommands.Install);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var line = new List<byte>();
        var one = new byte[1];
        while (true)
        {
            if (pipe.ReadAsync(one, timeout.Token).AsTask().GetAwaiter().GetResult() != 1)
                throw new IOException("The update service disconnected.");
            if (one[0] == '\n') break;
            if (line.Count >= 256)
                throw new InvalidDataException("Invalid update service reply.");
            line.Add(one[0]);
        }
        return JsonSerializer.Deserialize<InstallerProcess>(
            System.Text.Encoding.UTF8.GetString(line.ToArray()), WindowsState.Json);
    }

    private static void WaitForWorker(InstallerProcess identity)
    {
        // Rejects non-positive ids and this process's own id.
        if (identity.ProcessId <= 0 || identity.ProcessId == Environment.ProcessId)
            throw new InvalidDataException("Invalid installer worker identity.");
        // A worker that has already exited or cannot be queried is treated as finished, since
        // those exceptions are swallowed.
        try
        {
            using var worker = Process.GetProcessById(identity.ProcessId);
            // A different start time means the id now belongs to another process, so the worker is
            // treated as already done.
            if (worker.StartTime.ToUniversalTime().Ticks != identity.StartedAtUtcTicks) return;
            if (!worker.WaitForExit(600000))
                throw new IOException("The update installation is still pending. Please launch again later.");
        }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }
        catch (System.ComponentModel.Win32Exception) { }
    }

    private static void StartApp(string[] args)
    {
        // Every launch re-verifies the registered release and the installed files; a failure
        // throws before any process starts.
        InstalledApplication.Verify();
        var startInfo = new ProcessStartInfo(Path.Combine(WindowsState.InstallDirectory,
            "NorveRio.Pos.Desktop.exe"))
        {
            UseShellExecute = false,
            WorkingDirectory = WindowsState.InstallDirectory,
        };
        foreach (string argument in args) startInfo.ArgumentList.Add(argument);
        startInfo.ArgumentList.Add("--from-updater");
        using var _ = Process.Start(startInfo) ?? throw new IOException("Windows could not start NorveRio ERP.");
    }
}
