/*
 * Tests the CAN console of the shared running App. Clients connect to port 8725 and write packets
 * built by App.Can, and the tests read back the lines shown in listBoxCAN. xUnit builds a new
 * instance for each test, so the constructor runs before every one. It shows the CAN screen,
 * clears the CAN filters and empties the list, so line counts start at zero.
 */
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Raven.Controls;
using Xunit;

namespace eProComm.Tests
{
    /// <summary>
    /// Every class in the eProComm collection shares one App fixture, and their tests run one at a
    /// time.
    /// </summary>
    [Collection("eProComm")]
    public class CanConsoleTests
    {
        private readonly App app;
        private readonly CANControl can;
        private readonly ListBox list;

        public CanConsoleTests(App app)
        {
            this.app = app;
            can = app.Main.canControl;
            list = can.listBoxCAN;
            app.Press(App.Field<ButtonEx>(app.Main, "btnCAN"));
            app.Press(App.Field<ButtonEx>(app.Main.optionsControl, "btnCANClear"));
            app.Press(App.Field<ButtonEx>(can, "btnClear"));
        }

        [Fact]
        public void ValidPacketsShowAndBadOnesAreDropped()
        {
            using (TcpClient client = App.Connect(8725))
            {
                // Two packets in one write, the second with a bad checksum, then one split in two.
                App.Write(client, App.Can(0x123, "1122334455667788"), App.Can(0x456, "01", true));
                // App.Can frames 14 bytes: a length byte, a big-endian four-byte ID, eight data
                // bytes and a checksum. Writing 5 bytes and then 9 splits the packet right after
                // the ID, and the pause lets the halves arrive separately.
                byte[] split = App.Can(0x7FF, "AB");
                client.GetStream().Write(split, 0, 5);
                Thread.Sleep(300);
                client.GetStream().Write(split, 5, 9);
                // Only two lines appear because the packet with the bad checksum is dropped.
                Assert.True(App.Until(() => app.Lines(list).Count == 2));
                // Data shorter than eight bytes is zero-padded in the packet, so AB shows as AB
                // followed by seven 00.
                Assert.Equal(new[] { "RX 00000123 11 22 33 44 55 66 77 88", "RX 000007FF AB 00 00 00 00 00 00 00" }, app.Lines(list));
                Assert.NotEqual(app.Ui(() => list.BackColor.ToArgb()), app.Ui(() => list.ForeColor.ToArgb()));
            }

            // A length too short to frame drops the connection; the next client is served.
            using (TcpClient bad = App.Connect(8725))
            {
                bad.GetStream().Write(new byte[] { 5, 1, 2, 3, 4 }, 0, 5);
                bad.GetStream().ReadTimeout = 5000;
                // A read of 0 bytes means the server closed the connection; the timeout turns a
                // connection left open into a failure instead of a hang.
                Assert.Equal(0, bad.GetStream().Read(new byte[1], 0, 1));
            }
            using (TcpClient next = App.Connect(8725))
            {
                App.Write(next, App.Can(0x5, "05"));
                Assert.True(App.Until(() => app.Lines(list).Contains("RX 00000005 05 00 00 00 00 00 00 00")));
            }
        }

        [Fact]
        public void ServerStopsWhileItsClientsAreSilent()
        {
            using (TcpClient can = App.Connect(8725))
            using (TcpClient gps = App.Connect(8726))
            {
                // Waits until the server has taken the CAN client, then leaves both clients
                // connected and silent for a moment.
                Assert.True(App.Until(() => App.Field<TcpClient>(Program.theServer, "canClient") != null));
                Thread.Sleep(300);
                Thread stop = new Thread(Program.theServer.Stop);
                stop.Start();
                // The result is taken before the clients close, so Stop has to return while they
                // are still connected; closing them and joining again only frees the thread.
                bool stopped = stop.Join(5000);
                can.Close();
                gps.Close();
                stop.Join();
                // The server is started again before the assert, so later tests find it running
                // even when this one fails.
                Program.theServer.Start();
                Assert.True(stopped);
            }
        }

        [Fact]
        public void PauseScrollClearAndMessageButtons()
        {
            ButtonEx pause = App.Field<ButtonEx>(can, "btnPlayPause");
            using (TcpClient client = App.Connect(8725))
            {
                app.Press(pause);
                Assert.Equal("Play", app.Ui(() => pause.Text));
                App.Write(client, App.Can(0x1, "01"));
                // The wait gives a paused console time to show the packet, had it been accepted.
                Thread.Sleep(800);
                Assert.Empty(app.Lines(list));
                app.Press(pause);
                Assert.Equal("Pause", app.Ui(() => pause.Text));
                App.Write(client, App.Can(0x2, "02"));
                Assert.True(App.Until(() => app.Lines(list).Count == 1));
                Assert.Equal(0, app.Ui(() => list.SelectedIndex));
            }

            ButtonEx scroll = App.Field<ButtonEx>(can, "btnScroll");
            app.Press(scroll);
            Assert.Equal("Scroll OFF", app.Ui(() => scroll.Text));
            app.Press(scroll);
            Assert.Equal("Scroll ON", app.Ui(() => scroll.Text));

            ButtonEx message = App.Field<ButtonEx>(can, "btnMessage");
            app.Press(message);
            // Showing the message panel shrinks the list to about 250 pixels, and hiding it
            // restores about 330.
            Assert.Equal("Hide MSG", app.Ui(() => message.Text));
            // The list box rounds its height down to whole rows, which Mono may apply a moment later.
            Assert.True(App.Until(() => app.Ui(() => list.Height >= 240 && list.Height <= 260)));
            app.Press(message);
            Assert.True(App.Until(() => app.Ui(() => list.Height >= 320 && list.Height <= 340)));

            app.Press(App.Field<ButtonEx>(can, "btnClear"));
            Assert.Empty(app.Lines(list));
        }
    }
}
