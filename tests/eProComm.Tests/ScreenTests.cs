/*
 * Tests the GPS console, the filters on the options screen, sending CAN frames and recording to
 * files, all through the shared running App. Packets reach the program on port 8725 for CAN and
 * 8726 for GPS, and frames the program sends come back to the test's own CAN client. Tap goes
 * through the X server so that keypads open and take typed values, while Press raises the events
 * directly. The constructor clears both filter sets and both consoles before each test, so line
 * counts start at zero.
 */
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Raven.Controls;
using Xunit;

namespace eProComm.Tests
{
    [Collection("eProComm")]
    public class ScreenTests
    {
        private readonly App app;
        private readonly OptionsControl options;

        public ScreenTests(App app)
        {
            this.app = app;
            options = app.Main.optionsControl;
            app.Press(App.Field<ButtonEx>(options, "btnCANClear"));
            app.Press(App.Field<ButtonEx>(options, "btnGPSClear"));
            app.Press(App.Field<ButtonEx>(app.Main.canControl, "btnClear"));
            app.Press(App.Field<ButtonEx>(app.Main.gpsControl, "btnClear"));
        }

        /// <summary>
        /// Presses a tab button of the main control, looked up by its field name.
        /// </summary>
        void Tab(string name) { app.Press(App.Field<ButtonEx>(app.Main, name)); }

        [Fact]
        public void GpsConsoleShowsSentencesUpperCasedAndTabsSwitchScreens()
        {
            GPSControl gps = app.Main.gpsControl;
            ListBox list = App.Field<ListBox>(gps, "listBoxGPS");
            Tab("btnGPS");
            Assert.True(app.Ui(() => gps.Visible && !app.Main.canControl.Visible && !options.Visible));
            // The button of the selected tab turns black.
            Assert.Equal(System.Drawing.Color.Black, app.Ui(() => App.Field<ButtonEx>(app.Main, "btnGPS").BackColor));
            using (TcpClient client = App.Connect(8726))
            {
                // App.Gps frames each sentence as a length byte, equal to the text length plus
                // one, followed by the ASCII text.
                App.Write(client, App.Gps("$gpgga,1"), App.Gps("$gprmc,2"));
                Assert.True(App.Until(() => app.Lines(list).Count == 2));
                // Sentences are shown upper-cased: $gpgga,1 becomes $GPGGA,1.
                Assert.Equal(new[] { "$GPGGA,1", "$GPRMC,2" }, app.Lines(list));
                Assert.NotEqual(app.Ui(() => list.BackColor.ToArgb()), app.Ui(() => list.ForeColor.ToArgb()));

                ButtonEx pause = App.Field<ButtonEx>(gps, "btnPlayPause");
                app.Press(pause);
                Assert.Equal("Play", app.Ui(() => pause.Text));
                App.Write(client, App.Gps("dropped"));
                // The wait gives a paused console time to show the sentence, had it been accepted.
                Thread.Sleep(800);
                Assert.Equal(2, app.Lines(list).Count);
                app.Press(pause);
                ButtonEx scroll = App.Field<ButtonEx>(gps, "btnScroll");
                app.Press(scroll);
                Assert.Equal("Scroll OFF", app.Ui(() => scroll.Text));
                app.Press(scroll);
                app.Press(App.Field<ButtonEx>(gps, "btnClear"));
                Assert.Empty(app.Lines(list));

                // A zero length cannot be framed: the connection is dropped.
                client.GetStream().Write(new byte[] { 0 }, 0, 1);
                client.GetStream().ReadTimeout = 5000;
                // A read of 0 bytes means the server closed the connection.
                Assert.Equal(0, client.GetStream().Read(new byte[1], 0, 1));
            }
            Tab("btnOptions");
            Assert.True(app.Ui(() => options.Visible && !gps.Visible));
            Tab("btnCAN");
            Assert.True(app.Ui(() => app.Main.canControl.Visible && !options.Visible));
        }

