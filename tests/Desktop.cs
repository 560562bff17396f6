using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Softpad.Tests {
    // Drives the X display and the tray program the way a user would: an xterm in front, the
    // tray's tip and its menu.
    static class Desktop {
        public static string Run(string file, string arguments) {
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(info)) {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output.Trim();
            }
        }

        // Starts an xterm and gives it the focus; Close ends it.
        public static Process Xterm() {
            Process xterm = Process.Start(new ProcessStartInfo("xterm") { UseShellExecute = false });
            string window = Run("xdotool", "search --sync --pid " + xterm.Id).Split('\n').Last();
            Run("xdotool", "windowfocus --sync " + window);
            return xterm;
        }

        public static void Close(Process process) {
            process.Kill();
            process.WaitForExit();
            process.Dispose();
        }

        // Runs the message loop, and so the tray's timers, until the condition holds.
        public static bool Pump(Func<bool> until, int seconds) {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!until()) {
                if (DateTime.UtcNow > end) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        // Writes an app list with a write time of its own, so a rewrite within the file system's
        // timestamp resolution still counts as a change.
        public static void WriteAppList(string path, DateTime stamp, params string[] lines) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
            File.SetLastWriteTimeUtc(path, stamp);
        }

        static object Field(TrayApp app, string name) {
            return typeof(TrayApp).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app);
        }

        public static string Tip(TrayApp app) {
            return ((NotifyIcon)Field(app, "tray")).Text;
        }

        public static PadLink Pad(TrayApp app) {
            return (PadLink)Field(app, "pad");
        }

        // The menu as it is built when the user opens it.
        public static ToolStripItemCollection Menu(TrayApp app) {
            typeof(TrayApp).GetMethod("RebuildMenu", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(app, null);
            return ((NotifyIcon)Field(app, "tray")).ContextMenuStrip.Items;
        }

        public static ToolStripMenuItem Item(TrayApp app, params string[] path) {
            ToolStripItemCollection items = Menu(app);
            ToolStripMenuItem item = null;
            foreach (string text in path) {
                item = items.OfType<ToolStripMenuItem>().Single(i => i.Text == text);
                items = item.DropDownItems;
            }
            return item;
        }

        // Clicks an item whose action shows message boxes, closing each box as it opens; returns
        // their captions.
        public static List<string> ClickClosingMessages(ToolStripMenuItem item) {
            var captions = new List<string>();
            using (var timer = new System.Windows.Forms.Timer { Interval = 200 }) {
                timer.Tick += delegate {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList()) {
                        captions.Add(box.Text);
                        box.Close();
                    }
                };
                timer.Start();
                item.PerformClick();
            }
            return captions;
        }
    }
}
