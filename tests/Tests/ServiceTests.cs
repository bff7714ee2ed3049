/*
 * Runs the messaging services against the local broker, each on fresh exchange and queue names.
 * Subscriber declares an exchange and a queue and subscribes to it, so a probe can watch what each
 * service publishes. The tests check that subscriptions build only the library's frame types, that
 * the reporter publishes status frames, and that the monitor tracks transfers and heartbeats.
 * Others check that the status listener dispatches each status kind, that the echo service echoes
 * everything except echoes, and that a timestamp returns through an echo service. Every test stops
 * its agents in finally so consumers do not stay on the broker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SlingShot;
using SlingShot.HighAvailabilityMessaging.Agents;
using SlingShot.HighAvailabilityMessaging.MessagingTypes;
using SlingShot.HighAvailabilityMessaging.Services;
using SlingShot.HighAvailabilityMessaging.Services.Monitor;
using SlingShot.HighAvailabilityMessaging.Utilities;
using Xunit;

namespace Tests
{
    /// <summary>
    /// In the transport manager tests' collection: the timestamp test runs a message loop in this process, as
    /// DebugWindowTests does, and a loop started while the other one ends never ticks.
    /// </summary>
    [Collection("TransportManager")]
    public class ServiceTests
    {
        /// <summary>
        /// The same connection settings serve every agent and helper in these tests.
        /// </summary>
        static AutoConnection Connection()
        {
            return ConnectionHelpers.CreateAutoConnection(Broker.Host, Broker.User, Broker.Password, Broker.Port, "/", 1, 1000);
        }

        /// <summary>Declares a fanout exchange with a queue and subscribes to that queue.</summary>
        static SubscriptionAgent Subscriber(string exchange, string queue, SubscriptionAgent.OnFrameReceivedDelegate received)
        {
            // The declaring and the subscribing share one connection.
            AutoConnection connection = Connection();
            // Declaring before subscribing binds the queue ahead of any publish; a fanout exchange
            // drops frames that reach it while no queue is bound.
            new MonitorServiceMQRequisites(connection, exchange, queue).Declare();
            SubscriptionAgent agent = new SubscriptionAgent(connection, queue);
            agent.FrameReceivedHandler = received;
            agent.StartSubscription();
            return agent;
        }

        static ReporterService Reporter(string exchange, string device)
        {
            // Reports on the exchange under the given device name.
            return ReporterServiceFactory.Create(Broker.Host, Broker.User, Broker.Password, Broker.Port, "/", exchange, device, 1, 1000);
        }

        /// <summary>A frame type from outside the library, which subscriptions do not build.</summary>
        [Serializable]
        public class OutsideFrame : Frame
        {
            /// <summary>
            /// Counts deserializations of this type. It is static and shared by the whole process,
            /// so the test expects it to stay 0.
            /// </summary>
            public static int Built;

            [System.Runtime.Serialization.OnDeserialized]
            void Count(System.Runtime.Serialization.StreamingContext context) { Built++; }
        }

        [Fact]
        public void SubscriptionBuildsOnlyTheLibrarysFrames()
        {
            string exchange = Broker.Name("frames");
            List<Frame> frames = new List<Frame>();
            SubscriptionAgent probe = Subscriber(exchange, Broker.Name("probe"), (f, r) => { lock (frames) frames.Add(f); });
            PublishingAgent publisher = new PublishingAgent(Connection(), exchange, "sender");
            publisher.StartPublishing();
            try
            {
                // Two frames are queued on one publisher: first the outside frame, then a library
                // heartbeat.
                publisher.AddToOutbox(new OutsideFrame());
                publisher.AddToOutbox(new FrameHeartBeatStatus());
                Assert.True(Broker.Until(() => { lock (frames) return frames.Count == 2; }));
                // The outside frame reaches the handler as null. Built staying 0 shows it was
                // never deserialized, while the heartbeat after it arrives typed.
                Assert.Null(frames[0]);
                Assert.Equal(FrameType.HeartBeatStatus, frames[1].Type);
                Assert.Equal(0, OutsideFrame.Built);
            }
            finally
            {
                publisher.StopPublishing();
                probe.StopSubscription();
            }
        }

        [Fact]
        public void ReporterPublishesStatusToItsExchange()
        {
            string exchange = Broker.Name("mon");
            List<Frame> frames = new List<Frame>();
            SubscriptionAgent probe = Subscriber(exchange, Broker.Name("probe"), (f, r) => { lock (frames) frames.Add(f); });
            ReporterService reporter = Reporter(exchange, "dev1");
            reporter.StartReporting();
            try
            {
                Guid id = Guid.NewGuid();
                // A status frame for a part sent to Central, with a fresh ID so the probe can
                // recognise it.
                reporter.ReportFileStatus(new FrameFileSentStatus(id, "a.zip", "Central", 100, 50, "part"));
                Assert.True(Broker.Until(() => { lock (frames) return frames.Count == 1; }));
                // The probe sees the reporter's frame with the same transfer ID.
                Assert.Equal(id, ((FrameFileSentStatus)frames[0]).TransferId);
            }
            finally
            {
                reporter.StopReporting();
                probe.StopSubscription();
            }
        }

        [Fact]
        public void MonitorTracksReportedTransfersAndHeartbeats()
        {
            string exchange = Broker.Name("mon");
            // The monitor subscribes to the exchange the device reports to.
            MonitorService monitor = MonitorServiceFactory.Create(Broker.Host, Broker.User, Broker.Password, Broker.Port, exchange, Broker.Name("central"), 1, 1000);
            monitor.StartMonitoring();
            ReporterService device = Reporter(exchange, "dev1");
            device.StartReporting();
            try
            {
                Guid sent = Guid.NewGuid(), received = Guid.NewGuid();
                device.ReportFileStatus(new FrameFileSentStatus(sent, "up.zip", "Central", 100, 100, "part"));
                device.ReportFileStatus(new FrameFileReceivedStatus(received, "down.zip", "Central", 100, 40, "part"));
                // A heartbeat put straight into the reporter's outbox should register the device
                // as a connection.
                device.Publisher.AddToOutbox(new FrameHeartBeatStatus());
                Assert.True(Broker.Until(() => monitor.GetActiveFiles().Length == 2 && monitor.GetAllConnections().Length == 1));
                FileTransferInfo up = monitor.GetActiveFiles().Single(f => f.TransferId == sent);
                // 100 of 100 bytes sent gives Sent, while 40 of 100 received gives
                // SendingAndReceiving. Each keeps the device name as Reporter.
                Assert.Equal(FileStatus.Sent, up.Status);
                Assert.Equal("dev1", up.Reporter);
                Assert.Equal(FileStatus.SendingAndReceiving, monitor.GetActiveFiles().Single(f => f.TransferId == received).Status);
                Assert.Equal("dev1", monitor.GetAllConnections()[0].DeviceName);

                // A received-completed frame moves the receiving transfer to Completed.
                device.ReportFileStatus(new FrameFileReceivedCompletedStatus(received, "down.zip", "Central", 100, "done"));
                Assert.True(Broker.Until(() => monitor.GetActiveFiles().Single(f => f.TransferId == received).Status == FileStatus.Completed));
            }
            finally
            {
                device.StopReporting();
                // The monitor is stopped through its subscription.
                monitor.Subscription.StopSubscription();
            }
        }

        [Fact]
        public void FileStatusListenerHandsEachStatusKindToItsHandler()
        {
            string exchange = Broker.Name("st"), queue = Broker.Name("central");
            int received = 0, completed = 0, available = 0;
            FileStatusListenerService listener = FileStatusListenerServiceFactory.Create(Broker.Host, Broker.User, Broker.Password, Broker.Port, "/",
                exchange, queue, 1, 1000, (s, f) => completed++, (s, f) => received++, (s, f) => available++);
            PublishingAgent publisher = new PublishingAgent(Connection(), exchange, "dev1");
            listener.StartListening();
            publisher.StartPublishing();
            try
            {
                Guid id = Guid.NewGuid();
                // The sent-status frame and the file part are expected to reach no handler.
                publisher.AddToOutbox(new FrameFileSentStatus(id, "a", "b", 1, 1, "dropped"));
                publisher.AddToOutbox(new FrameFilePart(id, 0, new byte[1], "a", 1, 0));
                publisher.AddToOutbox(new FrameFileReceivedStatus(id, "a", "dev1", 1, 1, "part"));
                publisher.AddToOutbox(new FrameFileReceivedCompletedStatus(id, "a", "dev1", 1, "done"));
                publisher.AddToOutbox(new FrameFileAvailableStatus(1, "a", "/x", "dev2"));
                // The available frame is queued last, so the wait is on it. By then the received
                // and completed handlers have each run once.
                Assert.True(Broker.Until(() => available == 1));
                Assert.Equal(1, received);
                Assert.Equal(1, completed);
            }
            finally
            {
                publisher.StopPublishing();
                listener.StopListening();
            }
        }

        [Fact]
        public void EchoServiceEchoesFramesButNotEchoes()
        {
            string exchange = Broker.Name("echo");
            List<FrameEcho> sent = new List<FrameEcho>();
            // The handler records every FrameEcho the service sends.
            EchoService echo = EchoServiceFactory.Create(Broker.Host, Broker.User, Broker.Password, Broker.Port, exchange, Broker.Name("echo"), 1, 1000,
                (s, f) => { lock (sent) sent.Add(f); });
            List<Frame> back = new List<Frame>();
            // The probe is bound to the same exchange, so it sees the test's frames and the
            // service's echoes.
            SubscriptionAgent probe = Subscriber(exchange, Broker.Name("probe"), (f, r) => { lock (back) back.Add(f); });
            PublishingAgent publisher = new PublishingAgent(Connection(), exchange, "probe-sender");
            echo.StartEchoing();
            publisher.StartPublishing();
            try
            {
                // An echo wrapped around a timestamp, followed by a heartbeat.
                publisher.AddToOutbox(new FrameEcho(new FrameTimestamp()));
                publisher.AddToOutbox(new FrameHeartBeatStatus());
                // Three frames are expected: the two published ones and one echo of the heartbeat.
                // The echo frame itself is not echoed again.
                Assert.True(Broker.Until(() => { lock (back) return back.Count == 3; }));
                // The pause gives a late second echo time to show before the count of sent echoes
                // is checked.
                Thread.Sleep(500);
                lock (sent)
                {
                    Assert.Single(sent);
                    Assert.Equal(FrameType.HeartBeatStatus, sent[0].EchoedFrame.Type);
                }
                // The last echo on the exchange wraps the heartbeat.
                lock (back) Assert.Equal(FrameType.HeartBeatStatus, back.OfType<FrameEcho>().Last().EchoedFrame.Type);
            }
            finally
            {
                publisher.StopPublishing();
                // The echo service's publisher and subscription are stopped one by one.
                echo.Publisher.StopPublishing();
                echo.Subscription.StopSubscription();
                probe.StopSubscription();
            }
        }

        [Fact]
        public void TimeStampComesBackThroughAnEchoService()
        {
            string exchange = Broker.Name("ts");
            // The echo service runs on the same exchange as the timestamp service, so timestamps
            // come back to it.
            EchoService echo = EchoServiceFactory.Create(Broker.Host, Broker.User, Broker.Password, Broker.Port, exchange, Broker.Name("echo"), 1, 1000, (s, f) => { });
            echo.StartEchoing();
            FrameTimestamp sent = null, echoed = null;
            TimeStampService stamps = TimeStampServiceFactory.Create(Broker.Host, Broker.User, Broker.Password, Broker.Port, exchange, Broker.Name("ts"), 1, 1000,
                (s, f) => sent = f, (s, f) => echoed = f);
            // The service's timer is a Windows Forms timer: it ticks on a thread with a message loop.
            Thread loop = new Thread(() => { stamps.StartReporting(); Application.Run(); });
            // Application.Run never returns here, so a background thread keeps it from holding the
            // process open.
            loop.IsBackground = true;
            loop.Start();
            try
            {
                // Up to 30 s, since the first timestamp waits for a timer tick.
                Assert.True(Broker.Until(() => echoed != null, 30000));
                Assert.NotNull(sent);
                // The echoed frame must carry the same timestamp that was sent.
                Assert.Equal(sent.TimeStamp, echoed.TimeStamp);
            }
            finally
            {
                // The timestamp service's publisher and subscription are stopped one by one.
                stamps.Publisher.StopPublishing();
                stamps.Subscription.StopSubscription();
                echo.Publisher.StopPublishing();
                echo.Subscription.StopSubscription();
            }
        }
    }
}
