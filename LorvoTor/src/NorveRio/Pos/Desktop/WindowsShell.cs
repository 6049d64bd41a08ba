/*
 * Sets up the process's Windows taskbar identity and window icon, turning each failure into a
 * warning instead of an exception. Initialize first registers the app user model ID, then loads
 * the embedded icon into WindowIcon, which stays null if loading fails.
 */
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;

namespace NorveRio.Pos.Desktop;

internal static class WindowsShell
{
    internal const string AppUserModelId = "NorveRio.Pos.Desktop";

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    internal static Icon? WindowIcon { get; private set; }

    internal static void Initialize(Action<string> warn)
    {
        try
        {
            var result = SetCurrentProcessExplicitAppUserModelID(AppUserModelId);
            // A negative HRESULT means failure; zero and positive results pass without a warning.
            if (result < 0) warn($"Could not set Windows taskbar identity: 0x{result:X8}");
        }
        catch (Exception exception) { warn("Could not set Windows taskbar identity: " + exception.Message); }
        try
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("NorveRio.Pos.Desktop.Assets.icon.ico")
                ?? throw new InvalidDataException("The embedded Windows icon is missing.");
            WindowIcon = new Icon(stream);
        }
        catch (Exception exception) { warn("Could not load the Windows icon: " + exception.Message); }
    }
}
