/*
 * Each test gets a fresh instance of this class, and so a folder of its own under the temp path,
 * which Dispose removes afterwards. The tests pin down how AppMatcher behaves around its rules
 * file: defaults written when the file is absent, how rule lines parse, Reload picking up edits, a
 * failed read leaving the last good map in place, and ImportFile refusing bad sources without
 * touching the live file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Softpad.Tests {
    public class AppMatcherTests : IDisposable {
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so each run's folder name is unique
        /// and a leftover folder from another test is never reused.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "softpad-" + Guid.NewGuid().ToString("N"));
        readonly string file;

        public AppMatcherTests() {
            // The Softpad subfolder does not exist yet, so the first test also checks that
            // AppMatcher creates the folders when it writes the defaults.
            file = Path.Combine(dir, "Softpad", "apps.txt");
        }

        public void Dispose() {
            // The delete is recursive because the folder can hold the Softpad subfolder and
            // export.txt.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        [Fact]
        public void MissingFileIsWrittenWithTheDefaults() {
            var matcher = new AppMatcher(file);
            Assert.True(File.Exists(file));
            foreach (string exe in new[] { "chrome", "msedge", "brave" })
                Assert.Equal("chrome", matcher.LayerFor(exe));
            // A trailing ".exe" is dropped before lookup, so "slack.exe" finds the slack rule.
            Assert.Equal("slack", matcher.LayerFor("slack.exe"));
            // An exe named in no rule gets null, not a fallback layer.
            Assert.Null(matcher.LayerFor("notepad"));
            Assert.Null(matcher.LoadError);
        }

        [Fact]
        public void RuleLinesParseAsDocumented() {
            Dictionary<string, string> map = AppMatcher.Parse(new[] {
                "# cursor: commented",
                "  Cursor : Code.EXE, \"WebStorm64.exe\" ",
                "chrome: msedge;;brave, ",
                "music: spotify",
                "no colon here",
                ": orphan",
                "slack: slack, code"
            });
            // Worked count: the cursor line gives code and webstorm64, the chrome line gives
            // msedge and brave (";;" and a trailing comma add nothing), and the slack line gives
            // slack and code. The later rule takes code over, so five keys remain; the comment,
            // the colonless line, ": orphan" and "music: spotify" add none.
            Assert.Equal(5, map.Count);
            Assert.Equal("slack", map["code"]);
            Assert.Equal("cursor", map["webstorm64"]);
            // The lookup is case-insensitive, and quotes and ".EXE" were stripped from the names.
            Assert.Equal("chrome", map["MSEDGE"]);
            Assert.Equal("chrome", map["brave"]);
            Assert.Equal("slack", map["slack"]);
            Assert.False(map.ContainsKey("spotify"));
            Assert.False(map.ContainsKey("commented"));
        }

        [Fact]
        public void EditedFileIsPickedUpByReload() {
            // The stamp a minute in the past makes the rewrite below, stamped now, differ in write
            // time, so Reload treats the file as changed.
            Desktop.WriteAppList(file, DateTime.UtcNow.AddMinutes(-1), "slack: xterm");
            var matcher = new AppMatcher(file);
            Assert.Equal("slack", matcher.LayerFor("xterm"));
            Desktop.WriteAppList(file, DateTime.UtcNow, "cursor: xterm");
            matcher.Reload();
            Assert.Equal("cursor", matcher.LayerFor("xterm"));
            // ExesFor is the reverse lookup, and after the reload it lists xterm under cursor
            // only.
            Assert.Equal(new[] { "xterm" }, matcher.ExesFor("cursor"));
        }

        [Fact]
        public void FailedReadKeepsTheLastGoodMap() {
            Desktop.WriteAppList(file, DateTime.UtcNow.AddMinutes(-1), "slack: xterm");
            var matcher = new AppMatcher(file);
            // A folder where the file should be can be neither read nor replaced by defaults.
            File.Delete(file);
            Directory.CreateDirectory(file);
            matcher.Reload();
            // The error is reported, but the earlier map stays in place.
            Assert.NotNull(matcher.LoadError);
            Assert.Equal("slack", matcher.LayerFor("xterm"));
            // Null here shows that the defaults were not loaded in place of the failed read.
            Assert.Null(matcher.LayerFor("chrome"));

            Directory.Delete(file);
            Desktop.WriteAppList(file, DateTime.UtcNow, "cursor: xterm");
            matcher.Reload();
            // A successful reload clears the error again.
            Assert.Null(matcher.LoadError);
            Assert.Equal("cursor", matcher.LayerFor("xterm"));
        }

        [Fact]
        public void ImportRejectsBadFilesAndAppliesAGoodOne() {
            Desktop.WriteAppList(file, DateTime.UtcNow.AddMinutes(-1), "slack: xterm");
            var matcher = new AppMatcher(file);
            string source = Path.Combine(dir, "export.txt");

            File.WriteAllLines(source, new[] { "cursor: figma", "music: spotify" });
            // One line with no usable rule ("music: spotify") rejects the whole file, even though
            // "cursor: figma" is valid.
            Assert.Throws<FormatException>(() => matcher.ImportFile(source));
            File.WriteAllLines(source, new[] { "# only a comment", "" });
            // A file that yields no rule at all is rejected as well.
            Assert.Throws<FormatException>(() => matcher.ImportFile(source));
            // Neither rejected import changed the live file or the map.
            Assert.Equal(new[] { "slack: xterm" }, File.ReadAllLines(file));
            Assert.Equal("slack", matcher.LayerFor("xterm"));

            File.WriteAllLines(source, new[] { "# export", "cursor: figma, xterm" });
            matcher.ImportFile(source);
            // A good import takes effect at once, with no Reload call, and comment lines in the
            // source are accepted.
            Assert.Equal("cursor", matcher.LayerFor("xterm"));
            Assert.Equal("cursor", matcher.LayerFor("Figma.exe"));
        }
    }
}
