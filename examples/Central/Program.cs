/*
 * Example: the central side of the file transfer. It watches the monitoring exchange with a
 * MonitorService, receives files sent to its own name with a FileTransferService, prints what it
 * sees, and reads commands on standard input:
 *   send PATH DEVICE          sends a file to a device
 *   config DEVICE KEY=VALUE   sends a config frame to a device
 * At the end of its input it waits until each file with bytes it sent is reported sent, then stops.
 * Options (defaults are the transport manager's shipped settings):
 *   --host localhost --port 5672 --user guest --password guest --vhost /
 *   --exchange DurableFileTransfer --monitoring Monitoring --name Central
 *   --inbox received --temp temp --partsize 65536
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using SlingShot.HighAvailabilityMessaging.Services;
using SlingShot.HighAvailabilityMessaging.Services.Monitor;

namespace Central
{
    static class Program
    {
        static Dictionary<string, string> options = new Dictionary<string, string>
        {
            { "host", "localhost" }, { "port", "5672" }, { "user", "guest" }, { "password", "guest" },
            { "vhost", "/" }, { "exchange", "DurableFileTransfer" }, { "monitoring", "Monitoring" },
            { "name", "Central" }, { "inbox", "received" }, { "temp", "temp" }, { "partsize", "65536" }
        };
        static int pending;

        static void Main(string[] args)
        {
            for (int i = 0; i + 1 < args.Length; i += 2)
                options[args[i].TrimStart('-')] = args[i + 1];
            string host = options["host"], user = options["user"], password = options["password"], vhost = options["vhost"];
            int port = int.Parse(options["port"]);
            string name = options["name"], inbox = Path.GetFullPath(options["inbox"]), temp = Path.GetFullPath(options["temp"]);
            Directory.CreateDirectory(inbox);
            Directory.CreateDirectory(temp);

            MonitorService monitor = MonitorServiceFactory.Create(host, user, password, port, options["monitoring"], name + ".monitor", 5, 5000);
            monitor.StartMonitoring();

            FileListenerService listener = FileListenerServiceFactory.Create(host, user, password, port, vhost, options["exchange"], name,
                temp, 500, 5, 5000, OnFileReceived, null, null, null, null, null);
            FileSenderService sender = FileSenderServiceFactory.Create(host, user, password, port, vhost, options["exchange"], name,
                int.Parse(options["partsize"]), temp, 5, 5000,
                (s, id, file, destination, size) =>
                {
                    Console.WriteLine("sent {0} to {1} ({2} bytes)", file, destination, size);
                    Interlocked.Decrement(ref pending);
                },
                null, null, null, null);
            FileTransferService transfer = FileServiceFactory.Create(listener, sender);
            transfer.StartTransferring();
            Console.WriteLine("{0} is listening on exchange {1}", name, options["exchange"]);

            new Thread(() => Report(monitor)) { IsBackground = true }.Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 3 && words[0] == "send")
                {
                    try
                    {
                        transfer.SendFile(words[1], new List<string> { words[2] });
                        // An empty file queues no part, so nothing reports it sent: it is not waited for.
                        if (new FileInfo(words[1]).Length > 0) Interlocked.Increment(ref pending);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("send failed: {0}", ex.Message);
                    }
                }
                else if (words.Length == 3 && words[0] == "config" && words[2].Contains("="))
                {
                    string[] pair = words[2].Split(new[] { '=' }, 2);
                    transfer.SendConfig(new Dictionary<string, string> { { pair[0], pair[1] } }, new List<string> { words[1] });
                    Console.WriteLine("config {0}={1} sent to {2}", pair[0], pair[1], words[1]);
                }
                else if (words.Length > 0)
                {
                    Console.WriteLine("commands: send PATH DEVICE | config DEVICE KEY=VALUE");
                }
            }
            // The sender sends what is queued only while it runs: wait until each send is reported sent
            // (a report may come before its send was counted; only the total at this point matters).
            while (pending > 0) Thread.Sleep(100);
            transfer.StopTransferring();
            monitor.Subscription.StopSubscription();
        }

        static void OnFileReceived(FileListenerService sender, Guid transferId, string fileName, string tempFilePath, string replyTo, long fileSize)
        {
            string target = Path.Combine(Path.GetFullPath(options["inbox"]), Path.GetFileName(fileName));
            if (File.Exists(target)) File.Delete(target);
            File.Move(tempFilePath, target);
            Console.WriteLine("received {0} from {1} ({2} bytes): {3}", fileName, replyTo, fileSize, target);
        }

        static void Report(MonitorService monitor)
        {
            while (true)
            {
                Thread.Sleep(5000);
                foreach (FileTransferInfo file in monitor.GetActiveFiles())
                    Console.WriteLine("monitor: file {0} {1} from {2}: {3}, sent {4}, received {5} of {6}",
                        file.FileName, file.TransferId, file.Reporter, file.Status, file.SentSize, file.ReceivedSize, file.FileSize);
                foreach (DeviceConnectionInfo device in monitor.GetAllConnections())
                    Console.WriteLine("monitor: device {0}, last seen {1}", device.DeviceName, device.LastUpdatedTime);
            }
        }
    }
}
