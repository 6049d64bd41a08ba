/*
 * Chooses the process mode from the arguments. Exactly "--service" runs the update service, and
 * "--install-staged <guid>" runs the installer worker; both require LocalSystem. Anything else
 * goes to the launcher. Failures become exit code 1.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;

namespace LorvoTor;

internal static class Program
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBox(nint window, string text, string caption, uint type);

    [STAThread]
    public static int Main(string[] args)
    {
        try
        {
            // Matches only when "--service" is the sole argument.
            if (args.AsSpan().SequenceEqual(["--service"]))
            {
                RequireSystem();
                ServiceBase.Run(new DesktopUpdateService());
                return 0;
            }

            if (args.Length == 2 && args[0] == "--install-staged")
            {
                RequireSystem();
                // Format "D" demands the hyphenated 36-character form without braces; other input
                // throws and ends as exit code 1.
                return InstallerWorker.Run(Guid.ParseExact(args[1], "D"));
            }

            return Launcher.Run(args);
        }
        catch (OperationCanceledException)
        {
            // Cancellation exits quietly, with no dialog.
            return 1;
        }
        catch (Exception exception)
        {
            // The error dialog is skipped under LocalSystem, as in the service and worker modes.
            if (!WindowsIdentity.GetCurrent().IsSystem)
            {
                // 0x10 shows the error icon with a single OK button.
                _ = MessageBox(nint.Zero, exception.Message, "NorveRio POS", 0x10);
            }
            return 1;
        }
    }

    private static void RequireSystem()
    {
        if (!WindowsIdentity.GetCurrent().IsSystem)
        {
            throw new UnauthorizedAccessException("The updater service must run as LocalSystem.");
        }
    }
}
