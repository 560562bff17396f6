using System;
using System.IO;

namespace Softpad {
    // %LOCALAPPDATA%\Softpad\companion.log: connections, commands sent, pad state.
    // Copied to .log.1 and restarted above ~256 kB so it can't grow forever.
    static class Log {
        const long MaxBytes = 256 * 1024;

        public static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Softpad", "companion.log");

        static readonly object Sync = new object();

        public static void Write(string message) {
            try {
                // Write is also called from the serial DataReceived thread, so rotation and append
                // must not interleave.
                lock (Sync) {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    var info = new FileInfo(FilePath);
                    // Only one backup exists. Each rollover overwrites .log.1, so the pair stays
                    // near 512 kB on disk.
                    if (info.Exists && info.Length > MaxBytes) {
                        File.Copy(FilePath, FilePath + ".1", true);
                        File.Delete(FilePath);
                    }
                    File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  "
                                                 + message + Environment.NewLine);
                }
            } catch (Exception) { /* logging must never crash the app */ }
        }
    }
}
