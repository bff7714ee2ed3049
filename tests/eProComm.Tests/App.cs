// Runs eProComm as its Program starts it, on a thread of its own, and drives its controls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using eProComm;
using Raven.Controls;
using Xunit;

namespace eProComm.Tests
{
    public class App : IDisposable
    {
        private readonly Thread thread;
        public readonly string Folder;

        public App()
        {
            Folder = Path.Combine(Path.GetTempPath(), "eprocomm-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Folder);
            Directory.SetCurrentDirectory(Folder);
            MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            thread = new Thread(() => main.Invoke(null, null));
            thread.IsBackground = true;
            thread.Start();
            Assert.True(Until(() => Program.theMainForm != null && Program.theMainForm.IsHandleCreated && Program.theMainForm.Visible));
        }

        public void Dispose()
        {
            Ui(() => Program.theMainForm.Close());
            thread.Join(10000);
        }

        public MainControl Main { get { return Program.theMainForm.mainControl; } }

        public void Ui(Action action) { Program.theMainForm.Invoke(action); }

        public T Ui<T>(Func<T> function) { return (T)Program.theMainForm.Invoke(function); }

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);
        }

        /// <summary>Raises what a tap raises: MouseUp, then Click.</summary>
        public void Press(Control control)
        {
            Ui(() => Raise(control));
        }

        /// <summary>Presses without waiting, for buttons that open a modal message box.</summary>
        public void PressLater(Control control)
        {
            Program.theMainForm.BeginInvoke((Action)(() => Raise(control)));
        }

        static void Raise(Control control)
        {
            MethodInfo up = typeof(Control).GetMethod("OnMouseUp", BindingFlags.Instance | BindingFlags.NonPublic);
            MethodInfo click = typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic);
            up.Invoke(control, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 1, 1, 0) });
            click.Invoke(control, new object[] { EventArgs.Empty });
        }

        /// <summary>
        /// Taps as the touch screen does, through the X server: the pointer moves over the control and
        /// xdotool sends the press and release to the control's own X window, so that another
        /// program's window lying on top does not take the tap.
        /// </summary>
        public void Tap(Control control)
        {
            Point center = Ui(() => control.PointToScreen(new Point(control.Width / 2, control.Height / 2)));
            ProcessStartInfo start = new ProcessStartInfo("xdotool", string.Format("mousemove {0} {1} click --window {2} 1",
                center.X, center.Y, Ui(() => control.Handle)));
            start.UseShellExecute = false;
            using (Process xdotool = Process.Start(start)) xdotool.WaitForExit();
        }

        /// <summary>The key of this text on the open keypad, or null when the pad has none.</summary>
        public Button Key(string text)
        {
            List<Button> keys = null;
            // The pad lays out its keys, beside its four command buttons, once it is shown.
            Assert.True(Until(() => (keys = Ui(() => Application.OpenForms.OfType<KeyPad>().SelectMany(pad => pad.Controls.Cast<Control>()
                .SelectMany(c => c is Button ? new[] { c } : c.Controls.Cast<Control>())).OfType<Button>().ToList())).Count > 4));
            return keys.FirstOrDefault(key => key.Text == text);
        }

        /// <summary>Types on the open keypad by tapping Clear, the keys and OK, and waits until it closes.</summary>
        public void Type(string text)
        {
            Tap(Key("Clear"));
            foreach (char c in text) Tap(Key(c.ToString()));
            Tap(Key("OK"));
            Assert.True(Until(() => Ui(() => !Application.OpenForms.OfType<KeyPad>().Any())));
        }

        /// <summary>Waits for a message box with this caption and closes it.</summary>
        public bool CloseMessage(string caption)
        {
            Form box = null;
            bool found = Until(() => (box = Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == caption))) != null);
            if (found) box.Invoke((Action)(() => box.Close()));
            return found;
        }

        public List<string> Lines(ListBox list)
        {
            return Ui(() => list.Items.Cast<string>().ToList());
        }

        public static bool Until(Func<bool> condition, int milliseconds = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < end)
            {
                if (condition()) return true;
                Thread.Sleep(50);
            }
            return condition();
        }

        public static TcpClient Connect(int port)
        {
            TcpClient client = null;
            Assert.True(Until(() => { try { client = new TcpClient("localhost", port); return true; } catch (SocketException) { return false; } }));
            return client;
        }

        /// <summary>A CAN packet as the gateway frames it; a wrong checksum when asked.</summary>
        public static byte[] Can(uint id, string hexData, bool badChecksum = false)
        {
            byte[] packet = new byte[14];
            packet[0] = 14;
            packet[1] = (byte)(id >> 24); packet[2] = (byte)(id >> 16); packet[3] = (byte)(id >> 8); packet[4] = (byte)id;
            for (int i = 0; i < hexData.Length / 2; i++) packet[5 + i] = Convert.ToByte(hexData.Substring(2 * i, 2), 16);
            byte checksum = 3;
            for (int i = 0; i < 13; i++) checksum += packet[i];
            packet[13] = (byte)(badChecksum ? checksum + 1 : checksum);
            return packet;
        }

        public static byte[] Gps(string text)
        {
            byte[] packet = new byte[text.Length + 1];
            packet[0] = (byte)packet.Length;
            System.Text.Encoding.ASCII.GetBytes(text).CopyTo(packet, 1);
            return packet;
        }

        public static void Write(TcpClient client, params byte[][] packets)
        {
            byte[] all = packets.SelectMany(p => p).ToArray();
            client.GetStream().Write(all, 0, all.Length);
        }
    }

    [CollectionDefinition("eProComm")]
    public class AppCollection : ICollectionFixture<App> { }
}