        [Fact]
        public void OptionFiltersApplyToBothConsoles()
        {
            ListBox canList = app.Main.canControl.listBoxCAN;
            Tab("btnOptions");
            // A value typed on the keypad from a tap on its box; the next tap acts where it lands.
            app.Tap(options.txtCAN1);
            // Type taps Clear first, so the box holds only the new value.
            app.Type("123");
            app.Tap(options.btnCAN1);
            // Starting from Off, the first tap on the rule button selects ID Match.
            Assert.True(App.Until(() => app.Ui(() => options.btnCAN1.Text) == "ID Match"));
            app.Tap(App.Field<ButtonEx>(app.Main, "btnCAN"));
            Assert.True(App.Until(() => app.Ui(() => app.Main.canControl.Visible)));
            using (TcpClient can = App.Connect(8725))
            {
                App.Write(can, App.Can(0x123, "AA"), App.Can(0x456, "BB"));
                // Only ID 0x123 passes the match.
                Assert.True(App.Until(() => app.Lines(canList).Count == 1));
                Assert.StartsWith("RX 00000123", app.Lines(canList)[0]);

                // Pressing again sets ID Ignore, so 0x123 is now dropped and 0x456 shows as the
                // second line.
                app.Press(options.btnCAN1);
                Assert.Equal("ID Ignore", app.Ui(() => options.btnCAN1.Text));
                App.Write(can, App.Can(0x123, "AA"), App.Can(0x456, "BB"));
                Assert.True(App.Until(() => app.Lines(canList).Count == 2));
                Assert.StartsWith("RX 00000456", app.Lines(canList)[1]);

                // A Data value of two bytes, typed as the keypad gives it, without spaces.
                Tab("btnOptions");
                app.Tap(options.txtCAN1);
                app.Type("11CC");
                app.Tap(options.btnCAN1);
                Assert.True(App.Until(() => app.Ui(() => options.btnCAN1.Text) == "Data"));
                Tab("btnCAN");
                // A Data rule on 11CC shows 0011CC from 0x456 but drops CC11 from 0x123, which has
                // the same bytes in the reverse order.
                App.Write(can, App.Can(0x123, "CC11"), App.Can(0x456, "0011CC"));
                Assert.True(App.Until(() => app.Lines(canList).Count == 3));
                Assert.StartsWith("RX 00000456 00 11 CC", app.Lines(canList)[2]);

                // An ID the ignore rule drops stays hidden when its data matches.
                Tab("btnOptions");
                app.Tap(options.txtCAN2);
                app.Type("456");
                // The second tap moves the rule past ID Match to ID Ignore.
                app.Tap(options.btnCAN2);
                app.Tap(options.btnCAN2);
                Assert.True(App.Until(() => app.Ui(() => options.btnCAN2.Text) == "ID Ignore"));
                Tab("btnCAN");
                // 0x456 carries matching data but is hidden by the ID Ignore rule in the second
                // box, while 0x789 shows.
                App.Write(can, App.Can(0x456, "0011CC"), App.Can(0x789, "11CC"));
                Assert.True(App.Until(() => app.Lines(canList).Count >= 4));
                // The pause lets any packet that wrongly passes arrive before the count is checked
                // again.
                Thread.Sleep(500);
                Assert.Equal(4, app.Lines(canList).Count);
                Assert.StartsWith("RX 00000789 11 CC", app.Lines(canList)[3]);

                // A fourth press brings the rule back to Off and empties the stored data values.
                app.Press(options.btnCAN1);
                Assert.Equal("Off", app.Ui(() => options.btnCAN1.Text));
                Assert.Empty(options.canDataList);
            }

            ListBox gpsList = App.Field<ListBox>(app.Main.gpsControl, "listBoxGPS");
            Tab("btnOptions");
            app.Tap(options.txtGPS1);
            // The GPS filters are typed in upper case yet still catch the lower-case sentences
            // sent below; the first box becomes a Match rule and the second, tapped twice, an
            // Ignore rule.
            app.Type("GGA");
            app.Tap(options.txtGPS2);
            app.Type("$GPGGA,9");
            app.Tap(options.btnGPS1);
            app.Tap(options.btnGPS2);
            app.Tap(options.btnGPS2);
            Assert.True(App.Until(() => app.Ui(() => options.btnGPS2.Text) == "Ignore"));
            Assert.Equal("Match", app.Ui(() => options.btnGPS1.Text));
            app.Tap(App.Field<ButtonEx>(app.Main, "btnGPS"));
            Assert.True(App.Until(() => app.Ui(() => app.Main.gpsControl.Visible)));
            using (TcpClient gps = App.Connect(8726))
            {
                // The ignore list wins over a match.
                App.Write(gps, App.Gps("$gpgga,1"), App.Gps("$gprmc,2"), App.Gps("$gpgga,9"));
                // $gpgga,1 matches GGA and shows, $gprmc,2 fails the match, and $gpgga,9 matches
                // but is on the ignore list.
                Assert.True(App.Until(() => app.Lines(gpsList).Count == 1));
                Thread.Sleep(500);
                Assert.Equal(new[] { "$GPGGA,1" }, app.Lines(gpsList));

                app.Press(App.Field<ButtonEx>(options, "btnGPSClear"));
                // Clearing empties the GPS boxes and turns the rules off, so the next sentence
                // passes.
                Assert.Equal("", app.Ui(() => options.txtGPS1.Text));
                Assert.Equal("Off", app.Ui(() => options.btnGPS2.Text));
                App.Write(gps, App.Gps("$gprmc,3"));
                Assert.True(App.Until(() => app.Lines(gpsList).Count == 2));
            }
            Tab("btnCAN");
        }

