/*
 * Configures Windows Forms before any window exists: visual styles, GDI text rendering, and
 * DPI-unaware windows scaled by the system.
 */
using System.Windows.Forms;

namespace GarneTor_Player
{
    static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.SetHighDpiMode(HighDpiMode.DpiUnaware);
        }
    }
}
