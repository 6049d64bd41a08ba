// Stand-in for a newer .NET API on net48/Mono: HighDpiMode and Application.SetHighDpiMode (a C# 14
// static extension). It does nothing: net48 takes its DPI awareness from the app manifest.
namespace System.Windows.Forms;

internal enum HighDpiMode { PerMonitorV2 }

internal static class ApplicationHighDpiMode
{
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
    }
}
