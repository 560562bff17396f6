using Xunit;

namespace Softpad.Tests {
    public class PadLinkTests {
        [Fact]
        public void ConnectAdoptsThePadAndReadsItsInfo() {
            using (var pad = new PadStandIn("/dev/ttyACM11"))
            using (var link = new PadLink()) {
                Assert.True(link.Connect());
                Assert.Equal(PadState.Connected, link.State);
                Assert.Equal("/dev/ttyACM11", link.PortName);
                Assert.Equal("mac", link.InfoField("os"));
                Assert.Equal("general", link.InfoField("layer"));
                // Connect also sends "OS win" to the pad.
                Assert.True(pad.Receives("OS win"));

                Assert.True(link.Send("LAYER slack"));
                Assert.True(pad.Receives("LAYER slack"));
                // A second Connect reads INFO again, which shows that the OS and LAYER lines
                // really changed the pad's state.
                Assert.True(link.Connect());
                Assert.Equal("win", link.InfoField("os"));
                Assert.Equal("slack", link.InfoField("layer"));
                Assert.True(link.StillPresent());
            }
        }

        [Fact]
        public void UnpluggedPadIsGoneAndNotFound() {
            var pad = new PadStandIn("/dev/ttyACM12");
            using (var link = new PadLink()) {
                Assert.True(link.Connect());
                pad.Dispose();
                Assert.False(link.StillPresent());
                Assert.False(link.Connect());
                Assert.Equal(PadState.NotFound, link.State);
                // With nothing plugged in, no UART port is reported either.
                Assert.Null(link.UartPort);
                Assert.False(link.Send("INFO"));
            }
        }

        [Fact]
        public void OnlyTheUartPluggedInNamesItsPort() {
            using (new PadStandIn("/dev/ttyACM13", "--uart"))
            using (var link = new PadLink()) {
                Assert.False(link.Connect());
                Assert.Equal(PadState.NotFound, link.State);
                // The UART alone does not count as the pad, but its port is still named.
                Assert.Equal("/dev/ttyACM13", link.UartPort);
            }
        }
    }
}
