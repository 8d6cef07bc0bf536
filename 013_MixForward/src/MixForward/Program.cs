using System;
using System.Windows.Forms;

namespace MixForward
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Starts hidden as a tray application: minimized and kept off the taskbar.
            Application.Run(new MainForm() { WindowState = FormWindowState.Minimized, ShowInTaskbar = false });
        }
    }
}
