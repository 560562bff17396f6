/*
 * Maps executable names to pad layers, read from a text file of "layer: exe, exe" lines. The
 * constructor calls Reload, which writes the built-in defaults if the file is absent and re-parses
 * only when its last-write time differs from the one last loaded, so calling Reload repeatedly
 * picks up edits cheaply. LayerFor and ExesFor read the current map, and every exe name passes
 * through Normalize, so paths, quotes, case and a .exe suffix don't matter. ImportFile checks a
 * whole replacement file before overwriting it, then forces a reload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Softpad {
    // Which pad layer a program in front selects, kept in
    // %APPDATA%\Softpad\apps.txt. One line per layer:
    //   cursor: cursor, webstorm, webstorm64
    //   chrome: chrome, msedge, brave
    //   slack: slack
    // Lines starting with # are comments. The file is re-read when its
    // timestamp changes, so edits apply within a few seconds, no restart.
    sealed class AppMatcher {
        /// <summary>
        /// Parse and ImportFile accept only these names as layer keys; "general" is accepted there
        /// although no default line uses it.
        /// </summary>
        public static readonly string[] Layers = { "cursor", "chrome", "slack", "general" };

        static readonly string[] DefaultLines = {
            "cursor: cursor",
            "chrome: chrome, msedge, brave",
            "slack: slack"
        };

        readonly string path;
        /// <summary>
        /// A later line naming the same exe overwrites an earlier one, so each exe maps to exactly
        /// one layer.
        /// </summary>
        Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // exe -> layer
        /// <summary>
        /// MinValue makes the first Reload parse the file.
        /// </summary>
        DateTime loadedStamp = DateTime.MinValue;

        public string FilePath { get { return path; } }
        public string LoadError { get; private set; }

        public AppMatcher() : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                                "Softpad", "apps.txt")) {}

        internal AppMatcher(string filePath) {
            path = filePath;
            Reload();
        }

        // Layer for an exe name (may be path or contain .exe); null if not mapped.
        public string LayerFor(string exeName) {
            string key = Normalize(exeName);
            // Null, empty or whitespace-only input normalizes to "", which never matches.
            if (key.Length == 0) return null;
            string layer;
            return map.TryGetValue(key, out layer) ? layer : null;
        }

        public List<string> ExesFor(string layer) {
            var list = new List<string>();
            foreach (var kv in map)
                if (kv.Value == layer) list.Add(kv.Key);
            return list;
        }

        // Re-read the file if it changed. Keeps the previous map on parse errors.
        public void Reload() {
            try {
                if (!File.Exists(path)) WriteDefaults();
                DateTime stamp = File.GetLastWriteTimeUtc(path);
                // Only the timestamp decides; an unchanged stamp skips reading entirely.
                if (stamp == loadedStamp) return;
                map = Parse(File.ReadAllLines(path));
                loadedStamp = stamp;
                LoadError = null;
            } catch (Exception ex) {
                // The previous map is kept on failure, and defaults are used only when nothing has
                // loaded yet; loadedStamp stays unchanged, so the next Reload tries again.
                if (map.Count == 0)
                    map = Parse(DefaultLines);
                LoadError = ex.Message;
            }
        }

        public void EnsureFile() {
            if (!File.Exists(path)) WriteDefaults();
        }

        // Replace the whole file with lines from the configurator's export. Throws on a file
        // that has no valid rule, so a bad export can't wipe the working mapping.
        public void ImportFile(string source) {
            string[] lines = File.ReadAllLines(source);
            int rules = 0;
            foreach (var raw in lines) {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                int colon = line.IndexOf(':');
                // A line with no colon, or with the colon first, gets key "", which is not a
                // layer, so it throws here, whereas Parse silently skips such lines.
                string key = colon > 0 ? line.Substring(0, colon).Trim().ToLowerInvariant() : "";
                if (Array.IndexOf(Layers, key) < 0)
                    throw new FormatException("Expected app rules like cursor: figma, Code. "
                        + "Export app rules from the configurator.");
                rules++;
            }
            if (rules == 0) throw new FormatException("This file has no Softpad app rules.");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
            // Resetting the stamp makes Reload re-parse even if the new file's write time equals
            // the one already loaded.
            loadedStamp = DateTime.MinValue;
            Reload();
        }

        public static Dictionary<string, string> Parse(IEnumerable<string> lines) {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in lines) {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                int colon = line.IndexOf(':');
                if (colon <= 0) continue;
                string key = line.Substring(0, colon).Trim().ToLowerInvariant();
                if (Array.IndexOf(Layers, key) < 0) continue;
                // Exes may be separated by commas or semicolons. For example, "chrome: Chrome.exe;
                // msedge" yields chrome -> chrome and msedge -> chrome.
                foreach (string part in line.Substring(colon + 1).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)) {
                    string exe = Normalize(part);
                    if (exe.Length > 0) result[exe] = key;
                }
            }
            return result;
        }

        /// <summary>
        /// Example: "\"C:\\Apps\\Code.EXE\"" loses its quotes, becomes "Code.EXE" through
        /// GetFileName, then "Code" and finally "code".
        /// </summary>
        public static string Normalize(string exeName) {
            if (string.IsNullOrEmpty(exeName)) return "";
            string s = exeName.Trim().Trim('"');
            s = Path.GetFileName(s); // accept full paths
            if (s.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                s = s.Substring(0, s.Length - 4);
            return s.ToLowerInvariant();
        }

        public static string Title(string layer) {
            if (string.IsNullOrEmpty(layer)) return "none yet";
            // "slack" becomes "Slack"; null or empty input gives "none yet".
            return char.ToUpperInvariant(layer[0]) + layer.Substring(1);
        }

        /// <summary>
        /// Writes the explanatory header followed by DefaultLines, creating the folder first.
        /// </summary>
        void WriteDefaults() {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var sb = new StringBuilder();
            sb.AppendLine("# Softpad Companion: which app in front selects which pad layer.");
            sb.AppendLine("# One line per layer (cursor, chrome, slack): layer: exe, exe, ...");
            sb.AppendLine("# Exe names are matched case-insensitively, with or without .exe.");
            sb.AppendLine("# The tray menu shows the exe of the app in front. Apps not listed keep the current layer.");
            sb.AppendLine("# Saved changes apply within a few seconds.");
            foreach (string line in DefaultLines) sb.AppendLine(line);
            File.WriteAllText(path, sb.ToString());
        }
    }
}
