using System.Diagnostics;
using Xunit;

namespace Softpad.Tests {
    public class ForegroundTests {
        [Fact]
        public void ExeNameNamesTheProcessOfTheFocusedWindow() {
            Process xterm = Desktop.Xterm();
            Assert.Equal("xterm", Foreground.ExeName());
            Desktop.Close(xterm);
            // With its window gone the focus falls back to the root window, which no process owns.
            Assert.True(Desktop.Pump(() => Foreground.ExeName() == null, 5));
        }
    }
}
