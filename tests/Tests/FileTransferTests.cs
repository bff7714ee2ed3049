using System;
using System.Collections.Generic;
using System.IO;
using SlingShot.HighAvailabilityMessaging.Services;
using SlingShot.HighAvailabilityMessaging.Services.FileTransfer;
using Xunit;

namespace Tests
{
    public class FileTransferTests
    {
        static FileListenerService Listener(string exchange, string queue, string temp, FileListenerService.OnFileReceivedDelegate received,
            FileListenerService.OnPartReceivedDelegate part = null, FileListenerService.OnConfigReceivedDelegate config = null)
        {
            return FileListenerServiceFactory.Create(Broker.Host, Broker.User, Broker.Password, Broker.Port, "/",
                exchange, queue, temp, 10, 1, 1000, received, part, null, null, null, config);
        }

        static FileSenderService Sender(string exchange, string queue, string temp, FileSenderService.OnFileSentDelegate sent)
        {
            return FileSenderServiceFactory.Create(Broker.Host, Broker.User, Broker.Password, Broker.Port, "/",
                exchange, queue, 1000, temp, 1, 1000, sent, null, null, null, null);
        }

        static string RandomFile(string folder, int size)
        {
            byte[] data = new byte[size];
            new Random(size).NextBytes(data);
            string path = Path.Combine(folder, "data.bin");
            File.WriteAllBytes(path, data);
            return path;
        }

        [Fact]
        public void FileOfSeveralPartsArrivesWithTheSameBytes()
        {
            string exchange = Broker.Name("ft"), listenerQueue = Broker.Name("dev"), temp = Broker.TempFolder();
            string source = RandomFile(temp, 2500);
            string received = null; int calls = 0; long sentSize = 0;
            FileListenerService listener = Listener(exchange, listenerQueue, temp, (s, id, name, path, replyTo, size) => { received = path; calls++; });
            FileSenderService sender = Sender(exchange, Broker.Name("central"), temp, (s, id, name, dest, size) => sentSize = size);
            listener.StartListening();
            sender.StartSending();
            try
            {
                sender.QueueFileForSend(source, new List<string> { listenerQueue });
                Assert.True(Broker.Until(() => received != null && sentSize != 0));
                Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(received));
                Assert.Equal(1, calls);
                Assert.Equal(2500, sentSize);
                // Once every offset is delivered the upload record no longer lists the transfer.
                Assert.Empty(ActiveUploadsOfFile.Load("data.bin", temp).ActiveUploads);
            }
            finally
            {
                sender.StopSending();
                listener.StopListening();
            }
        }

        [Fact]
        public void ResumeSendsOnlyTheOffsetsNotYetDelivered()
        {
            string exchange = Broker.Name("ft"), listenerQueue = Broker.Name("dev"), temp = Broker.TempFolder();
            string senderTemp = Broker.TempFolder();
            string source = RandomFile(senderTemp, 2500);
            Guid transferId = Guid.NewGuid();
            ActiveUploadsOfFile record = new ActiveUploadsOfFile();
            record.ActiveUploads.Add(transferId, new ActiveUpload(new List<int> { 0 }, listenerQueue));
            // The transfer was queued under a given name, which keeps its record.
            ActiveUploadsOfFile.Dump(record, "renamed.bin", senderTemp);
            // The listener already holds the part delivered before the interruption.
            byte[] firstPart = new byte[1000];
            Array.Copy(File.ReadAllBytes(source), firstPart, 1000);
            File.WriteAllBytes(Path.Combine(temp, transferId.ToString()), firstPart);

            List<int> offsets = new List<int>();
            string received = null, receivedName = null;
            FileListenerService listener = Listener(exchange, listenerQueue, temp, (s, id, name, path, replyTo, size) => { receivedName = name; received = path; },
                (s, part, replyTo) => { lock (offsets) offsets.Add(part.Offset); });
            FileSenderService sender = FileSenderServiceFactory.Create(Broker.Host, Broker.User, Broker.Password, Broker.Port, "/",
                exchange, Broker.Name("central"), 1000, senderTemp, 1, 1000, (s, id, name, dest, size) => { }, null, null, null, null);
            listener.StartListening();
            sender.StartSending();
            try
            {
                sender.ResumeSend(source, new List<string> { "someone-else" }, "renamed.bin");
                Assert.True(Broker.Until(() => received != null));
                Assert.Equal("renamed.bin", receivedName);
                Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(received));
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
            FileListenerService listenerB = Listener(exchange, nameB, tempB, (s, id, name, path, replyTo, size) => received = replyTo + ":" + name,
                null, (s, c) => config = c);
            FileTransferService a = FileServiceFactory.Create(Listener(exchange, nameA, tempA, (s, id, name, path, replyTo, size) => { }),
                Sender(exchange, nameA, tempA, (s, id, name, dest, size) => { }));
            FileTransferService b = FileServiceFactory.Create(listenerB, Sender(exchange, nameB, tempB, (s, id, name, dest, size) => { }));
            a.StartTransferring();
            b.StartTransferring();
            try
            {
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
            record.ActiveUploads.Add(id, new ActiveUpload(new List<int> { 0, 4096 }, "Central"));
            ActiveUploadsOfFile.Dump(record, "a.zip", temp);

            ActiveUploadsOfFile loaded = ActiveUploadsOfFile.Load("a.zip", temp);
            Assert.Equal(new List<int> { 0, 4096 }, loaded.ActiveUploads[id].DeliveredOffsets);
            Assert.Equal("Central", loaded.ActiveUploads[id].Destination);
            Assert.Empty(ActiveUploadsOfFile.Load("other.zip", temp).ActiveUploads);
        }
    }
}
