/*
 * Checks that Log.Write appends one line per call, stamped with the date and time to the
 * millisecond, and that an oversized log is moved to a ".1" file before the new line is written.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Softpad.Tests {
    // Log.FilePath lies under %LOCALAPPDATA%, which `make test` points at a scratch folder.
    public class LogTests {
        /// <summary>
        /// The timestamp is followed by two spaces, then the message.
        /// </summary>
        static readonly Regex Stamped = new Regex(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}  ");

        [Fact]
        public void WriteAppendsATimestampedLine() {
            // Deleting the file first makes the expected count exactly two lines.
            File.Delete(Log.FilePath);
            Log.Write("first");
            Log.Write("second");
            string[] lines = File.ReadAllLines(Log.FilePath);
            Assert.Equal(2, lines.Length);
            Assert.Matches(Stamped, lines[1]);
            Assert.EndsWith("  second", lines[1]);
        }

        [Fact]
        public void FileAbove256kBIsMovedAsideAndRestarted() {
            Directory.CreateDirectory(Path.GetDirectoryName(Log.FilePath));
            // The text is 262145 bytes, one over 256 kB, which is enough to trigger the rollover.
            string old = new string('x', 256 * 1024 + 1);
            File.WriteAllText(Log.FilePath, old);
            Log.Write("after rollover");
            Assert.Equal(old, File.ReadAllText(Log.FilePath + ".1"));
            string[] lines = File.ReadAllLines(Log.FilePath);
            Assert.Single(lines);
            Assert.Matches(Stamped, lines[0]);
            Assert.EndsWith("  after rollover", lines[0]);
        }
    }
}
