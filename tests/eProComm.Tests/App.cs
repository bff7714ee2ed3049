// Runs eProComm as its Program starts it, on a thread of its own, and drives its controls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using eProComm;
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
