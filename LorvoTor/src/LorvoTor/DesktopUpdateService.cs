/*
 * Runs as a Windows service that checks a release manifest over HTTP and downloads a newer
 * installer into a protected data directory. It verifies that installer and, when a client asks
 * over a named pipe, hands installation off to a freshly copied worker process. OnStart checks the
 * directory, then runs two loops together: a timer that queues update checks, and a pipe server
 * that answers one-byte commands. The shared status record is guarded by checkGate; the check task
 * writes it and pipe clients read it through CurrentStatus. QueueCheck lets only one check run at
 * a time, and the pipe loop tracks one worker process.
 */
using System.IO.Pipes;
using System.Diagnostics;
using System.ComponentModel;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using NorveRio.Pos.Desktop;
using NorveRio.Pos.Desktop.Updates;

namespace LorvoTor;

internal sealed class DesktopUpdateService : System.ServiceProcess.ServiceBase
{
    /// <summary>
    /// Cancelled by OnStop; both loops and any running check observe this token.
    /// </summary>
    private readonly CancellationTokenSource stopping = new();
    /// <summary>
    /// Redirects are not followed, so a 3xx manifest response fails EnsureSuccessStatusCode instead
    /// of being chased.
    /// </summary>
    private readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false });
    /// <summary>
    /// Guards both status and checkTask; Monitor is reentrant, so SetStatus may be called while it
    /// is held.
    /// </summary>
    private readonly object checkGate = new();
    private Task? checkTask;
    /// <summary>
    /// Last reported state; it is always replaced as a whole record under checkGate, never mutated
    /// in place.
    /// </summary>
    private UpdateStatus status = new("idle", null, 0, 0, null, true);
    /// <summary>
    /// Combines both loops so OnStop has a single task to wait on.
    /// </summary>
    private Task? work;
    public DesktopUpdateService()
    {
        // Outer limit for every request; the manifest fetch adds its own 10-second token.
        http.Timeout = TimeSpan.FromMinutes(10);
        ServiceName = "LorvoTor";
    }

    protected override void OnStart(string[] args)
    {
        // Any exception thrown here aborts the service start.
        WindowsState.RequireProtectedUpdateState();
        // The ReparsePoint test rejects a junction or symbolic link standing in for the data
        // directory.
        if (!Directory.Exists(WindowsState.DataDirectory) ||
            (File.GetAttributes(WindowsState.DataDirectory) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("The protected update directory is missing or redirected.");
        // The lock file is created empty when absent; CreateNew throws if it appears between the
        // check and the open.
        if (!File.Exists(WindowsState.LockPath))
            using (File.Open(WindowsState.LockPath, FileMode.CreateNew)) { }
        CleanupProtectedArtifacts();
        // Both loops share the stopping token, so one Cancel ends both.
        work = Task.WhenAll(StageInBackground(stopping.Token), HandleLaunchRequests(stopping.Token));
    }

    protected override void OnStop()
    {
        stopping.Cancel();
        // Waits at most 5 seconds; faults from cancelled tasks arrive as AggregateException and
        // are dropped, and the client is disposed even if a loop is still winding down.
        try { work?.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
        http.Dispose();
    }

    /// <summary>
    /// If a check is still running, this is a no-op, so repeated Check commands and timer ticks
    /// never start a parallel download.
    /// </summary>
    private void QueueCheck()
    {
        lock (checkGate)
        {
            if (checkTask is { IsCompleted: false }) return;
            status = new("checking", null, 0, 0, null, true);
            checkTask = CheckOnceAsync(stopping.Token);
        }
    }

    /// <summary>
    /// Reconciles the stored state with files on disk: in-progress states pass through unchanged;
    /// otherwise a staged ready record wins, and a stored "ready" with nothing staged is reported
    /// as up_to_date.
    /// </summary>
    private UpdateStatus CurrentStatus()
    {
        lock (checkGate)
        {
            var value = status;
            // A failure while the initial update is pending is returned as stored, with completion
            // forced false.
            if (status.State == "failed" && InitialUpdate.Pending()) return status with { InitialUpdateComplete = false };
            if (status.State is "checking" or "downloading" or "verifying")
                return value with { InitialUpdateComplete = !InitialUpdate.Pending() };
            var staged = WindowsState.Ready();
            // Example: stored "up_to_date" but Ready() returns a record for 2.1.0, so the reply is
            // "ready" with 2.1.0.
            if (staged is not null) value = new("ready", staged.LatestVersion, 0, 0, null, true);
            else if (status.State == "ready") value = new("up_to_date", null, 0, 0, null, true);
            return value with { InitialUpdateComplete = !InitialUpdate.Pending() };
        }
    }

    private void SetStatus(UpdateStatus next) { lock (checkGate) status = next; }

    private async Task StageInBackground(CancellationToken cancellation)
    {
        // First check runs 30 seconds after start, then every 10 minutes; cancellation during a
        // delay ends the loop by throwing.
        await Task.Delay(TimeSpan.FromSeconds(30), cancellation);
        while (!cancellation.IsCancellationRequested)
        {
            QueueCheck();
            await Task.Delay(TimeSpan.FromMinutes(10), cancellation);
        }
    }

    /// <summary>
    /// Walks the stages in order: wait for Windows Installer to go idle, settle the initial update,
    /// reuse a staged installer, then fetch the manifest, download, verify and stage. Any exception
    /// other than shutdown cancellation, including the 10-second manifest timeout, ends as "failed"
    /// with its message.
    /// </summary>
    private async Task CheckOnceAsync(CancellationToken cancellation)
    {
        try
        {
            await Task.Run(() => WindowsInstallerExecution.WaitUntilIdle(TimeSpan.FromMinutes(10)), cancellation);
            // If the installed version already reaches the initial target, it is marked complete
            // only when the installation lock is won within 5 seconds; otherwise it stays pending
            // for a later check.
            if (InitialUpdate.Pending())
            {
                var initial = InitialUpdate.Read();
                if (initial is not null && ReleaseVersion.Parse(WindowsState.InstalledVersion()) >= ReleaseVersion.Parse(initial.TargetVersion))
                {
                    using var installationLock = InstallationLock.Acquire(TimeSpan.FromSeconds(5), false);
                    if (installationLock is not null)
                        InitialUpdate.Observe(InstalledApplication.Verify(), true);
                }
            }
            // Read again because the block above may have just completed the initial update.
            if (InitialUpdate.Pending())
            {
                var initial = InitialUpdate.Read();
                var staged = WindowsState.Ready();
                // A staged installer at or above the initial target is verified with offline set
                // to true and reported ready without fetching the manifest; if verification fails,
                // it is invalidated and the online path continues.
                if (initial is not null && staged is not null && ReleaseVersion.Parse(staged.LatestVersion) >= ReleaseVersion.Parse(initial.TargetVersion))
                {
                    try
                    {
                        VerifyInstaller(staged, true);
                        SetStatus(new("ready", staged.LatestVersion, 0, 0, null, true));
                        return;
                    }
                    catch (Exception ex)
                    {
                        WindowsState.Log("Discarding unusable initial installer cache: " + ex.Message);
                        WindowsState.InvalidateStaged(staged);
                    }
                }
            }
            CleanupProtectedArtifacts();
            using var manifestTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // The 10-second limit covers both the headers and the body of the manifest, not the
            // installer download.
            manifestTimeout.CancelAfter(TimeSpan.FromSeconds(10));
            using var response = await http.GetAsync(ReleaseManifest.ManifestUrl, HttpCompletionOption.ResponseHeadersRead, manifestTimeout.Token);
            response.EnsureSuccessStatusCode();
            using var body = await response.Content.ReadAsStreamAsync(manifestTimeout.Token);
            using var json = new MemoryStream();
            var buffer = new byte[4096];
            int read;
            // The body is capped at 64 KiB: with 60 KiB held, a 4096-byte read reaches exactly
            // 65536 and passes, while at 62 KiB the same read gives 67584 and throws.
            while ((read = await body.ReadAsync(buffer, manifestTimeout.Token)) > 0)
            {
                if (json.Length + read > 65536) throw new InvalidDataException("Manifest too large.");
                json.Write(buffer, 0, read);
            }
            var manifest = System.Text.Json.JsonSerializer.Deserialize<ReleaseManifest>(json.ToArray(), WindowsState.Json)
                ?? throw new InvalidDataException("Empty desktop release manifest.");
            manifest.Validate();
            // An equal or older manifest means up to date; a pending initial update is completed
            // here, but failing to get the lock throws so that clients see "failed" with that
            // message.
            if (ReleaseVersion.Parse(manifest.LatestVersion) <= ReleaseVersion.Parse(WindowsState.InstalledVersion()))
            {
                if (InitialUpdate.Pending())
                {
                    using var installationLock = InstallationLock.Acquire(TimeSpan.FromSeconds(5), false)
                        ?? throw new IOException("Initial setup is waiting for the app to close.");
                    InitialUpdate.Observe(InstalledApplication.Verify(), true);
                }
                SetStatus(new("up_to_date", null, 0, 0, null, true)); return;
            }
            // Records the manifest version as the initial target, not complete; Observe ignores
            // this when no initial update is required.
            InitialUpdate.Observe(manifest.LatestVersion, false);
            var cached = WindowsState.Ready();
            // A cached installer for the same version is reverified online before reuse; on
            // failure it is discarded and downloaded again.
            if (cached?.LatestVersion == manifest.LatestVersion)
            {
                try { VerifyInstaller(manifest, offline: false); SetStatus(new("ready", manifest.LatestVersion, 0, 0, null, true)); return; }
                catch (Exception ex) { WindowsState.Log("Discarding unusable installer cache: " + ex.Message); WindowsState.InvalidateStaged(manifest); }
            }
            // The Download callback keeps replacing this status with the running byte total.
            SetStatus(new("downloading", manifest.LatestVersion, 0, manifest.Installer.SizeBytes, null, true));
            await Download(manifest, cancellation);
            SetStatus(new("verifying", manifest.LatestVersion, 0, 0, null, true));
            VerifyInstaller(manifest, offline: false);
            // The ready record is written only after verification passes, so Ready() points at an
            // installer that was verified when staged.
            WindowsState.WriteAtomic(WindowsState.ReadyPath, manifest);
            // Runs after the ready record is written, so cleanup keeps the new installer as the
            // ready path.
            CleanupProtectedArtifacts();
            SetStatus(new("ready", manifest.LatestVersion, 0, 0, null, true));
            WindowsState.Log("Staged release " + manifest.LatestVersion + "; waiting for a future launch.");
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception ex) { SetStatus(new("failed", null, 0, 0, ex.Message, true)); WindowsState.Log("Update check failed: " + ex.Message); }
    }

    private Task Download(ReleaseManifest manifest, CancellationToken cancellation)
        => InstallerDownload.DownloadAsync(http, manifest, WindowsState.InstallerPath(manifest), TimeSpan.FromMinutes(10),
            total => SetStatus(new("downloading", manifest.LatestVersion, total, manifest.Installer.SizeBytes, null, true)), cancellation);

    /// <summary>
    /// Checks, in order, the exact byte size, the SHA-256 hex (compared case-insensitively), the
    /// Authenticode publisher and the MSI package metadata; the first mismatch throws. The size
    /// check comes first so a wrong-length file is never hashed.
    /// </summary>
    internal static void VerifyInstaller(ReleaseManifest manifest, bool offline)
    {
        manifest.Validate();
        var path = WindowsState.InstallerPath(manifest);
        if (new FileInfo(path).Length != manifest.Installer.SizeBytes) throw new InvalidDataException("Staged installer size mismatch.");
        using (var sha = System.Security.Cryptography.SHA256.Create())
        using (var stream = File.OpenRead(path))
            if (!Convert.ToHexString(sha.ComputeHash(stream)).Equals(manifest.Installer.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Staged installer SHA-256 mismatch.");
        AuthenticodeVerifier.Verify(path, "NorveRio Software AS", offline);
        MsiPackageVerifier.Verify(path, "NorveRio Software AS", manifest.LatestVersion, ReleaseVersion.MsiVersion(manifest.LatestVersion));
    }

    /// <summary>
    /// Serves one client connection at a time and tracks at most one worker, so a second Install
    /// request while that worker runs gets the same worker's identity back.
    /// </summary>
    private async Task HandleLaunchRequests(CancellationToken cancellation)
    {
        Process? activeWorker = null;
        bool workerReadyObserved = false;
        var security = new PipeSecurity();
        // Inherited rules are removed; network logons are denied outright, SYSTEM gets full
        // control and other authenticated users only read/write.
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.FullControl, AccessControlType.Deny));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        while (!cancellation.IsCancellationRequested)
        {
            try
            {
                // With one instance and FirstPipeInstance, creation throws if another process
                // already owns the name; the catch below logs it and the loop tries again.
                using var pipe = NamedPipeServerStreamAcl.Create("LorvoTor-v1", PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance, 128, 128, security);
                await pipe.WaitForConnectionAsync(cancellation);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                // Reading the command and writing a status reply share this 2-second budget.
                timeout.CancelAfter(TimeSpan.FromSeconds(2));
                var command = new byte[1];
                // Commands are one byte. Check queues a check and returns status, Status returns
                // status only, and Install requests a launch. Any other byte closes the connection
                // without a reply.
                if (await pipe.ReadAsync(command, timeout.Token) != 1) continue;
                if (command[0] is UpdateCommands.Check or UpdateCommands.Status)
                {
                    if (command[0] == UpdateCommands.Check) QueueCheck();
                    string statusJson = System.Text.Json.JsonSerializer.Serialize(CurrentStatus(), WindowsState.Json) + "\n";
                    await pipe.WriteAsync(Encoding.UTF8.GetBytes(statusJson), timeout.Token);
                    continue;
                }
                if (command[0] != UpdateCommands.Install) continue;
                // CancelAfter restarts the timer, giving an install request 45 seconds from here.
                timeout.CancelAfter(TimeSpan.FromSeconds(45));
                if (activeWorker is not null && !activeWorker.HasExited)
                {
                    // A live worker that never signalled readiness causes a throw that is only
                    // logged; the client gets no reply.
                    if (!workerReadyObserved) throw new IOException("The installer has not acquired launch exclusion yet. Please try again later.");
                    await ReplyWithWorker(pipe, activeWorker, timeout.Token);
                    continue;
                }
                activeWorker?.Dispose();
                activeWorker = null;
                workerReadyObserved = false;
                // Worker copies left from earlier launches are removed before a new one is made.
                UpdateRetention.CleanupRuntimeCopies(Path.Combine(WindowsState.DataDirectory, "workers"));
                var id = Guid.NewGuid();
                // With nothing staged, or the app running, the client receives a null identity and
                // no worker starts.
                if (WindowsState.Ready() is null || WindowsState.AppIsRunning()) { await ReplyWithWorker(pipe, null, timeout.Token); continue; }
                // The event name includes a fresh GUID, and created must be true so no existing
                // object with that name is reused.
                using var ready = new EventWaitHandle(false, EventResetMode.ManualReset,
                    @"Global\NorveRioPosInstaller-" + id.ToString("D"), out bool created);
                if (!created) throw new IOException("The installer handoff event already exists.");
                var workerDirectory = Path.Combine(WindowsState.DataDirectory, "workers", id.ToString("D"));
                // The worker runs from its own copy of the updater runtime and receives the GUID,
                // which names the event it must set.
                WindowsState.CopyRuntime(Path.Combine(WindowsState.InstallDirectory, "updater"), workerDirectory);
                var start = new ProcessStartInfo(Path.Combine(workerDirectory, "LorvoTor.exe"))
                    { UseShellExecute = false, CreateNoWindow = true };
                start.ArgumentList.Add("--install-staged");
                start.ArgumentList.Add(id.ToString("D"));
                activeWorker = Process.Start(start) ?? throw new IOException("Could not start installer worker.");
                var handoff = Stopwatch.StartNew();
                // Polls every 50 ms for up to 30 seconds; the worker exiting also ends the wait.
                while (!ready.WaitOne(0) && !activeWorker.HasExited)
                {
                    if (handoff.Elapsed >= TimeSpan.FromSeconds(30)) throw new IOException("The installer is waiting for another launch. Please try again later.");
                    await Task.Delay(50, timeout.Token);
                }
                // True only if the worker actually set the event; an exited worker leaves this
                // false.
                workerReadyObserved = ready.WaitOne(0);
                await ReplyWithWorker(pipe, activeWorker, timeout.Token);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { break; }
            catch (Exception ex) { WindowsState.Log("Launch request failed: " + ex.Message); }
        }
    }

    /// <summary>
    /// Cleanup runs only if the installation lock is free at once and Windows Installer is idle;
    /// the current ready installer is kept, and I/O, access and Win32 errors are ignored.
    /// </summary>
    private static void CleanupProtectedArtifacts()
    {
        try
        {
            using var installationLock = InstallationLock.Acquire(TimeSpan.Zero, false);
            if (installationLock is null || WindowsInstallerExecution.IsActive()) return;
            var ready = WindowsState.Ready();
            UpdateRetention.CleanupStaging(WindowsState.DataDirectory, ready is null ? null : WindowsState.InstallerPath(ready));
            UpdateRetention.CleanupRuntimeCopies(Path.Combine(WindowsState.DataDirectory, "workers"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception) { }
    }

    /// <summary>
    /// Sends the worker's process id paired with its UTC start ticks, which tells it apart from a
    /// later process reusing the same id; a worker that exits mid-read yields null.
    /// </summary>
    private static Task ReplyWithWorker(NamedPipeServerStream pipe, Process? worker, CancellationToken token)
    {
        InstallerProcess? identity = null;
        try { if (worker is not null && !worker.HasExited) identity = new(worker.Id, worker.StartTime.ToUniversalTime().Ticks); }
        catch (InvalidOperationException) { }
        string json = System.Text.Json.JsonSerializer.Serialize(identity, WindowsState.Json) + "\n";
        return pipe.WriteAsync(Encoding.UTF8.GetBytes(json), token).AsTask();
    }
}
