/*
 * Sets the process's explicit taskbar identity and loads the embedded window icon; each step
 * reports failure through the warn callback instead of throwing, so startup continues without it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace NorveRio.Pos.Desktop;

/// <summary>Windows title/taskbar identity for the supported desktop shell.</summary>
internal static class WindowsShell
{
    internal const string AppUserModelId = "NorveRio.Pos.Desktop";

    /// <summary>
    /// Stays null when the embedded icon could not be loaded, so callers must handle a missing
    /// icon.
    /// </summary>
    internal static Icon? WindowIcon { get; private set; }

    internal static void Initialize(Action<string> warn)
    {
        try
        {
            var result = SetCurrentProcessExplicitAppUserModelID(AppUserModelId);
            // The call returns an HRESULT where negative values mean failure; the warning shows it
            // as eight hex digits.
            if (result < 0)
            {
                warn($"Could not set Windows taskbar identity: 0x{result:X8}");
            }
        }
        catch (Exception exception)
        {
            warn("Could not set Windows taskbar identity: " + exception.Message);
        }

        try
        {
            using var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("NorveRio.Pos.Desktop.Assets.icon.ico")
                ?? throw new InvalidDataException("The embedded Windows icon is missing.");
            WindowIcon = new Icon(stream);
        }
        catch (Exception exception)
        {
            warn("Could not load the Windows icon: " + exception.Message);
        }
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);
}
