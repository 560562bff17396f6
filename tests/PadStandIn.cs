using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Softpad.Tests {
    // The pad stand-in of stubs/pad, plugged in on a port of its own; disposing it unplugs it.
    sealed class PadStandIn : IDisposable {
        readonly Process process;
        readonly List<string> received = new List<string>();

        public PadStandIn(string port, string options = "") {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pad.exe");
            process = Process.Start(new ProcessStartInfo("mono", exe + " " + port + " " + options) {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            });
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (received) received.Add(e.Data); };
            process.BeginOutputReadLine();
            if (!Receives("plugged in as " + port + (options == "--uart" ? " (CH343 UART)" : ""), true))
                throw new InvalidOperationException("the pad stand-in did not start on " + port);
        }

        // Waits for the pad to receive this line; what it received before is passed over.
        public bool Receives(string line, bool prefix = false) {
            return Desktop.Pump(() => {
                lock (received) {
                    int at = received.FindIndex(l => prefix ? l.StartsWith(line) : l == line);
                    if (at >= 0) received.RemoveRange(0, at + 1);
                    return at >= 0;
                }
            }, 5);
        }

        public void Dispose() {
            process.StandardInput.Close();
            process.WaitForExit();
            process.Dispose();
        }
    }
}
