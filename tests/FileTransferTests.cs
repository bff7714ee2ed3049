using System;
using System.Collections.Generic;
using System.IO;
using SlingShot.HighAvailabilityMessaging.Services;
using Xunit;

namespace Tests
{
    public class FileTransferTests
    {
        [Fact]
        public void FileOfSeveralPartsArrivesWithTheSameBytes()
        {
            string exchange = Broker.Name("ft"), listenerQueue = Broker.Name("dev"), temp = Broker.TempFolder();
            byte[] data = new byte[2500];
            new Random(1).NextBytes(data);
            string source = Path.Combine(temp, "data.bin");
            File.WriteAllBytes(source, data);

            string received = null; int calls = 0;
            FileListenerService listener = FileListenerServiceFactory.Create(Broker.Host, Broker.User, Broker.Password, Broker.Port, "/",
                exchange, listenerQueue, temp, 10, 1, 1000,
                (s, id, name, path, replyTo, size) => { received = path; calls++; }, null, null, null, null, null);
            FileSenderService sender = FileSenderServiceFactory.Create(Broker.Host, Broker.User, Broker.Password, Broker.Port, "/",
                exchange, Broker.Name("central"), 1000, temp, 1, 1000, (s, id, name, dest, size) => { }, null, null, null, null);
            listener.StartListening();
            sender.StartSending();
            try
            {
                sender.QueueFileForSend(source, new List<string> { listenerQueue });
                Assert.True(Broker.Until(() => received != null));
                Assert.Equal(data, File.ReadAllBytes(received));
                Assert.Equal(1, calls);
            }
            finally
            {
                sender.StopSending();
                listener.StopListening();
            }
        }
    }
}
