/*
 * Checks rules of the shared messaging pieces: how many times AutoConnection tries and whom it
 * tells of failures, agents that stop right after starting or fail to connect, how ConfigParser
 * types its settings, and how ActiveFiles moves transfers between states. Port 1 is used where no
 * broker should answer, and Broker.Port where the local broker must.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using SlingShot;
using SlingShot.HighAvailabilityMessaging.Agents;
using SlingShot.HighAvailabilityMessaging.MessagingTypes;
using SlingShot.HighAvailabilityMessaging.Services.Monitor;
using SlingShot.HighAvailabilityMessaging.Utilities;
using Xunit;

namespace Tests
{
    public class RuleTests
    {
        [Fact]
        public void AutoConnectionRetriesThenCallsTheErrorHandlerOrThrows()
        {
            int failures = 0, errors = 0, calls = 0;
            // Port 1 with the argument 2: the test expects three failed attempts, one
            // error-handler call and no model callback, and the connection not running afterwards.
            AutoConnection handled = ConnectionHelpers.CreateAutoConnection(Broker.Host, Broker.User, Broker.Password, 1, "/", 2, 0, s => errors++);
            handled.DisconnectHandler = s => failures++;
            handled.ModelCallbackHandler = (s, m) => calls++;
            handled.Utilize();
            Assert.Equal(3, failures);
            Assert.Equal(1, errors);
            Assert.Equal(0, calls);
            Assert.False(handled.Running);

            // No retries and no error handler, so the failure must escape Utilize.
            AutoConnection unhandled = ConnectionHelpers.CreateAutoConnection(Broker.Host, Broker.User, Broker.Password, 1, "/", 0, 0);
            unhandled.ModelCallbackHandler = (s, m) => calls++;
            Assert.ThrowsAny<Exception>(() => unhandled.Utilize());

            // An IOException from a live connection, such as a consumer queue closed with it, is retried and counted too.
            AutoConnection closing = ConnectionHelpers.CreateAutoConnection(Broker.Host, Broker.User, Broker.Password, Broker.Port, "/", 1, 0, s => errors++);
            // EndOfStreamException derives from IOException. The callback runs twice, and errors
            // goes from 1 to 2, so this connection calls its error handler once after its retry
            // also fails.
            closing.ModelCallbackHandler = (s, m) => { calls++; throw new EndOfStreamException("SharedQueue closed"); };
            // Run on a task with a 20 s limit, so a connection that never gives up fails the test
            // instead of hanging it.
            Assert.True(Task.Run(() => closing.Utilize()).Wait(20000));
            Assert.Equal(2, calls);
            Assert.Equal(2, errors);
        }

        [Fact]
        public void AgentsStopRightAfterStartingAndOutliveAFailedConnection()
        {
            // A stop that comes before the agent's thread has begun still ends it.
            PublishingAgent publisher = new PublishingAgent(ConnectionHelpers.CreateAutoConnection(Broker.Host, Broker.User, Broker.Password, Broker.Port, "/", 1, 1000), "x", "me");
            // Twenty start and stop pairs in quick succession must all finish within 30 s.
            Assert.True(Task.Run(() => { for (int i = 0; i < 20; i++) { publisher.StartPublishing(); publisher.StopPublishing(); } }).Wait(30000));

            // With no error handler, a connection that cannot be made is logged and ends the agent's
            // thread: nothing escapes the thread's method, which would end the process.
            PublishingAgent failingPublisher = new PublishingAgent(ConnectionHelpers.CreateAutoConnection(Broker.Host, Broker.User, Broker.Password, 1, "/", 0, 0), "x", "me");
            SubscriptionAgent failingSubscriber = new SubscriptionAgent(ConnectionHelpers.CreateAutoConnection(Broker.Host, Broker.User, Broker.Password, 1, "/", 0, 0), "q");
            // The private thread methods are called on the test thread. Reflection would wrap an
            // escaping exception in a TargetInvocationException, so simply returning is the check.
            typeof(PublishingAgent).GetMethod("Publish", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(failingPublisher, null);
            typeof(SubscriptionAgent).GetMethod("Subscribe", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(failingSubscriber, null);
        }

        [Fact]
        public void ConfigParserTypesItsSettingsAndNamesAMissingKey()
        {
            ConfigParser parser = new ConfigParser(new Dictionary<string, string>
            {
                { "BrokerHostPort", "5672" }, { "Destinations", "Central,dev2" }, { "ExchangeName", "x" }
            });
            // The port text becomes an int, and Destinations is split at the comma into two names.
            Assert.Equal(5672, parser.BrokerHostPort);
            Assert.Equal(new List<string> { "Central", "dev2" }, parser.Destinations);
            // MessageCheckInterval is absent but reads as 0, while the absent FilePartSize below
            // throws ConfigKeyNotFound with the key in its message.
            Assert.Equal(0, parser.MessageCheckInterval);
            ConfigKeyNotFound missing = Assert.Throws<ConfigKeyNotFound>(() => parser.FilePartSize);
            Assert.Contains("FilePartSize", missing.Message);
            // UpdateConfig replaces the value of an existing key.
            parser.UpdateConfig(new Dictionary<string, string> { { "ExchangeName", "y" } });
            Assert.Equal("y", parser.ExchangeName);
        }

        static FrameFileSentStatus Sent(Guid id, long size, long sent) { return new FrameFileSentStatus(id, "f", "Central", size, sent, "s"); }
        static FrameFileReceivedStatus Received(Guid id, long size, long got) { return new FrameFileReceivedStatus(id, "f", "dev", size, got, "r"); }

        [Fact]
        public void ActiveFilesMovesThroughTheTransferStatesAndCapsSizes()
        {
            ActiveFiles files = new ActiveFiles();
            Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid();

            // A first report of 800 of 1000 bytes leaves the transfer Sending.
            files.UpdateStatus(Sent(a, 1000, 800), "dev");
            Assert.Equal(FileStatus.Sending, files.GetActiveFiles()[0].Status);
            // 800 and 300 would make 1100 bytes of a 1000-byte file. The test expects SentSize
            // capped at 1000, status Sent and two reports counted.
            files.UpdateStatus(Sent(a, 1000, 300), "dev");
            FileTransferInfo infoA = files.GetActiveFiles()[0];
            Assert.Equal(1000, infoA.SentSize);
            Assert.Equal(FileStatus.Sent, infoA.Status);
            Assert.Equal(2, infoA.SentCount);

            files.UpdateStatus(Received(b, 1000, 400), "dev");
            // Receiving 400 bytes, then a sent-completed frame, gives SentAndReceiving.
            files.UpdateStatus(new FrameFileSentCompletedStatus(b, "f", "Central", 1000, "done"), "dev");
            files.UpdateStatus(Received(c, 1000, 600), "dev");
            // 600 and 500 received would make 1100; the test expects Completed with ReceivedSize
            // capped at 1000.
            files.UpdateStatus(Received(c, 1000, 500), "dev");
            foreach (FileTransferInfo info in files.GetActiveFiles())
            {
                if (info.TransferId == b) Assert.Equal(FileStatus.SentAndReceiving, info.Status);
                if (info.TransferId == c) { Assert.Equal(FileStatus.Completed, info.Status); Assert.Equal(1000, info.ReceivedSize); }
            }

            files.UpdateStatus(new FrameFileReceivedCompletedStatus(a, "f", "dev", 1000, "done"), "dev");
            // A cutoff a minute in the past clears nothing, so all three transfers remain.
            files.ClearCompletedFiles(DateTime.Now.AddMinutes(-1));
            Assert.Equal(3, files.GetActiveFiles().Length);
            // A cutoff one second ahead clears the completed a and c and leaves b, which is still
            // receiving.
            files.ClearCompletedFiles(DateTime.Now.AddSeconds(1));
            Assert.Single(files.GetActiveFiles());
            Assert.Equal(b, files.GetActiveFiles()[0].TransferId);

            files.UpdateStatus(new FrameFileReceivedCompletedStatus(b, "f", "dev", 1000, "done"), "dev");
            // With no argument, the completed b is cleared as well.
            files.ClearCompletedFiles();
            Assert.Empty(files.GetActiveFiles());
        }
    }
}