        [Fact]
        public void SendOnceAndRepeatUntilStop()
        {
            CANControl can = app.Main.canControl;
            ButtonEx message = App.Field<ButtonEx>(can, "btnMessage");
            Tab("btnCAN");
            app.Tap(message);
            Assert.True(App.Until(() => app.Ui(() => message.Text) == "Hide MSG"));
            using (TcpClient client = App.Connect(8725))
            {
                NetworkStream stream = client.GetStream();
                stream.ReadTimeout = 5000;
                // The server takes the connection on its next poll.
                Assert.True(App.Until(() => App.Field<TcpClient>(Program.theServer, "canClient") != null));
                // Typed on the keypad from taps on the boxes; each next tap acts where it lands.
                app.Tap(can.txtAddress);
                app.Type("1AB");
                app.Tap(can.txtMessage);
                app.Type("1122");
                app.Tap(can.btnSend);
                byte[] frame = new byte[14];
                int got = 0;
                while (got < 14) got += stream.Read(frame, got, 14 - got);
                // The two message bytes are right-aligned in the eight data bytes: 1122 goes out
                // as six zero bytes then 11 22, framed the way App.Can frames received packets.
                Assert.Equal(App.Can(0x1AB, "0000000000001122"), frame);
                Assert.True(App.Until(() => app.Lines(can.listBoxCAN).Contains("TX 000001AB 00 00 00 00 00 00 11 22")));

                app.Tap(can.txtRepeat);
                // The repeat takes digits only.
                Assert.Null(app.Key("A"));
                // With a repeat value, Send starts repeating and turns into Stop, and the address
                // box stays locked while it runs.
                app.Type("50");
                app.Tap(can.btnSend);
                Assert.True(App.Until(() => app.Ui(() => can.btnSend.Text) == "Stop"));
                Assert.False(app.Ui(() => can.txtAddress.Enabled));
                got = 0;
                byte[] frames = new byte[14 * 3];
                while (got < frames.Length) got += stream.Read(frames, got, frames.Length - got);
                app.Press(can.btnSend);
                Assert.Equal("Send", app.Ui(() => can.btnSend.Text));
                Assert.True(app.Ui(() => can.txtAddress.Enabled));
                // Frames already on the way are drained, then a second wait checks that nothing
                // more arrives after Stop.
                Thread.Sleep(300);
                while (client.Available > 0) stream.Read(new byte[client.Available], 0, client.Available);
                Thread.Sleep(300);
                Assert.Equal(0, client.Available);

                // Text that is not hex sends nothing.
                app.Ui(() => { can.txtAddress.Text = "XYZ"; can.txtRepeat.Text = ""; });
                app.Press(can.btnSend);
                Thread.Sleep(300);
                Assert.Equal(0, client.Available);
            }
            // Once the client is closed, the server drops it and WriteCanMessage reports failure.
            Assert.True(App.Until(() => App.Field<TcpClient>(Program.theServer, "canClient") == null));
            Assert.False(Program.theServer.WriteCanMessage(1, new byte[8]));
            app.Tap(message);
            Assert.True(App.Until(() => app.Ui(() => message.Text) == "Show MSG"));
        }

        [Fact]
        public void RecordingNeedsTheFolderAndWritesTheLines()
        {
            Tab("btnCAN");
            ButtonEx file = App.Field<ButtonEx>(app.Main, "btnFile");
            // The recording folder lies under the App's folder, which App made the current
            // directory.
            string folder = Path.Combine(app.Folder, "Hard Disk", "IntellislopeOutput");
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            // PressLater is needed because the button opens a modal message box, which would block
            // a direct Press.
            app.PressLater(file);
            Assert.True(app.CloseMessage("Insert USB Flash Drive"));
            // Without the folder, no CAN writer is opened.
            Assert.Null(Program.theServer.canWriter);

            Directory.CreateDirectory(folder);
            app.PressLater(file);
            Assert.True(app.CloseMessage("Recording CAN Output"));
            using (TcpClient client = App.Connect(8725))
            {
                App.Write(client, App.Can(0x321, "01"));
                Assert.True(App.Until(() => app.Lines(app.Main.canControl.listBoxCAN).Count == 1));
            }
            app.PressLater(file);
            Assert.True(app.CloseMessage("Stopped Recording CAN Output"));
            // Each recorded line ends with a newline.
            Assert.Equal("RX 00000321 01 00 00 00 00 00 00 00\n", File.ReadAllText(Path.Combine(folder, "CANoutput.txt")));

            Tab("btnGPS");
            // On the GPS screen the same button records the GPS console instead.
            app.PressLater(file);
            Assert.True(app.CloseMessage("Recording GPS Output"));
            using (TcpClient client = App.Connect(8726))
            {
                App.Write(client, App.Gps("$gpgll"));
                Assert.True(App.Until(() => app.Lines(App.Field<ListBox>(app.Main.gpsControl, "listBoxGPS")).Count == 1));
            }
            app.PressLater(file);
            Assert.True(app.CloseMessage("Stopped Recording GPS Output"));
            // The recorded sentence is upper-cased like its console line.
            Assert.Equal("$GPGLL\n", File.ReadAllText(Path.Combine(folder, "GPSoutput.txt")));
            Tab("btnCAN");
        }
    }
}
