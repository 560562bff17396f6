/*
 * Returns the executable file name of the process that owns the foreground window, or null. The
 * name comes from the process image path when the process can be opened with limited query rights,
 * and otherwise from Process.ProcessName. When the frame host process is in front, its child
 * windows are searched for one owned by another process, and that process is named instead. The
 * most recent lookup is cached in static fields.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Softpad {
    static class Foreground {
        /// <summary>
        /// Limited query access is enough for QueryFullProcessImageName.
        /// </summary>
        const uint ProcessQueryLimitedInformation = 0x1000;

        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
        [DllImport("user32.dll")] static extern bool EnumChildWindows(IntPtr parent, EnumWindowsProc callback, IntPtr lParam);
        [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr OpenProcess(uint access, bool inherit, uint processId);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder name, ref int size);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);

        delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        // Exe basename of the window in front, or null. Win11 hosts UWP and
        // packaged apps (Settings, Calculator, Notes...) inside
        // ApplicationFrameHost.exe, so when that is in front the windows of the
        // hosted app are walked to find the real process.
        public static string ExeName() {
            IntPtr hwnd = GetForegroundWindow();
            if (hwnd == IntPtr.Zero) return null;
            uint pid;
            GetWindowThreadProcessId(hwnd, out pid);
            // A pid of 0 means the window could not be resolved to a process.
            if (pid == 0) return null;
            string name = NameOf(pid);
            if (name != null && name.Equals("ApplicationFrameHost.exe", StringComparison.OrdinalIgnoreCase)) {
                uint hosted = HostedPid(hwnd, pid);
                // If the hosted process can't be named, the frame host's own name is kept.
                if (hosted != 0) name = NameOf(hosted) ?? name;
            }
            return name;
        }

        /// <summary>
        /// Only the last lookup is cached, so repeated polls of the same window skip opening the
        /// process; a null result is stored but not served from the cache, so it is retried.
        /// </summary>
        static uint cachedPid;
        static string cachedName;

        static string NameOf(uint pid) {
            if (pid == cachedPid && cachedName != null) return cachedName;
            string name = ImageName(pid);
            if (name == null) {
                try {
                    // ProcessName has no extension, so ".exe" is appended to match the form the
                    // image path gives.
                    using (Process p = Process.GetProcessById((int)pid)) name = p.ProcessName + ".exe";
                } catch (Exception) {
                    name = null;
                }
            }
            cachedPid = pid; cachedName = name;
            return name;
        }

        static string ImageName(uint pid) {
            IntPtr handle = OpenProcess(ProcessQueryLimitedInformation, false, pid);
            if (handle == IntPtr.Zero) return null;
            try {
                StringBuilder buf = new StringBuilder(1024);
                // size goes in as the buffer capacity and comes back as the number of characters
                // written, so ToString(0, size) takes exactly the path.
                int size = buf.Capacity;
                return QueryFullProcessImageName(handle, 0, buf, ref size)
                    ? Path.GetFileName(buf.ToString(0, size)) : null;
            } finally {
                CloseHandle(handle);
            }
        }

        static uint HostedPid(IntPtr frame, uint framePid) {
            uint found = 0;
            EnumChildWindows(frame, (child, unused) => {
                uint childPid;
                GetWindowThreadProcessId(child, out childPid);
                // The first child window owned by another process wins; returning false stops the
                // enumeration.
                if (childPid != 0 && childPid != framePid) { found = childPid; return false; }
                return true;
            }, IntPtr.Zero);
            return found;
        }
    }
}
