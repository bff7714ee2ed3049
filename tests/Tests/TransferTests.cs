/*
 * Drives the transport manager end to end over a real broker, with a Central object playing the
 * far side of each transfer. Each test lays out a working folder with TransportManagerRun, builds
 * a Central on that run's exchange and monitoring names, then starts the process. It then polls
 * for effects on both sides: files received or written, the history XML, console queue numbers and
 * monitor state. In every test Central is built before Start, so its listener and monitor are
 * already running when the device first sends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using SlingShot.HighAvailabilityMessaging.Services;
using SlingShot.HighAvailabilityMessaging.Services.FileTransfer;
using SlingShot.HighAvailabilityMessaging.Services.Monitor;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The transport manager's file transfer, started as its script starts it, with a library
    /// FileTransferService and MonitorService playing the central side.
    /// </summary>
    [Collection("TransportManager")]
    public class TransferTests
    {
        /// <summary>
        /// Outbox subfolder that holds uploads in progress, as a literal name under the run folder;
        /// the tests expect it to be empty once an upload completes.
        /// </summary>
        const string Active = TransportManagerRun.MailBox + @"Outbox\Active";

        /// <summary>
        /// Central side of a run: a FileTransferService joining a listener and a sender on the
        /// run's exchange and central name, plus a MonitorService. Received and Offsets are filled
        /// from service callbacks on other threads, so every read and write of them takes a lock.
        /// </summary>
        class Central : IDisposable
        {
            public readonly FileTransferService Transfer;
            public readonly MonitorService Monitor;
            /// <summary>
            /// Folder where the listener assembles incoming parts; the resume test places a partial
            /// file here, named by the upload id, to act as the part already held.
            /// </summary>
            public readonly string Temp = Broker.TempFolder();
            /// <summary>
            /// Keyed "replyTo:name", for example "DEV-U:pkg.zip"; a later file from the same sender
            /// with the same name replaces the earlier bytes.
            /// </summary>
            public readonly Dictionary<string, byte[]> Received = new Dictionary<string, byte[]>();
            /// <summary>
            /// Offset of each part the listener reports, in arrival order; with a part size of
            /// 1000, a 2500-byte file gives 0, 1000, 2000.
            /// </summary>
            public readonly List<int> Offsets = new List<int>();

            public Central(TransportManagerRun run)
            {
                Monitor = MonitorServiceFactory.Create(Broker.Host, Broker.User, Broker.Password, Broker.Port, run.Monitoring, run.Central + ".monitor", 1, 1000);
                Monitor.StartMonitoring();
                // The completion callback reads the finished file into Received at once.
                FileListenerService listener = FileListenerServiceFactory.Create(Broker.Host, Broker.User, Broker.Password, Broker.Port, "/",
                    run.Exchange, run.Central, Temp, 10, 1, 1000,
                    (s, id, name, path, replyTo, size) => { lock (Received) Received[replyTo + ":" + name] = File.ReadAllBytes(path); },
                    (s, part, replyTo) => { lock (Offsets) Offsets.Add(part.Offset); }, null, null, null, null);
                // The sender's completion callback does nothing; downloads are checked on the
                // device side instead.
                FileSenderService sender = FileSenderServiceFactory.Create(Broker.Host, Broker.User, Broker.Password, Broker.Port, "/",
                    run.Exchange, run.Central, 1000, Temp, 1, 1000, (s, id, name, dest, size) => { }, null, null, null, null);
                Transfer = FileServiceFactory.Create(listener, sender);
                Transfer.StartTransferring();
            }

            /// <summary>
            /// Polls Received through Broker.Until with a 30000 limit and returns its result, so
            /// callers assert on it.
            /// </summary>
            public bool Got(string key) { return Broker.Until(() => { lock (Received) return Received.ContainsKey(key); }, 30000); }

            /// <summary>
            /// The using blocks dispose Central before the run, so the central services stop while
            /// the transport manager process is still alive.
            /// </summary>
            public void Dispose()
            {
                Transfer.StopTransferring();
                Monitor.Subscription.StopSubscription();
            }
        }

        /// <summary>
        /// Builds a zip holding data.txt of 3000 'x' characters, plus manifest.txt with
        /// "PackageType=&lt;type&gt;" unless type is null. The history's fileType, for example
        /// "Prescription", is expected to come from that manifest.
        /// </summary>
        static string Package(string folder, string name, string type)
        {
            string path = Path.Combine(folder, name);
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                if (type != null)
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry("manifest.txt").Open()))
                        writer.Write("PackageType=" + type + "\n");
                using (StreamWriter writer = new StreamWriter(zip.CreateEntry("data.txt").Open()))
                    writer.Write(new string('x', 3000));
            }
            return path;
        }

        /// <summary>
        /// Returns "" while the history file does not exist yet, so callers' Contains checks just
        /// fail and keep polling.
        /// </summary>
        static string History(TransportManagerRun run)
        {
            string path = run.Literal(TransportManagerRun.Wireless + "fileTransferHistory.xml");
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        [Fact]
        public void UploadsTheOutboxAtStartAndOnOutboxFiles()
        {
            using (TransportManagerRun run = new TransportManagerRun(1, "DEV-U"))
            using (Central central = new Central(run))
            {
                string outbox = run.Literal(TransportManagerRun.MailBox + "Outbox");
                // The package is written before Start, so it must be picked up by the scan at
                // startup.
                byte[] package = File.ReadAllBytes(Package(outbox, "pkg.zip", "Prescription"));
                run.Start();
                Assert.True(central.Got("DEV-U:pkg.zip"));
                Assert.Equal(package, central.Received["DEV-U:pkg.zip"]);
                Assert.True(Broker.Until(() => History(run).Contains("<fileType>Prescription</fileType>")));
                Assert.Contains("<transferDirection>upload</transferDirection>", History(run));
                Assert.Empty(Directory.GetFiles(run.Literal(Active)));
                // These numbers must reach the console in this order, though other messages may
                // come between them.
                Assert.True(run.ConsoleGets(0xDA03, 0xDA04, 0xDA05));
                // The monitor sees the transfer reported by the device.
                Assert.True(Broker.Until(() => central.Monitor.GetActiveFiles().Any(f => f.FileName == "pkg.zip" && f.Reporter == "DEV-U" && f.Status == FileStatus.Sent)));

                // Written after startup, so it is sent only because of the queue message that
                // follows.
                File.WriteAllText(Path.Combine(outbox, "notes.txt"), "plain");
                run.Send(0xAD09);
                Assert.True(central.Got("DEV-U:notes.txt"));
                Assert.Equal(1, History(run).Split(new[] { "<file>" }, StringSplitOptions.None).Length - 1);
            }
        }

        [Fact]
        public void ResumesAFileLeftInTheActiveOutbox()
        {
            // With a part size of 1000, the 2500-byte file splits into parts at offsets 0, 1000
            // and 2000.
            using (TransportManagerRun run = new TransportManagerRun(1, "DEV-R", partSize: "1000"))
            using (Central central = new Central(run))
            {
                byte[] data = new byte[2500];
                new Random(7).NextBytes(data);
                File.WriteAllBytes(Path.Combine(run.Literal(Active), "big.bin"), data);
                // The upload record shows the first part delivered, and the central side holds it.
                Guid id = Guid.NewGuid();
                ActiveUploadsOfFile record = new ActiveUploadsOfFile();
                // The record marks part 0 as delivered to this run's central name under id; it is
                // dumped into the mailbox Temp folder, where the device finds it at start.
                record.ActiveUploads.Add(id, new ActiveUpload(new List<int> { 0 }, run.Central));
                ActiveUploadsOfFile.Dump(record, "big.bin", run.Literal(TransportManagerRun.MailBox + "Temp"));
                File.WriteAllBytes(Path.Combine(central.Temp, id.ToString()), data.Take(1000).ToArray());

                run.Start();
                Assert.True(central.Got("DEV-R:big.bin"));
                Assert.Equal(data, central.Received["DEV-R:big.bin"]);
                // Only offsets 1000 and 2000 arrive, which shows part 0 was not sent again; the
                // assembled bytes still equal all 2500.
                lock (central.Offsets) Assert.Equal(new List<int> { 1000, 2000 }, central.Offsets);
                Assert.True(Broker.Until(() => Directory.GetFiles(run.Literal(Active)).Length == 0));
            }
        }

        [Fact]
        public void DownloadsFilesAndAppliesConfigUpdates()
        {
            using (TransportManagerRun run = new TransportManagerRun(1, "DEV-D"))
            using (Central central = new Central(run))
            {
                string source = Broker.TempFolder();
                string inbox = run.Literal(TransportManagerRun.MailBox + "Inbox");
                // An older copy with the same name must be replaced by the download.
                File.WriteAllText(Path.Combine(inbox, "pkg.zip"), "older copy");
                byte[] package = File.ReadAllBytes(Package(source, "pkg.zip", "Firmware"));
                File.WriteAllText(Path.Combine(source, "features.ini"), "feature=1");
                run.Start();
                central.Transfer.SendFile(Path.Combine(source, "pkg.zip"), new List<string> { "DEV-D" });
                central.Transfer.SendFile(Path.Combine(source, "features.ini"), new List<string> { "DEV-D" });

                Assert.True(Broker.Until(() => File.Exists(run.Literal(TransportManagerRun.Wireless + "features.ini")), 30000));
                Assert.Equal("feature=1", File.ReadAllText(run.Literal(TransportManagerRun.Wireless + "features.ini")));
                Assert.True(Broker.Until(() => History(run).Contains("<fileType>Firmware</fileType>")));
                Assert.Equal(package, File.ReadAllBytes(Path.Combine(inbox, "pkg.zip")));
                // features.ini goes to the Wireless folder rather than the inbox, and it is kept
                // out of the history.
                Assert.False(File.Exists(Path.Combine(inbox, "features.ini")));
                Assert.Contains("<transferDirection>download</transferDirection>", History(run));
                Assert.DoesNotContain("features.ini", History(run));
                Assert.True(Broker.Until(() => { lock (run.PackageManagerMessages) return run.PackageManagerMessages.Contains(0xDE02); }));
                Assert.True(run.ConsoleGets(0xDA02, 0xDA04));
                Assert.True(Broker.Until(() => central.Monitor.GetAllConnections().Any(d => d.DeviceName == "DEV-D")
                    && central.Monitor.GetActiveFiles().Any(f => f.FileName == "pkg.zip" && f.Status == FileStatus.Completed)));

                // Only FilePartSize, a key the config already has, should be written; NotAKey must
                // not appear.
                central.Transfer.SendConfig(new Dictionary<string, string> { { "FilePartSize", "2000" }, { "NotAKey", "x" } }, new List<string> { "DEV-D" });
                Assert.True(Broker.Until(() => run.Config().Contains("key=\"FilePartSize\" value=\"2000\"")));
                Assert.DoesNotContain("NotAKey", run.Config());
            }
        }
    }
}
