/*
 * Holds the pure decision rules used at startup: when to install a staged update, what progress
 * text to show, and when the installer service counts as busy.
 */
namespace LorvoTor;

internal static class StartupDecision
{
    public static bool InstallStagedUpdate(bool hasStagedUpdate, bool appIsRunning) =>
        hasStagedUpdate && !appIsRunning;

    public static string InstallProgressMessage(string? version) =>
        version is null
            ? "Installing the NorveRio POS update. This may take a few minutes; the app will start when it is done."
            : $"Installing NorveRio POS {version}. This may take a few minutes; the app will start when it is done.";

    /// <summary>
    /// Uses the Win32 service codes: states 2 and 3 are start and stop pending, and 4 is running.
    /// Running counts as active only if the service accepts shutdown (0x4) but not stop (0x1).
    /// </summary>
    public static bool InstallerServiceIsActive(uint state, uint controls) =>
        state is 2 or 3 || state == 4 && (controls & 0x4) != 0 && (controls & 0x1) == 0;
}
