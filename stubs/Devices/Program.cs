/*
 * Stand-in for the devices that feed eProComm: the CAN gateway (port 8725) and the GPS receiver
 * (port 8726). It connects to both and sends each packet given to it, as arguments or one per line
 * on standard input:
 *   can ID DATA      e.g. "can 123 1122334455667788" (hex, DATA up to 8 bytes)
 *   gps TEXT         e.g. "gps $GPGGA,123519,4807.038,N"
 * framed as eProComm's SocketServer reads them: a CAN packet is 14 bytes (length 14, the ID most
 * significant byte first, 8 data bytes, then a checksum of 3 plus all earlier bytes, modulo 256);
 * a GPS packet is a length byte (1 + text length) followed by the text. Every CAN packet eProComm
 * sends back is printed decoded. Option: --host NAME (default localhost).
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Devices
{
    static class Program
    {
        static void Main(string[] args)
        {
            string host = "localhost";
            List<string> commands = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--host" && i + 1 < args.Length) host = args[++i];
                else commands.Add(args[i]);
            }
            TcpClient can = new TcpClient(host, 8725);
            TcpClient gps = new TcpClient(host, 8726);
            Thread reader = new Thread(() => ReadCan(can.GetStream()));
            reader.IsBackground = true;
            reader.Start();

            // Arguments form one command each when they start with "can" or "gps".
            string pending = null;
            foreach (string word in commands)
            {
                if (word == "can" || word == "gps")
                {
                    if (pending != null) Send(pending, can, gps);
                    pending = word;
                }
                else pending = pending + " " + word;
            }
            if (pending != null) Send(pending, can, gps);

            string line;
            while ((line = Console.ReadLine()) != null)
                Send(line, can, gps);
            Thread.Sleep(500);
            can.Close();
            gps.Close();
        }

        static void Send(string line, TcpClient can, TcpClient gps)
        {
            string[] words = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                if (words.Length >= 2 && words[0] == "can")
                {
                    byte[] packet = CanPacket(Convert.ToUInt32(words[1], 16), words.Length > 2 ? words[2].Replace(" ", "") : "");
                    can.GetStream().Write(packet, 0, packet.Length);
                }
                else if (words.Length >= 2 && words[0] == "gps")
                {
                    byte[] text = Encoding.UTF8.GetBytes(line.Trim().Substring(4));
                    byte[] packet = new byte[text.Length + 1];
                    packet[0] = (byte)packet.Length;
                    text.CopyTo(packet, 1);
                    gps.GetStream().Write(packet, 0, packet.Length);
                }
                else if (words.Length > 0)
                {
                    Console.WriteLine("commands: can ID DATA | gps TEXT");
                }
            }
            catch (FormatException)
            {
                Console.WriteLine("not hex: " + line);
            }
        }

        static byte[] CanPacket(uint id, string hexData)
        {
            byte[] packet = new byte[14];
            packet[0] = 14;
            packet[1] = (byte)(id >> 24);
            packet[2] = (byte)(id >> 16);
            packet[3] = (byte)(id >> 8);
            packet[4] = (byte)id;
            for (int i = 0; i < 8 && 2 * i + 1 < hexData.Length; i++)
                packet[5 + i] = Convert.ToByte(hexData.Substring(2 * i, 2), 16);
            byte checksum = 3;
            for (int i = 0; i < 13; i++) checksum += packet[i];
            packet[13] = checksum;
            return packet;
        }

        static void ReadCan(NetworkStream stream)
        {
            try
            {
                ReadCanPackets(stream);
            }
            catch (Exception)
            {
                // The connection closed or the program is ending.
            }
        }

        static void ReadCanPackets(NetworkStream stream)
        {
            byte[] packet = new byte[14];
            while (true)
            {
                int got = 0;
                while (got < 14)
                {
                    int n = stream.Read(packet, got, 14 - got);
                    if (n == 0) return;
                    got += n;
                }
                uint id = ((uint)packet[1] << 24) | ((uint)packet[2] << 16) | ((uint)packet[3] << 8) | packet[4];
                byte checksum = 3;
                for (int i = 0; i < 13; i++) checksum += packet[i];
                Console.WriteLine("from eProComm: ID {0:X8} DATA {1}{2}", id, BitConverter.ToString(packet, 5, 8).Replace("-", " "),
                    checksum == packet[13] ? "" : " (bad checksum)");
            }
        }
    }
}
