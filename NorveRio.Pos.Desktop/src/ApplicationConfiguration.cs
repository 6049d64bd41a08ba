/// <summary>
/// Sets process-wide WinForms defaults: visual styles, GDI text rendering for controls, and
/// per-monitor DPI awareness.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.PerMonitorV2);
    }
}
