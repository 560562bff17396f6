/*
 * Runs a tray icon that keeps a USB key pad's active layer matched to the program in the
 * foreground. Two Windows Forms timers drive everything on the UI thread, so the shared fields
 * need no locking. The 250 ms foreground timer maps the foreground executable to a layer through
 * AppMatcher and sends it through PadLink. The 2 s port timer reloads the app list, confirms or
 * re-opens the link, and re-sends the decided layer when the pad disagrees. Opening the
 * configurator closes the port and sets a hold that the port timer lifts once the port is released
 * or a grace period passes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Softpad
{
    /// <summary>
    /// Busy means the pad's port is held by another program; the tray shows the "busy" icon and
    /// asks the user to close the configurator tab.
    /// </summary>
    enum PadState { NotFound, Busy, Connected }

    // Softpad Companion lives in the tray: it sets the pad's layer to match
    // the app in front, releases the port for the configurator and takes it
    // back afterwards, and offers Set layer, Pause, Start with Windows, Quit.
    internal sealed class TrayApp : ApplicationContext
    {
        /// <summary>
        /// Startup counts as enabled whenever this value exists under the current user's Run key,
        /// whatever its contents.
        /// </summary>
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string RunValue = "SoftpadCompanion";
        const string ConfiguratorUrl = "https://pad-maker.example/configurator/";
        // How long after opening the configurator to look for its connection
        // before assuming the tab isn't using the pad.
        static readonly TimeSpan ConfiguratorGrace = TimeSpan.FromMinutes(3);

        readonly PadLink pad = new PadLink();
        readonly AppMatcher matcher = new AppMatcher();
        readonly NotifyIcon tray = new NotifyIcon();
        /// <summary>
        /// Foreground changes are polled eight times as often as the port, so a layer switch
        /// follows an app switch within about a quarter second.
        /// </summary>
        readonly Timer foregroundTimer = new Timer { Interval = 250 };
        readonly Timer portTimer = new Timer { Interval = 2000 };
        /// <summary>
        /// One rendered icon per state key, built on first use and disposed with the context.
        /// </summary>
        readonly Dictionary<string, Icon> icons = new Dictionary<string, Icon>();
        /// <summary>
        /// The layer this program last decided on; unlisted apps leave it unchanged, and it is
        /// re-sent after reconnects and whenever the pad reports something else.
        /// </summary>
        string lastLayer;
        /// <summary>
        /// Together with foregroundLayer, the last seen foreground pair, compared on each tick so a
        /// layer is sent only on change.
        /// </summary>
        string foregroundExe;
        string foregroundLayer;
        bool paused;
        bool configuratorHold;
        /// <summary>
        /// Set once the port is seen busy during a configurator hold, which is how a later free
        /// port is read as a release.
        /// </summary>
        bool configuratorSeen;
        DateTime holdStarted;
        /// <summary>
        /// Last tooltip written, letting UpdateTray skip rewriting text and icon when nothing
        /// visible changed.
        /// </summary>
        string lastTip;

        public TrayApp()
        {
            // A null state maps to the "none" key and the default accent.
            tray.Icon = IconFor(null);
            tray.Visible = true;
            tray.ContextMenuStrip = new ContextMenuStrip();
            // The menu is rebuilt each time it opens, so its disabled status lines show current
            // state rather than state at startup.
            tray.ContextMenuStrip.Opening += delegate { RebuildMenu(); };
            tray.MouseClick += delegate(object sender, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left)
                    tray.ShowBalloonTip(3000, "Softpad",
                        AppLine() + "\n" + PadLine(), ToolTipIcon.None);
            };
            foregroundTimer.Tick += delegate { CheckForeground(); };
            portTimer.Tick += delegate { CheckPort(); };
            foregroundTimer.Start();
            portTimer.Start();
            // Run the foreground check before the port check so a first connection can take its
            // layer from the app in front instead of "general".
            CheckForeground();
            CheckPort();
            RebuildMenu();
        }

        void CheckForeground()
        {
            string exe = Foreground.ExeName();
            // Null for apps not in the list, which keep the current layer.
            string layer = matcher.LayerFor(exe);
            // Nothing changed, but pad state may have, so only the tray is refreshed.
            if (exe == foregroundExe && layer == foregroundLayer)
            {
                UpdateTray();
                return;
            }
            foregroundExe = exe;
            foregroundLayer = layer;
            Log.Write("front: " + (exe ?? "none") + " -> " + (foregroundLayer ?? "(not listed)"));
            // A null layer keeps the pad where it is: switching from a listed app to an unlisted
            // one leaves the listed app's layer active.
            if (foregroundLayer != null) SetLayer(foregroundLayer);
            else UpdateTray();
        }

        // Keep the link alive: reconnect when the pad appears, re-check that the
        // serial port still answers, and watch for the configurator giving up
        // the pad (so the layer can be applied again afterwards).
        void CheckPort()
        {
            // Reloading happens before the pause check so list edits show up in the menu even
            // while paused.
            matcher.Reload();
            if (paused) return;
            // While the hold is on, no connect is attempted, leaving the port to the configurator;
            // once ConfiguratorDone returns true the same tick goes on to reconnect.
            if (configuratorHold && !ConfiguratorDone())
            {
                UpdateTray();
                return;
            }
            // The checks short-circuit, so INFO is sent only on an open, present port; if that
            // send fails the code falls through to Connect.
            if (pad.IsOpen && pad.StillPresent() && pad.Send("INFO"))
            {
                string layer = pad.InfoField("layer");
                // Self-heal: if the pad reports a layer that no longer matches
                // what we decided is foreground, push the decided one again.
                if (lastLayer != null && layer != null && layer != lastLayer)
                    pad.Send("LAYER " + lastLayer);
                UpdateTray();
                return;
            }
            if (pad.Connect())
            {
                // A fresh connection with no decision yet uses the foreground app's layer or falls
                // back to "general".
                if (lastLayer == null)
                    lastLayer = foregroundLayer ?? "general";
                if (lastLayer != null)
                    pad.Send("LAYER " + lastLayer);
                // INFO follows LAYER so the fields read by InfoField come from a reply sent after
                // the change.
                pad.Send("INFO");
            }
            UpdateTray();
        }

        // True once the configurator no longer holds the pad — either after
        // connecting and disconnecting, or when the grace period runs out
        // (the tab may not be using the pad at all).
        bool ConfiguratorDone()
        {
            string busyPort;
            // Each busy sighting sets configuratorSeen. Release means free after a sighting, or
            // free with no sighting once three minutes have passed. Example: busy at 0:40 and free
            // at 5:00 ends the hold at 5:00. Never busy ends it on the first tick after 3:00. Busy
            // at 3:10 keeps it going.
            bool busy = PadLink.IsPortBusy(out busyPort);
            if (busy) configuratorSeen = true;
            if (!busy && (configuratorSeen || DateTime.UtcNow - holdStarted > ConfiguratorGrace))
            {
                Log.Write(configuratorSeen
                    ? "configurator released the pad"
                    : "configurator never connected, reconnecting");
                configuratorHold = false;
                return true;
            }
            return false;
        }

        void SetLayer(string layer)
        {
            // The choice is recorded even while paused or held, and CheckPort sends it on the next
            // reconnect; a manual choice lasts until the foreground app or its mapping changes.
            lastLayer = layer;
            if (!paused && !configuratorHold)
            {
                pad.Send("LAYER " + layer);
                pad.Send("INFO");
            }
            UpdateTray();
        }

        void SetPaused(bool value)
        {
            paused = value;
            // Either direction cancels a configurator hold, so the Pause/Resume item overrides
            // waiting for the configurator.
            configuratorHold = false;
            if (paused)
            {
                pad.Close();
            }
            else
            {
                // Resuming reconnects at once instead of waiting up to two seconds for the port
                // timer.
                CheckPort();
            }
            UpdateTray();
        }

        string AppLine()
        {
            string exe = foregroundExe ?? "none";
            return foregroundLayer != null
                ? "App in front: " + exe + " → " + AppMatcher.Title(foregroundLayer) + " layer"
                : "App in front: " + exe + " (not in the app list, keeps " + AppMatcher.Title(lastLayer) + ")";
        }

        string PadLine()
        {
            if (paused) return "Pad: paused (port free for the configurator)";
            if (configuratorHold)
                return configuratorSeen
                    ? "Pad: configurator has it; reconnects when it disconnects"
                    : "Pad: waiting for the configurator to connect";
            // The checks run in priority order: paused, hold, open, busy, cable on the UART port,
            // and not found. Any "os" value other than "win", including none, reads as Mac.
            if (pad.IsOpen)
            {
                string layer = pad.InfoField("layer");
                string os = pad.InfoField("os");
                if (layer == null) return "Pad: " + pad.PortName + " (no reply yet)";
                return "Pad: " + pad.PortName + " · layer " + AppMatcher.Title(layer)
                    + " · " + (os == "win" ? "Windows" : "Mac") + " chords";
            }
            if (pad.State == PadState.Busy)
                return "Pad: " + pad.BusyPort + " is in use by another app (close the configurator tab)";
            if (pad.UartPort != null)
                return "Pad: cable is in the COM port (" + pad.UartPort + "); move it to the USB (OTG) port";
            return "Pad: not found (plug into the USB/OTG port)";
        }

        void UpdateTray()
        {
            // The state string picks the icon. An open pad uses its reported layer, falling back
            // to lastLayer before the first reply.
            string state = paused || configuratorHold ? "pause"
                : pad.IsOpen ? pad.InfoField("layer") ?? lastLayer
                : pad.State == PadState.Busy ? "busy" : "offline";
            var tip = "Softpad · " + AppMatcher.Title(pad.IsOpen
                ? pad.InfoField("layer") ?? lastLayer : lastLayer);
            if (paused || configuratorHold) tip += " (paused)";
            else if (pad.IsOpen) tip += " · " + pad.PortName;
            else tip += pad.State == PadState.Busy ? " · port busy"
                : pad.UartPort != null ? " · use USB port, not COM" : " · pad not found";
            if (foregroundExe != null) tip += " · " + foregroundExe;
            // The tooltip is cut to 63 characters, a length NotifyIcon.Text accepts.
            if (tip.Length > 63) tip = tip.Substring(0, 63);
            if (tip == lastTip) return;
            lastTip = tip;
            tray.Text = tip;
            tray.Icon = IconFor(state);
        }

        void RebuildMenu()
        {
            var menu = tray.ContextMenuStrip;
            menu.Items.Clear();
            menu.Items.Add(Disabled("Softpad Companion"));
            menu.Items.Add(Disabled(AppLine()));
            menu.Items.Add(Disabled(PadLine()));
            if (matcher.LoadError != null)
                menu.Items.Add(Disabled("App list error: " + matcher.LoadError));
            menu.Items.Add(new ToolStripSeparator());
            var setLayer = new ToolStripMenuItem("Set layer now");
            // Each handler captures its own foreach variable, so every item sets its own layer.
            foreach (string layer in AppMatcher.Layers)
            {
                var item = new ToolStripMenuItem(AppMatcher.Title(layer), null,
                    delegate { SetLayer(layer); });
                item.Checked = layer == lastLayer;
                setLayer.DropDownItems.Add(item);
            }
            menu.Items.Add(setLayer);
            var appList = new ToolStripMenuItem("App list");
            foreach (string layer in AppMatcher.Layers)
                appList.DropDownItems.Add(Disabled(AppMatcher.Title(layer) + ": "
                    + string.Join(", ", matcher.ExesFor(layer).ToArray())));
            appList.DropDownItems.Add(new ToolStripSeparator());
            // Shows the unlisted app in front in AppMatcher's normalized form, as a name to add to
            // the list.
            if (foregroundExe != null && foregroundLayer == null)
            {
                appList.DropDownItems.Add(Disabled("Last app in front: " + AppMatcher.Normalize(foregroundExe)));
            }
            appList.DropDownItems.Add(new ToolStripMenuItem("Edit app list…", null,
                delegate { EditAppList(); }));
            appList.DropDownItems.Add(new ToolStripMenuItem("Import app rules…", null,
                delegate { ImportAppRules(); }));
            appList.DropDownItems.Add(new ToolStripMenuItem("Open log", null,
                delegate { OpenInNotepad(Log.FilePath); }));
            menu.Items.Add(appList);
            menu.Items.Add(new ToolStripMenuItem("Customize keys…", null,
                delegate { OpenConfigurator(); }));
            var pause = new ToolStripMenuItem(paused ? "Resume (reconnect to pad)"
                : "Pause (free the COM port)", null,
                delegate { SetPaused(!paused); });
            menu.Items.Add(pause);
            // The toggle reads the registry when clicked, so it follows changes made outside this
            // program.
            var startup = new ToolStripMenuItem("Start with Windows", null,
                delegate { SetStartup(!IsStartupEnabled()); });
            startup.Checked = IsStartupEnabled();
            menu.Items.Add(startup);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem("Quit", null,
                delegate { ExitThread(); }));
        }

        void EditAppList()
        {
            // The list file is created if needed before Notepad opens it; on failure the message
            // is shown and nothing opens.
            try { matcher.EnsureFile(); }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "Softpad", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            OpenInNotepad(matcher.FilePath);
        }

        void ImportAppRules()
        {
            using (var dialog = new OpenFileDialog
            {
                Title = "Import Softpad app rules",
                Filter = "App rules (*.txt)|*.txt|All files (*.*)|*.*"
            })
            {
                if (dialog.ShowDialog() != DialogResult.OK) return;
                try
                {
                    matcher.ImportFile(dialog.FileName);
                    // Re-evaluates the foreground app so new rules apply at once; a changed
                    // mapping for the same exe still counts as a change.
                    CheckForeground();
                    tray.ShowBalloonTip(3000, "Softpad",
                        "App rules imported. Write matching profile keys to the pad in the configurator.",
                        ToolTipIcon.Info);
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message, "Softpad app rules", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        static void OpenInNotepad(string path)
        {
            // The path is quoted so paths with spaces reach Notepad as one argument.
            try { Process.Start(new ProcessStartInfo("notepad.exe", "\"" + path + "\"") { UseShellExecute = true }); }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "Softpad", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        void OpenConfigurator()
        {
            // Release the port first — only one app can hold it — and browse;
            // the port check reconnects after the configurator gives it up.
            paused = false;
            // The port must be closed before the browser page can open it. Clearing paused lets
            // CheckPort reach the hold logic, and holdStarted starts the grace clock.
            pad.Close();
            Log.Write("released the pad for the configurator");
            configuratorHold = true;
            configuratorSeen = false;
            holdStarted = DateTime.UtcNow;
            UpdateTray();
            TryStart(ConfiguratorUrl);
        }

        static void TryStart(string target)
        {
            try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "Softpad", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        static bool IsStartupEnabled()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
                return key != null && key.GetValue(RunValue) != null;
        }

        static void SetStartup(bool enabled)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                // DeleteValue with false does nothing when the value is already missing.
                if (key == null) return;
                if (enabled)
                    key.SetValue(RunValue, "\"" + Application.ExecutablePath + "\"");
                else
                    key.DeleteValue(RunValue, false);
            }
        }

        static ToolStripMenuItem Disabled(string text)
        {
            return new ToolStripMenuItem(text) { Enabled = false };
        }

        [DllImport("user32.dll")]
        static extern bool DestroyIcon(IntPtr handle);

        Icon IconFor(string state)
        {
            // Layer names with no case of their own, and "none", get the default accent.
            string key = state ?? "none";
            Icon cached;
            if (icons.TryGetValue(key, out cached)) return cached;
            Color accent;
            switch (key)
            {
                case "cursor": accent = Color.FromArgb(24, 24, 27); break;
                case "chrome": accent = Color.FromArgb(26, 115, 232); break;
                case "slack": accent = Color.FromArgb(74, 21, 75); break;
                case "pause": accent = Color.FromArgb(161, 98, 7); break;
                case "busy": accent = Color.FromArgb(185, 28, 28); break;
                case "offline": accent = Color.FromArgb(113, 113, 122); break;
                default: accent = Color.FromArgb(54, 87, 214); break;
            }
            using (Bitmap bitmap = BrandLogo.Render(accent))
            {
                // Icons built from a handle keep a reference to that GDI
                // icon, so clone it and free the temporary handle (the tray
                // menu opens and closes often).
                IntPtr handle = bitmap.GetHicon();
                Icon icon = (Icon)Icon.FromHandle(handle).Clone();
                DestroyIcon(handle);
                icons[key] = icon;
                return icon;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                foregroundTimer.Dispose();
                portTimer.Dispose();
                // Hiding first takes the icon out of the notification area before it is disposed.
                tray.Visible = false;
                tray.Dispose();
                pad.Dispose();
                foreach (Icon icon in icons.Values) icon.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
