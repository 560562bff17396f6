/*
 * Runs the tray companion once per session: a named mutex in the Local namespace makes a second
 * launch show a message and exit, otherwise the tray app runs until its message loop ends.
 */
using System;
using System.Windows.Forms;

namespace Softpad {
    static class Program {
        [STAThread]
        static void Main() {
            bool created;
            using (var singleton = new System.Threading.Mutex(true, @"Local\SoftpadCompanion", out created)) {
                if (!created) {
                    MessageBox.Show("Softpad Companion is already running (see the tray).", "Softpad",
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                using (var app = new TrayApp())
                    Application.Run(app);
                // Keeps the mutex reachable until Run returns, so ownership lasts while the app
                // runs.
                GC.KeepAlive(singleton);
            }
        }
    }
}
