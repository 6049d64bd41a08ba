using System;
using System.Diagnostics;

namespace NorveRio.Pos.Desktop.Platform;

/// <summary>External websites leave the POS shell through the default browser.</summary>
public static class ExternalBrowser
{
    public static void Open(string url)
    {
        try
        {
            // UseShellExecute hands the URL to the system default handler instead of starting it
            // as an executable.
            using var process = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            // Failure is logged only; the POS page gets no error for a link that would not open.
            AppLog.Error($"Could not open '{url}' in the default browser", exception);
        }
    }
}
