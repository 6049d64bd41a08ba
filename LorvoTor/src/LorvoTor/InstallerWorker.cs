/*
 * Installs a staged release for one launch job. It returns 0 when it installed, deferred or had
 * nothing to do, and 1 after logging any failure. It takes a runtime lease and the installation
 * lock, and signals the job's named event. It then re-checks the staged manifest, verifies the
 * staged installer, runs Windows Installer while holding the lock, and finally verifies the
 * installed files against the staged version.
 */
using NorveRio.Pos.Desktop;
using NorveRio.Pos.Desktop.Updates;

namespace LorvoTor;

internal static class InstallerWorker
{
    public static int Run(Guid job)
    {
        try
        {
            using var runtimeLease = UpdateRetention.AcquireRuntimeLease(AppContext.BaseDirectory);
            WindowsState.RequireProtectedUpdateState();
            using var updaterLock = InstallationLock.Acquire(TimeSpan.FromMinutes(10))
                                    ?? throw new InvalidDataException(
                                        "The launch lock is missing.");
            using var launchReady = new EventWaitHandle(false, EventResetMode.ManualReset,
                @"Global\NorveRioPosInstaller-" + job.ToString("D"));
            // The event is set only once the installation lock is already held.
            launchReady.Set();
            var manifest = WindowsState.Ready();
            if (!StartupDecision.InstallStagedUpdate(manifest is not null, WindowsState.AppIsRunning()))
                return 0;
            if (manifest is null)
                throw new InvalidDataException("The staged release is missing.");
            // A staged release that is not newer than the installed one is dropped by deleting the
            // ready marker.
            if (ReleaseVersion.Parse(manifest.LatestVersion) <= ReleaseVersion.Parse(WindowsState.InstalledVersion()))
            {
                File.Delete(WindowsState.ReadyPath); return 0;
            }
            // Verify the staged MSI locally before triggering it.
            try
            {
                DesktopUpdateService.VerifyInstaller(manifest, true);
            }
            catch
            {
                // A staged installer that fails verification has its cached copy invalidated
                // before the error is rethrown and logged.
                WindowsState.InvalidateStaged(manifest);
                throw;
            }
            WindowsInstallerExecution.WaitUntilIdle(TimeSpan.FromMinutes(10));
            WindowsState.Log($"Installing staged release {manifest.LatestVersion} for launch {job:D}.");
            int result = WindowsInstallerExecution.Install(manifest, updaterLock);
            // Returning 0 with the ready marker kept leaves the staged release to be retried on a
            // later launch.
            if (result == 1618)
            {
                WindowsState.Log("Installation deferred: Windows Installer is busy.");
                return 0;
            }
            if (result is 0 or 3010)
            {
                if (result == 3010) WindowsState.Log("Installation succeeded; Windows requested a reboot.");
                WindowsInstallerExecution.WaitUntilIdle(TimeSpan.FromMinutes(10));
                if (InstalledApplication.Verify() != manifest.LatestVersion)
                    throw new IOException("Windows Installer did not register the expected release.");
                // The marker is removed only if it still names the installed version, so a newer
                // release staged in the meantime survives.
                if (WindowsState.Ready()?.LatestVersion == manifest.LatestVersion)
                    File.Delete(WindowsState.ReadyPath);
                WindowsState.Log("Installed staged release " + manifest.LatestVersion + ".");
                return 0;
            }
            throw new IOException($"Windows Installer returned {result}; automatic reboot is disabled.");
        }
        catch (Exception exception)
        {
            WindowsState.Log("Installation failed: " + exception.Message);
            return 1;
        }
    }
}
