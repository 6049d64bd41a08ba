using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace LorvoTor;

/// <summary>Asks the service control manager whether Windows Installer is busy, and runs msiexec.</summary>
internal static class WindowsInstallerExecution
{
    private const uint ScManagerConnect = 0x0001;
    private const uint ServiceQueryStatus = 0x0004;

    /// <summary>True while the Windows Installer service (msiserver) runs an installation.</summary>
    public static bool IsActive()
    {
        var manager = OpenSCManager(null, null, ScManagerConnect);
        if (manager == nint.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            var service = OpenService(manager, "msiserver", ServiceQueryStatus);
            if (service == nint.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                if (!QueryServiceStatus(service, out var status)) throw new Win32Exception(Marshal.GetLastWin32Error());
                return StartupDecision.InstallerServiceIsActive(status.CurrentState, status.ControlsAccepted);
            }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(manager); }
    }

    /// <summary>Waits, polling twice a second, until Windows Installer is idle or the timeout passes.</summary>
    public static void WaitUntilIdle(TimeSpan timeout)
    {
        var wait = Stopwatch.StartNew();
        while (IsActive() && wait.Elapsed < timeout) Thread.Sleep(500);
    }

    /// <summary>
    /// Installs the staged MSI silently without a reboot and returns msiexec's exit code. The
    /// caller's hold on the installation lock keeps the app from starting until this returns.
    /// </summary>
    public static int Install(ReleaseManifest manifest, FileStream installationLock)
    {
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            Arguments = $"/i \"{WindowsState.InstallerPath(manifest)}\" /qn /norestart /l*v \"{Path.Combine(WindowsState.DataDirectory, "install.log")}\"",
        };
        using var process = Process.Start(start) ?? throw new IOException("Could not start Windows Installer.");
        process.WaitForExit();
        GC.KeepAlive(installationLock);
        return process.ExitCode;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatus
    {
        public uint ServiceType;
        public uint CurrentState;
        public uint ControlsAccepted;
        public uint Win32ExitCode;
        public uint ServiceSpecificExitCode;
        public uint CheckPoint;
        public uint WaitHint;
    }

    [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint OpenSCManager(string? machineName, string? databaseName, uint access);

    [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint OpenService(nint manager, string serviceName, uint access);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatus(nint service, out ServiceStatus status);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(nint handle);
}
