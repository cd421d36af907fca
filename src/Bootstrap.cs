/*
 * Sets process-wide WinForms visual-style, text-rendering and DPI defaults; call before creating
 * any window.
 */
using System.Windows.Forms;

namespace Kiosk;

internal static class Bootstrap
{
    public static void ConfigureApplication()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Per-monitor v2 rescales windows moved between displays of differing DPI.
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}
