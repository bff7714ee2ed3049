/*
 * Stand-in for the field computer console and the package manager: it opens their read queues,
 * TmPmToFcQueue (console) and TmFcToPmQueue (package manager), and prints every message the
 * transport manager sends them (queue, number in hex, text). Each message number given on the
 * command line (hex as 0xAD0A, or decimal), and then each one typed on standard input, is sent to
 * the transport manager's queue PmFcToTmQueue. With --seconds N it stops after N seconds instead
 * of at the end of standard input.
 */
using System;
using System.MessagingCE;
using System.Text;
using System.Threading;

namespace FieldConsole
{
    static class Program
    {
        static void Main(string[] args)
        {
            bool created;
            int seconds = -1;
            P2PMessageQueue console = new P2PMessageQueue(true, "TmPmToFcQueue", 1024, 10, out created);
            P2PMessageQueue packageManager = new P2PMessageQueue(true, "TmFcToPmQueue", 1024, 10, out created);
            P2PMessageQueue transportManager = new P2PMessageQueue(false, "PmFcToTmQueue", 1024, 10, out created);
            console.DataOnQueueChanged += (s, e) => Print("console", console);
            packageManager.DataOnQueueChanged += (s, e) => Print("package manager", packageManager);

            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--seconds" && i + 1 < args.Length) seconds = int.Parse(args[++i]);
                else Send(transportManager, args[i]);
            }
            if (seconds >= 0)
            {
                Thread.Sleep(seconds * 1000);
            }
            else
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                    if (line.Trim().Length > 0) Send(transportManager, line.Trim());
                Thread.Sleep(1000);
            }
            console.Close();
            packageManager.Close();
            transportManager.Close();
        }

        /// <summary>A message is 1024 bytes: the number in four bytes, then the text, padded with zeros.</summary>
        static void Send(P2PMessageQueue queue, string number)
        {
            uint value;
            try
            {
                value = number.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                    ? Convert.ToUInt32(number.Substring(2), 16) : Convert.ToUInt32(number);
            }
            catch (FormatException)
            {
                Console.WriteLine("not a message number: " + number);
                return;
            }
            Message message = new Message();
            message.MessageBytes = new byte[1024];
            BitConverter.GetBytes(value).CopyTo(message.MessageBytes, 0);
            Console.WriteLine("sent 0x{0:X4}: {1}", value, queue.Send(message, 1000));
        }

        static void Print(string name, P2PMessageQueue queue)
        {
            lock (typeof(Program))
            {
                Message message = new Message();
                if (queue.Receive(message, 0) != ReadWriteResult.Success) return;
                byte[] bytes = message.MessageBytes;
                string text = bytes.Length > 4 ? Encoding.ASCII.GetString(bytes, 4, bytes.Length - 4).TrimEnd('\0') : "";
                Console.WriteLine("{0}: 0x{1:X4} {2}", name, BitConverter.ToUInt32(bytes, 0), text);
            }
        }
    }
}
