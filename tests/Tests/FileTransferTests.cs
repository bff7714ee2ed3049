/*
 * Runs the file sender and listener services against the local broker, with fresh exchange and
 * queue names for each test. One test checks that a file of many parts arrives byte for byte at
 * two destinations. Another checks that a resume sends only the offsets not yet delivered. The
 * combined transfer service is checked for carrying both a file and a config dictionary, and
 * ActiveUploadsOfFile for its Dump and Load round trip. Each test starts its services before its
 * checks and stops them in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using SlingShot.HighAvailabilityMessaging.Services;
using SlingShot.HighAvailabilityMessaging.Services.FileTransfer;
using Xunit;

namespace Tests
{
    public class FileTransferTests
    {
        /// <summary>
        /// Every listener gets the same fixed settings. Only the file handler is required; part and
        /// config handlers default to null.
        /// </summary>
        static FileListenerService Listener(string exchange, string queue, string temp, FileListenerService.OnFileReceivedDelegate received,
            FileListenerService.OnPartReceivedDelegate part = null, FileListenerService.OnConfigReceivedDelegate config = null)
        {
            return FileListenerServiceFactory.Create(Broker.Host, Broker.User, Broker.Password, Broker.Port, "/",
                exchange, queue, temp, 10, 1, 1000, received, part, null, null, null, config);
        }

        /// <summary>
        /// partSize defaults to 1000 bytes.
        /// </summary>
        static FileSenderService Sender(string exchange, string queue, string temp, FileSenderService.OnFileSentDelegate sent, int partSize = 1000)
        {
            return FileSenderServiceFactory.Create(Broker.Host, Broker.User, Broker.Password, Broker.Port, "/",
                exchange, queue, partSize, temp, 1, 1000, sent, null, null, null, null);
        }

        /// <summary>
        /// Seeding Random with the size gives the same bytes for the same size. The name is always
        /// data.bin, which receivers report and upload records are keyed by.
        /// </summary>
        static string RandomFile(string folder, int size)
        {
            byte[] data = new byte[size];
            new Random(size).NextBytes(data);
            string path = Path.Combine(folder, "data.bin");
            File.WriteAllBytes(path, data);
            return path;
        }

        [Fact]
        public void FileOfSeveralPartsArrivesWithTheSameBytesAtEachDestination()
        {
            string exchange = Broker.Name("ft"), queueA = Broker.Name("dev"), queueB = Broker.Name("dev"), temp = Broker.TempFolder();
            // 2,000,000 bytes at the part size of 10,000 given to this sender make 200 parts.
            string source = RandomFile(temp, 2000000);
            Dictionary<string, string> received = new Dictionary<string, string>();
            List<string> sent = new List<string>();
            // Both listeners share this handler, keyed by queue name. A second delivery to the
            // same queue would make Dictionary.Add throw.
            FileListenerService.OnFileReceivedDelegate receive = (s, id, name, path, replyTo, size) => { lock (received) received.Add(s.Subscription.QueueName, path); };
            FileListenerService listenerA = Listener(exchange, queueA, Broker.TempFolder(), receive);
            FileListenerService listenerB = Listener(exchange, queueB, Broker.TempFolder(), receive);
            // Each send is recorded as "destination:size", matched below against queueA +
            // ":2000000".
            FileSenderService sender = Sender(exchange, Broker.Name("central"), temp, (s, id, name, dest, size) => { lock (sent) sent.Add(dest + ":" + size); }, 10000);
            listenerA.StartListening();
            listenerB.StartListening();
            sender.StartSending();
            try
            {
                // Parts already delivered to the first destination are still sent to the second.
                sender.QueueFileForSend(source, new List<string> { queueA, queueB });
                // Both receipts and both send callbacks must arrive within 60 s.
                Assert.True(Broker.Until(() => { lock (received) lock (sent) return received.Count == 2 && sent.Count == 2; }, 60000));
                Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(received[queueA]));
                Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(received[queueB]));
                Assert.Contains(queueA + ":2000000", sent);
                Assert.Contains(queueB + ":2000000", sent);
                // Once every offset is delivered the upload record no longer lists the transfer.
                Assert.Empty(ActiveUploadsOfFile.Load("data.bin", temp).ActiveUploads);
            }
            finally
            {
                // Stopped in finally, so a failed assertion does not leave consumers on the
                // broker.
                sender.StopSending();
                listenerA.StopListening();
                listenerB.StopListening();
            }
        }

        [Fact]
        public void ResumeSendsOnlyTheOffsetsNotYetDelivered()
        {
            string exchange = Broker.Name("ft"), listenerQueue = Broker.Name("dev"), temp = Broker.TempFolder();
            // The sender gets its own temp folder, so its upload record and the listener's partial
            // file never share a folder.
            string senderTemp = Broker.TempFolder();
            // 2500 bytes at a part size of 1000 make parts at offsets 0, 1000 and 2000.
            string source = RandomFile(senderTemp, 2500);
            Guid transferId = Guid.NewGuid();
            ActiveUploadsOfFile record = new ActiveUploadsOfFile();
            // The record marks offset 0 as already delivered to listenerQueue under transferId.
            record.ActiveUploads.Add(transferId, new ActiveUpload(new List<int> { 0 }, listenerQueue));
            // The transfer was queued under a given name, which keeps its record.
            ActiveUploadsOfFile.Dump(record, "renamed.bin", senderTemp);
            // The listener already holds the part delivered before the interruption.
            byte[] firstPart = new byte[1000];
            Array.Copy(File.ReadAllBytes(source), firstPart, 1000);
            // The listener's temp folder holds the partial file named by the transfer ID.
            File.WriteAllBytes(Path.Combine(temp, transferId.ToString()), firstPart);

            List<int> offsets = new List<int>();
            string received = null, receivedName = null;
            // The part handler records each offset that arrives, so the test can see which parts
            // were sent.
            FileListenerService listener = Listener(exchange, listenerQueue, temp, (s, id, name, path, replyTo, size) => { receivedName = name; received = path; },
                (s, part, replyTo) => { lock (offsets) offsets.Add(part.Offset); });
            FileSenderService sender = FileSenderServiceFactory.Create(Broker.Host, Broker.User, Broker.Password, Broker.Port, "/",
                exchange, Broker.Name("central"), 1000, senderTemp, 1, 1000, (s, id, name, dest, size) => { }, null, null, null, null);
            listener.StartListening();
            sender.StartSending();
            try
            {
                // The destination list names a queue nobody listens on. The test expects delivery
                // to follow the stored record instead, and the file to carry the given name.
                sender.ResumeSend(source, new List<string> { "someone-else" }, "renamed.bin");
                Assert.True(Broker.Until(() => received != null));
                Assert.Equal("renamed.bin", receivedName);
                Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(received));
                // Only offsets 1000 and 2000 travel, yet the whole file matches, because the
                // stored first part is joined with them.
                lock (offsets) Assert.Equal(new List<int> { 1000, 2000 }, offsets);
            }
            finally
            {
                sender.StopSending();
                listener.StopListening();
            }
        }

        [Fact]
        public void TransferServiceCarriesFilesAndConfigBetweenTwoDevices()
        {
            string exchange = Broker.Name("ft"), nameA = Broker.Name("a"), nameB = Broker.Name("b");
            string tempA = Broker.TempFolder(), tempB = Broker.TempFolder();
            string source = RandomFile(tempA, 1500);
            string received = null; Dictionary<string, string> config = null;
            // replyTo and name are joined, so the assertion below checks both at once.
            FileListenerService listenerB = Listener(exchange, nameB, tempB, (s, id, name, path, replyTo, size) => received = replyTo + ":" + name,
                null, (s, c) => config = c);
            // A's sender uses A's own queue name, which the test expects B to see as replyTo.
            FileTransferService a = FileServiceFactory.Create(Listener(exchange, nameA, tempA, (s, id, name, path, replyTo, size) => { }),
                Sender(exchange, nameA, tempA, (s, id, name, dest, size) => { }));
            FileTransferService b = FileServiceFactory.Create(listenerB, Sender(exchange, nameB, tempB, (s, id, name, dest, size) => { }));
            a.StartTransferring();
            b.StartTransferring();
            try
            {
                // The file is sent first and the config second; the wait needs both.
                a.SendFile(source, new List<string> { nameB });
                a.SendConfig(new Dictionary<string, string> { { "MessageCheckInterval", "7" } }, new List<string> { nameB });
                Assert.True(Broker.Until(() => received != null && config != null));
                Assert.Equal(nameA + ":data.bin", received);
                Assert.Equal("7", config["MessageCheckInterval"]);
                // The listener applies the frame to its own subscription as well.
                Assert.Equal(7, listenerB.Subscription.MessageCheckInterval);
            }
            finally
            {
                // Stopping each service is expected to stop its listener and sender.
                a.StopTransferring();
                b.StopTransferring();
            }
        }

        [Fact]
        public void UploadRecordSurvivesDumpAndLoad()
        {
            string temp = Broker.TempFolder();
            Guid id = Guid.NewGuid();
            ActiveUploadsOfFile record = new ActiveUploadsOfFile();
            // Two delivered offsets to a single destination, enough to check that the list keeps
            // its order.
            record.ActiveUploads.Add(id, new ActiveUpload(new List<int> { 0, 4096 }, "Central"));
            ActiveUploadsOfFile.Dump(record, "a.zip", temp);

            ActiveUploadsOfFile loaded = ActiveUploadsOfFile.Load("a.zip", temp);
            Assert.Equal(new List<int> { 0, 4096 }, loaded.ActiveUploads[id].DeliveredOffsets);
            Assert.Equal("Central", loaded.ActiveUploads[id].Destination);
            // Loading a name that was never dumped gives an empty record, not null or an
            // exception.
            Assert.Empty(ActiveUploadsOfFile.Load("other.zip", temp).ActiveUploads);

            // A record that cannot be written, here for want of its folder, is given up after its retries.
            Task dump = Task.Run(() => ActiveUploadsOfFile.Dump(record, "a.zip", Path.Combine(temp, "missing")));
            // Dump retries before giving up, so it runs on a task. The wait handle is used, not
            // Wait, because Wait would throw for a faulted task.
            Assert.True(((IAsyncResult)dump).AsyncWaitHandle.WaitOne(20000));
            // Task.Exception is an AggregateException; the IOException from Dump is its inner
            // exception.
            Assert.IsAssignableFrom<IOException>(dump.Exception.InnerException);
        }
    }
}
