// Runs TransportManager.exe as its start script does: in a working folder holding its config,
// WirelessDNS.xml and mailbox folders under their literal Windows names, with the test as the
// console and package manager on the point-to-point queues.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.MessagingCE;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Tests
{
    class TransportManagerRun : IDisposable
    {
        /// <summary>
        /// Windows-style names, used under the run folder as single file names where backslash is
        /// not a path separator.
        /// </summary>
        public const string Wireless = @"c:\temp\Wireless\";
        public const string MailBox = @"c:\temp\MailBox\";
        /// <summary>
        /// Folder of the test assembly; the source config is found five levels above it.
        /// </summary>
        static readonly string bin = Path.GetDirectoryName(typeof(TransportManagerRun).Assembly.Location);

        /// <summary>
        /// Each run gets its own folder and broker names, so runs do not see each other's files or
        /// messages.
        /// </summary>
        public readonly string Folder = Broker.TempFolder();
        public readonly string Exchange = Broker.Name("transfer");
        public readonly string Monitoring = Broker.Name("monitoring");
        public readonly string Central = Broker.Name("central");
        /// <summary>
        /// The transport manager is inserted at index 0, which the TransportManager property reads;
        /// Dispose kills every entry.
        /// </summary>
        private readonly List<Process> processes = new List<Process>();
        /// <summary>
        /// These stay null until Start, which Dispose checks before closing them.
        /// </summary>
        private P2PMessageQueue console, packageManager, toTransportManager;
        public readonly List<uint> ConsoleMessages = new List<uint>();
        public readonly List<uint> PackageManagerMessages = new List<uint>();

        /// <summary>Lays out the working folder; the registration entry points at this port.</summary>
        public TransportManagerRun(int registrationPort, string deviceId = null, string debugMode = "false", string statusInterval = "300000", string partSize = "65536")
        {
            string config = File.ReadAllText(Path.Combine(bin, "..", "..", "..", "..", "..", "TransportManager",
                "CompactFrameworkTransportManager", "TransportManager.exe.config"));
            // Each Replace changes every occurrence of the quoted text: broker names, DebugMode,
            // the 300000 and 65536 defaults, and every "5000", which becomes "1000".
            config = config.Replace("\"DurableFileTransfer\"", "\"" + Exchange + "\"").Replace("\"Monitoring\"", "\"" + Monitoring + "\"")
                .Replace("\"Central\"", "\"" + Central + "\"").Replace("key=\"DebugMode\" value=\"false\"", "key=\"DebugMode\" value=\"" + debugMode + "\"")
                .Replace("\"300000\"", "\"" + statusInterval + "\"").Replace("\"65536\"", "\"" + partSize + "\"").Replace("\"5000\"", "\"1000\"");
            File.WriteAllText(Path.Combine(Folder, Wireless + "TransportManager.exe.config"), config);
            string sites = "";
            for (int i = 0; i < 10; i++)
            {
                string address = i == 2 ? "http://localhost:" + registrationPort + "/" : i == 9 ? "localhost" : "http://localhost/";
                sites += "<site><name>S" + i + "</name><address>" + address + "</address><status>T</status></site>";
            }
            File.WriteAllText(Path.Combine(Folder, Wireless + "WirelessDNS.xml"), "<WirelessDNSNames>" + sites + "</WirelessDNSNames>");
            // Without a device id no settings.xml is written here.
            if (deviceId != null)
                File.WriteAllText(Path.Combine(Folder, Wireless + "settings.xml"), "<settings><device-id>" + deviceId + "</device-id></settings>");
            foreach (string name in new[] { "Outbox", @"Outbox\Active", "Inbox", "Temp" })
                Directory.CreateDirectory(Path.Combine(Folder, MailBox + name));
            // "/temp/Wireless" is rooted, so this copy lands outside the run folder; the next line
            // puts a second copy at the literal name inside it.
            Directory.CreateDirectory("/temp/Wireless");
            File.Copy(Path.Combine(bin, "PackageUtility.exe"), "/temp/Wireless/PackageUtility.exe", true);
            File.Copy(Path.Combine(bin, "PackageUtility.exe"), Path.Combine(Folder, Wireless + "PackageUtility.exe"), true);
        }

        public string Literal(string literalName) { return Path.Combine(Folder, literalName); }

        /// <summary>Opens the console's queues, then starts the transport manager.</summary>
        public void Start()
        {
            // Set in this process too, so the queues opened below live in the same folder the
            // child process gets in Run.
            Environment.SetEnvironmentVariable("P2P_QUEUE_FOLDER", Path.Combine(Folder, "queues"));
            bool created;
            // The first two queues are read here and the third is written by Send; the 1024 size
            // matches Send's buffer.
            console = new P2PMessageQueue(true, "TmPmToFcQueue", 1024, 10, out created);
            packageManager = new P2PMessageQueue(true, "TmFcToPmQueue", 1024, 10, out created);
            toTransportManager = new P2PMessageQueue(false, "PmFcToTmQueue", 1024, 10, out created);
            // Each change notification takes at most one message, without waiting.
            console.DataOnQueueChanged += (s, e) => Take(console, ConsoleMessages);
            packageManager.DataOnQueueChanged += (s, e) => Take(packageManager, PackageManagerMessages);
            // Set a second before launch, so a settings.xml written right after launch still
            // counts as newer.
            DateTime started = DateTime.Now.AddSeconds(-1);
            Process transportManager = Run(Path.Combine(bin, "TransportManager.exe"), "", Folder);
            processes.Insert(0, transportManager);
            // The queue's read end opens before the form has loaded its settings, which it writes
            // back once loaded; messages are sent after that, as a console would.
            string settings = Literal(Wireless + "settings.xml");
            Assert.True(Broker.Until(() => File.Exists(settings) && File.GetLastWriteTime(settings) > started));
            System.Threading.Thread.Sleep(1500);
        }

        public Process TransportManager { get { return processes[0]; } }

        /// <summary>
        /// Runs the exe under mono with its path quoted, in the given working folder, with the same
        /// queue folder variable.
        /// </summary>
        public static Process Run(string exe, string arguments, string folder)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments);
            start.WorkingDirectory = folder;
            start.UseShellExecute = false;
            start.EnvironmentVariables["P2P_QUEUE_FOLDER"] = Path.Combine(folder, "queues");
            return Process.Start(start);
        }

        /// <summary>Starts the registration stand-in on a free port.</summary>
        public static Process RegistrationServer(out int port)
        {
            port = FreePort();
            Process server = Run(Path.Combine(bin, "RegistrationServer.exe"), port.ToString(), bin);
            // An out parameter cannot be captured by a lambda, so the wait polls a local copy.
            int p = port;
            // Waits until a TCP connect to the port succeeds, meaning the server is listening.
            Assert.True(Broker.Until(() => { try { new TcpClient("localhost", p).Close(); return true; } catch (SocketException) { return false; } }));
            return server;
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose a free loopback port, which is read and then released.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static void Take(P2PMessageQueue queue, List<uint> into)
        {
            Message message = new Message();
            if (queue.Receive(message, 0) == ReadWriteResult.Success)
                lock (into) into.Add(BitConverter.ToUInt32(message.MessageBytes, 0));
        }

        public void Send(uint number)
        {
            Message message = new Message();
            // The rest of the 1024-byte buffer stays zero; the send must succeed within 1000.
            message.MessageBytes = new byte[1024];
            BitConverter.GetBytes(number).CopyTo(message.MessageBytes, 0);
            Assert.Equal(ReadWriteResult.Success, toTransportManager.Send(message, 1000));
        }

        /// <summary>Waits until the console has received these messages, in this order, after any others.</summary>
        public bool ConsoleGets(params uint[] expected)
        {
            // Matches expected as a subsequence, advancing at each match, so other numbers may
            // come before or between. For example, [DA01, DA03, DA02, DA04] satisfies DA03, DA04.
            return Broker.Until(() =>
            {
                lock (ConsoleMessages)
                {
                    int at = 0;
                    foreach (uint number in ConsoleMessages)
                        if (at < expected.Length && number == expected[at]) at++;
                    return at == expected.Length;
                }
            }, 30000);
        }

        /// <summary>Whether xdotool finds a window of this name on the display: any, or only a mapped one.</summary>
        public static bool WindowFound(string name, bool onlyVisible)
        {
            // The ^ and $ anchors make the name match whole; xdotool exits with 0 only when it
            // finds a window.
            ProcessStartInfo start = new ProcessStartInfo("xdotool", "search " + (onlyVisible ? "--onlyvisible " : "") + "--name \"^" + name + "$\"");
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (Process search = Process.Start(start))
            {
                // Output is drained before waiting so a full pipe cannot block the search process.
                search.StandardOutput.ReadToEnd();
                search.WaitForExit();
                return search.ExitCode == 0;
            }
        }

        public string Settings() { return File.ReadAllText(Literal(Wireless + "settings.xml")); }
        public string Config() { return File.ReadAllText(Literal(Wireless + "TransportManager.exe.config")); }

        public void Dispose()
        {
            foreach (Process process in processes)
            {
                // HasExited or Kill can throw InvalidOperationException for a process that is
                // already gone; that is ignored so the other processes still get killed.
                try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { }
            }
            if (console != null) { console.Close(); packageManager.Close(); toTransportManager.Close(); }
        }
    }
}
