using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace Softpad {
    // The Softpad device is found among the USB serial ports with Espressif's
    // VID 303A. Ports of the board's CH343 UART (VID 1A86) are only looked up
    // to explain why no pad was found.
    sealed class PadLink : IDisposable {
        const string EspressifVid = "VID_303A";
        const string SerialJtagPid = "PID_1001";
        const string CdcInterface = "MI_01";
        const string Ch343Vid = "VID_1A86";
        readonly object sync = new object();
        SerialPort port;
        readonly StringBuilder rx = new StringBuilder();
        string info;
        DateTime infoTime;
        /// <summary>
        /// Starting at Connected makes the first failure differ and get logged. Repeats of the same
        /// failure are then suppressed.
        /// </summary>
        PadState lastFailure = PadState.Connected; // nothing reported until the first connect attempt

        public PadState State { get; private set; }

        // The port of a pad device held by another app (Busy state), and the
        // UART port of a plugged-in board that shows no pad port.
        public string BusyPort { get; private set; }
        public string UartPort { get; private set; }

        public string PortName { get { return port == null ? null : port.PortName; } }
        public bool IsOpen { get { return port != null && port.IsOpen; } }
        public string Info { get { lock (sync) return info; } }
        public DateTime InfoTime { get { lock (sync) return infoTime; } }

        // e.g. InfoField("os") on "SOFTPAD 1 os=win ..." returns "win".
        public string InfoField(string key) {
            // Info is read once under the lock, so the split works on a single consistent string.
            string info = Info;
            if (info == null) return null;
            foreach (string part in info.Split(' '))
                if (part.StartsWith(key + "=", StringComparison.Ordinal)) return part.Substring(key.Length + 1);
            return null;
        }

        // Present Espressif ports; those of the PID 1001 device other than its
        // MI_01 interface come last. The pad is adopted only once one of these answers INFO.
        public static List<string> FindCandidates() {
            // The USB enum key also lists devices that are no longer attached, so names are kept
            // only if a port of that name exists now.
            var present = new HashSet<string>(SerialPort.GetPortNames(), StringComparer.OrdinalIgnoreCase);
            var known = new List<string>();
            var rest = new List<string>();
            try {
                using (RegistryKey usb = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB")) {
                    if (usb == null) return known;
                    foreach (string device in usb.GetSubKeyNames()) {
                        if (device.IndexOf(EspressifVid, StringComparison.OrdinalIgnoreCase) < 0) continue;
                        // Every VID 303A device counts except PID 1001, which counts only through
                        // its MI_01 interface. So "...PID_1001&MI_00" goes to rest and
                        // "...PID_1001&MI_01" to known.
                        bool isPad = device.IndexOf(SerialJtagPid, StringComparison.OrdinalIgnoreCase) < 0
                                     || device.IndexOf(CdcInterface, StringComparison.OrdinalIgnoreCase) >= 0;
                        using (RegistryKey deviceKey = usb.OpenSubKey(device)) {
                            if (deviceKey == null) continue;
                            foreach (string instance in deviceKey.GetSubKeyNames()) {
                                using (RegistryKey parameters = deviceKey.OpenSubKey(instance + @"\Device Parameters")) {
                                    string name = parameters == null ? null : parameters.GetValue("PortName") as string;
                                    if (name == null || !present.Contains(name)) continue;
                                    var bucket = isPad ? known : rest;
                                    // A port reached through several instance keys is listed once.
                                    if (!bucket.Contains(name)) bucket.Add(name);
                                }
                            }
                        }
                    }
                }
            } catch (Exception) { /* registry unavailable: probe nothing */ }
            return known.Concat(rest).ToList();
        }

        // Ports of devices carrying this VID: lets the window say a board is
        // plugged in but no pad port shows.
        static List<string> FindPorts(string vid) {
            var present = new HashSet<string>(SerialPort.GetPortNames(), StringComparer.OrdinalIgnoreCase);
            var result = new List<string>();
            try {
                using (RegistryKey usb = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB")) {
                    if (usb == null) return result;
                    foreach (string device in usb.GetSubKeyNames()) {
                        if (device.IndexOf(vid, StringComparison.OrdinalIgnoreCase) < 0) continue;
                        using (RegistryKey deviceKey = usb.OpenSubKey(device)) {
                            if (deviceKey == null) continue;
                            foreach (string instance in deviceKey.GetSubKeyNames()) {
                                using (RegistryKey parameters = deviceKey.OpenSubKey(instance + @"\Device Parameters")) {
                                    string name = parameters == null ? null : parameters.GetValue("PortName") as string;
                                    if (name != null && present.Contains(name) && !result.Contains(name))
                                        result.Add(name);
                                }
                            }
                        }
                    }
                }
            } catch (Exception) { /* registry unavailable: just no detail */ }
            return result;
        }

        public bool StillPresent() {
            if (!IsOpen) return false;
            // A port that is still open but whose name left the system list means the device was
            // unplugged.
            return SerialPort.GetPortNames().Any(n => string.Equals(n, port.PortName, StringComparison.OrdinalIgnoreCase));
        }

        // Scan candidates, open the first that answers INFO, adopt it.
        // If none answers, the first candidate that opened is opened again and
        // adopted without an INFO reply.
        public bool Connect() {
            // Close sets State to NotFound and clears info before the scan starts.
            Close();
            BusyPort = null;
            List<string> candidates = FindCandidates();
            string parkCandidate = null;
            foreach (string name in candidates) {
                bool denied;
                SerialPort sp = TryOpen(name, out denied);
                if (sp == null) {
                    // Only the first port denied by another app is reported, even if later ports
                    // are also held.
                    if (denied && BusyPort == null) BusyPort = name;
                    continue;
                }
                string reply = Probe(sp);
                if (reply != null) { Adopt(sp, reply); return true; }
                // Closed before moving on, and only the first silent port is remembered for the
                // fallback.
                sp.Close();
                if (parkCandidate == null) parkCandidate = name;
            }
            if (parkCandidate != null) {
                bool parkDenied;
                // The probed instance was closed, so it must be opened again. If that fails, the
                // failure path below runs.
                SerialPort sp = TryOpen(parkCandidate, out parkDenied);
                if (sp != null) { Adopt(sp, null); return true; }
            }
            PadState failure = BusyPort != null ? PadState.Busy : PadState.NotFound;
            // The UART lookup runs only for NotFound, since Busy already names a port.
            string uart = failure == PadState.NotFound ? FindPorts(Ch343Vid).FirstOrDefault() : null;
            // Logged only when the failure kind or the UART port changes, so repeated attempts
            // don't flood the log.
            if (failure != lastFailure || uart != UartPort)
                Log.Write(failure == PadState.Busy ? BusyPort + " is open in another app" :
                          uart != null ? "pad not found; only its UART port " + uart
                                         + " is plugged in (use the USB/OTG port)" : "pad not found");
            UartPort = uart;
            lastFailure = failure;
            State = failure;
            return false;
        }

        // True when a pad device is present but the port to open is held by
        // another app. portName gets that port.
        public static bool IsPortBusy(out string portName) {
            portName = null;
            foreach (string name in FindCandidates()) {
                portName = name;
                bool denied;
                // This opens without raising DTR or RTS, unlike Connect. The first port that opens
                // ends the check with false, and the first denied port ends it with true.
                SerialPort sp = TryOpen(name, out denied, false);
                if (sp != null) { sp.Close(); sp.Dispose(); return false; }
                if (denied) return true;
            }
            return false;
        }

        public bool Send(string line) {
            if (!IsOpen) return false;
            try {
                port.Write(line + "\n");
                // INFO writes are not logged; every other command is.
                if (line != "INFO") Log.Write("sent: " + line);
                return true;
            } catch (Exception ex) {
                Log.Write("write to " + port.PortName + " failed (" + ex.Message + "), closing");
                // A failed write drops the link. State becomes NotFound and the next Connect
                // rescans.
                Close();
                return false;
            }
        }

        public void Close() {
            State = PadState.NotFound;
            if (port == null) return;
            SerialPort sp = port;
            // Cleared before closing so the DataReceived handler sees null and stops reading this
            // port.
            port = null;
            // Only IOException from an already removed device is swallowed.
            try { sp.Close(); } catch (IOException) { } // already gone
            sp.Dispose();
            lock (sync) { info = null; rx.Length = 0; }
        }

        public void Dispose() { Close(); }

        void Adopt(SerialPort opened, string reply) {
            Log.Write("connected " + opened.PortName + (reply != null ? ": " + reply : " (no INFO reply)"));
            port = opened;
            UartPort = null;
            State = PadState.Connected;
            lastFailure = PadState.Connected;
            lock (sync) { info = reply; infoTime = DateTime.Now; rx.Length = 0; }
            // This runs on a serial worker thread, where an unhandled exception would end the
            // process, so errors are dropped here.
            port.DataReceived += (s, e) => {
                SerialPort p = port;
                if (p == null) return;
                try { OnData(p.ReadExisting()); } catch (Exception) { }
            };
            // Also sent to a port adopted without an INFO reply.
            Send("OS win");
        }

        void OnData(string text) {
            lock (sync) {
                rx.Append(text);
                while (true) {
                    string all = rx.ToString();
                    int nl = all.IndexOf('\n');
                    if (nl < 0) {
                        // Caps unterminated input at 8 kB by discarding it.
                        if (rx.Length > 8192) rx.Length = 0; // never got a line: don't grow forever
                        break;
                    }
                    string line = all.Substring(0, nl).Trim();
                    // Removes through the newline. Trim above strips a preceding \r.
                    rx.Remove(0, nl + 1);
                    // Only SOFTPAD lines refresh info and infoTime. Any other line is discarded.
                    if (line.StartsWith("SOFTPAD", StringComparison.Ordinal)) {
                        if (line != info) Log.Write("pad: " + line);
                        info = line;
                        infoTime = DateTime.Now;
                    }
                }
            }
        }

        // Null when the port won't open; busy true = port held by another app.
        static SerialPort TryOpen(string name, out bool busy, bool assertDtr = true) {
            busy = false;
            // NewLine "\n" makes Probe's ReadLine split on the pad's line ends.
            var sp = new SerialPort(name, 115200) {
                DtrEnable = assertDtr, RtsEnable = assertDtr, NewLine = "\n",
                ReadTimeout = 400, WriteTimeout = 500
            };
            try { sp.Open(); return sp; }
            catch (UnauthorizedAccessException) { busy = true; }
            catch (Exception) { /* device gone or otherwise unusable: treat as not ours */ }
            sp.Dispose();
            return null;
        }

        static string Probe(SerialPort sp) {
            try {
                // Stale bytes already buffered must not pass as the reply.
                sp.DiscardInBuffer();
                sp.Write("INFO\n");
                // Non-SOFTPAD lines are skipped until the 600 ms deadline. A ReadLine started just
                // before it can block up to 400 ms more, so a probe can take about 1 s.
                DateTime until = DateTime.UtcNow.AddMilliseconds(600);
                while (DateTime.UtcNow < until) {
                    string line = sp.ReadLine().Trim(); // ReadTimeout throws -> no reply, by design
                    if (line.StartsWith("SOFTPAD", StringComparison.Ordinal)) return line;
                }
            } catch (Exception) {
                // No reply in time.
            }
            return null;
        }
    }
}
