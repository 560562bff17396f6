/*
 * Builds TrayApp against the real app list and an xterm given the focus, and reads the tray
 * through Desktop, which reaches the private tray icon and menu by reflection. Tests that edit the
 * list first stamp it a minute in the past, so a rewrite stamped now is seen as a change. Pump
 * runs the message loop until the tray's timers have caught up.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Softpad.Tests {
    // The tray program as Program.Main builds it; only the last test plugs in a pad.
    public class TrayAppTests {
        /// <summary>
        /// The default AppMatcher path is the list the tray reads, which the tests rely on.
        /// </summary>
        readonly string appList = new AppMatcher().FilePath;

        [Fact]
        public void TrayNamesTheAppInFrontAndFollowsEditsOfTheAppList() {
            Desktop.WriteAppList(appList, DateTime.UtcNow.AddMinutes(-1), "slack: slack");
            Process xterm = Desktop.Xterm();
            try {
                using (var app = new TrayApp()) {
                    // With only "slack: slack" in the list, xterm has no rule yet; item 0 of the
                    // menu comes before this line.
                    Assert.Equal("App in front: xterm (not in the app list, keeps none yet)", Desktop.Menu(app)[1].Text);
                    Assert.NotNull(Desktop.Item(app, "App list", "Last app in front: xterm"));

                    Desktop.WriteAppList(appList, DateTime.UtcNow, "slack: slack, xterm");
                    // The rewrite adds xterm to the Slack rule, and the tip changes once the
                    // tray's timer notices the new write time. The tip reads: layer, pad state,
                    // then the exe in front.
                    Assert.True(Desktop.Pump(() => Desktop.Tip(app) == "Softpad · Slack · pad not found · xterm", 5));
                    ToolStripItemCollection menu = Desktop.Menu(app);
                    Assert.Equal("App in front: xterm → Slack layer", menu[1].Text);
                    Assert.Equal("Pad: not found (plug into the USB/OTG port)", menu[2].Text);
                    Assert.True(Desktop.Item(app, "Set layer now", "Slack").Checked);
                    // Item 2 of the App list submenu is the Slack rule as the tray shows it.
                    Assert.Equal("Slack: slack, xterm", Desktop.Item(app, "App list").DropDownItems[2].Text);
                }
            } finally {
                Desktop.Close(xterm);
            }
        }

        [Fact]
        public void EditAppListAndOpenLogStartNotepadWithTheirFiles() {
            // A Notepad of the test's own, first on PATH, notes the files it is asked to open.
            string bin = Path.Combine(Path.GetTempPath(), "softpad-notepad");
            string calls = Path.Combine(bin, "calls.txt");
            Directory.CreateDirectory(bin);
            File.Delete(calls);
            // The shell script appends its first argument to calls.txt, so each launch leaves one
            // line naming the file it was given.
            File.WriteAllText(Path.Combine(bin, "notepad.exe"), "#!/bin/sh\necho \"$1\" >> '" + calls + "'\n");
            Desktop.Run("chmod", "+x " + Path.Combine(bin, "notepad.exe"));
            string path = Environment.GetEnvironmentVariable("PATH");
            // PATH belongs to the whole process, so it is restored in the finally block below.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try {
                using (var app = new TrayApp()) {
                    // The list is deleted so that the check below shows Edit recreating it before
                    // Notepad opens it.
                    File.Delete(appList);
                    Desktop.Item(app, "App list", "Edit app list…").PerformClick();
                    Desktop.Item(app, "App list", "Open log").PerformClick();
                    // The launches run on their own, so the test waits until both lines are
                    // present.
                    Assert.True(Desktop.Pump(() => File.Exists(calls) && File.ReadAllLines(calls).Length == 2, 5));
                    Assert.Equal(new[] { appList, Log.FilePath }, File.ReadAllLines(calls));
                    Assert.True(File.Exists(appList));
                }
            } finally {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void StartWithWindowsTogglesTheRunValueAndQuitEndsTheProgram() {
            const string runKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
            using (var app = new TrayApp()) {
                Desktop.Item(app, "Start with Windows").PerformClick();
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(runKey))
                    Assert.Equal("\"" + Application.ExecutablePath + "\"", key.GetValue("SoftpadCompanion"));
                Assert.True(Desktop.Item(app, "Start with Windows").Checked);
                Desktop.Item(app, "Start with Windows").PerformClick();
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(runKey))
                    Assert.Null(key.GetValue("SoftpadCompanion"));
                Assert.False(Desktop.Item(app, "Start with Windows").Checked);

                bool quit = false;
                // This is the Windows Forms timer, so Tick runs on the thread inside
                // Application.Run, where Quit can end the loop.
                var timer = new Timer { Interval = 100 };
                timer.Tick += delegate {
                    timer.Stop();
                    // If Quit leaves the loop running, the loop is ended here after a while.
                    if (quit) { Application.ExitThread(); return; }
                    quit = true;
                    Desktop.Item(app, "Quit").PerformClick();
                    // The fallback fires after 5 s, beyond the 4 s limit checked below, so a Quit
                    // that does nothing fails the test.
                    timer.Interval = 5000;
                    timer.Start();
                };
                timer.Start();
                DateTime started = DateTime.UtcNow;
                Application.Run(app);
                timer.Dispose();
                Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(4));
            }
        }

        [Fact]
        public void TrayKeepsThePadOnTheLayerChosenAndLetsItGo() {
            Desktop.WriteAppList(appList, DateTime.UtcNow.AddMinutes(-1), "cursor: xterm");
            Process xterm = Desktop.Xterm();
            try {
                using (var pad = new PadStandIn("/dev/ttyACM14"))
                using (var app = new TrayApp()) {
                    // With the focused xterm mapped to cursor, connecting sends the OS first and
                    // then the app's layer.
                    Assert.True(pad.Receives("OS win"));
                    Assert.True(pad.Receives("LAYER cursor"));
                    Assert.Equal("Softpad · General · /dev/ttyACM14 · xterm", Desktop.Tip(app));

                    // A layer chosen by hand is sent right away.
                    Desktop.Item(app, "Set layer now", "Slack").PerformClick();
                    Assert.True(pad.Receives("LAYER slack"));

                    Desktop.Item(app, "Pause (free the COM port)").PerformClick();
                    Assert.False(Desktop.Pad(app).IsOpen);
                    Assert.Equal("Pad: paused (port free for the configurator)", Desktop.Menu(app)[2].Text);
                    Desktop.Item(app, "Resume (reconnect to pad)").PerformClick();
                    // Resume reopens the port and sends OS win again, together with the
                    // hand-chosen layer rather than cursor.
                    Assert.True(Desktop.Pad(app).IsOpen);
                    Assert.True(pad.Receives("OS win"));
                    Assert.True(pad.Receives("LAYER slack"));

                    // Mono can't open the configurator's address, so the click also shows an error.
                    Assert.Equal(new[] { "Softpad" }, Desktop.ClickClosingMessages(Desktop.Item(app, "Customize keys…")));
                    // After Customize keys the port stays closed, and the tip marks the layer as
                    // paused.
                    Assert.False(Desktop.Pad(app).IsOpen);
                    Assert.Equal("Pad: waiting for the configurator to connect", Desktop.Menu(app)[2].Text);
                    Assert.Equal("Softpad · Slack (paused) · xterm", Desktop.Tip(app));
                    // Three seconds of pumping show that the tray's timers do not reopen the port
                    // on their own.
                    Assert.False(Desktop.Pump(() => Desktop.Pad(app).IsOpen, 3));
                }
            } finally {
                // The xterm is killed even when an assertion fails, so it does not keep the focus
                // for later tests.
                Desktop.Close(xterm);
            }
        }
    }
}
