using System.Windows.Forms;

namespace SkywarnIlnLogger;

internal static class ApplicationConfiguration
{
    /// <summary>
    /// Enables visual styles, GDI+ text rendering defaults and per-monitor DPI awareness.
    /// </summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Takes effect only if called before the first window is created.
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}
