/*
 * Runs the TransportManager program as a process through TransportManagerRun. Each test starts a
 * run, passes message codes to Send and asserts with ConsoleGets that the expected codes come back
 * in order. A run given a device ID starts registered, while one without it has to register
 * through RegisterNow against the given port. The tests then read the settings and config text to
 * see where the IDs are stored.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit never runs tests of one collection in parallel, so runs of the program do not overlap.
    /// </summary>
    [Collection("TransportManager")]
    public class TransportManagerTests
    {
        /// <summary>
        /// Codes the tests expect back from the program.
        /// </summary>
        const uint Registered = 0xDA0D, StatusCreate = 0xDA01, InProgress = 0xDA1C, Complete = 0xDA0B, Failed = 0xDA1B, TransferComplete = 0xDA0C;
        /// <summary>
        /// Codes of input messages for the program; the tests pass some of them to Send.
        /// </summary>
        const uint OutboxFiles = 0xAD09, RegisterNow = 0xAD0A, StatusRequest = 0xAD0C, Shutdown = 0xAF00, EthernetInUse = 0xAD01, Heartbeat = 0xAD0B;

        [Fact]
        public void StartsRegisteredWithAStoredDeviceIdAndClosesOnShutdown()
        {
            // Nothing listens on port 1, and the run starts registered because a device ID is
            // given; the status interval is passed as text.
            using (TransportManagerRun run = new TransportManagerRun(1, "DEV-1", statusInterval: "1000"))
            {
                run.Start();
                Assert.True(run.ConsoleGets(Registered, StatusCreate, StatusCreate));
                // The second status request comes from the status timer, so the form's message loop
                // runs: outside debug mode its window exists but is not on the screen.
                Assert.True(TransportManagerRun.WindowFound("TransportManager", false));
                Assert.False(TransportManagerRun.WindowFound("TransportManager", true));
                // The status request answers Registered; heartbeat and Ethernet messages are only logged.
                run.Send(Heartbeat);
                run.Send(EthernetInUse);
                run.Send(StatusRequest);
                // The expected codes count from the start of the run, as the repeated lists in the
                // other tests show, so the startup Registered and the answer to this request make
                // two.
                Assert.True(run.ConsoleGets(Registered, Registered));
                // The IDs are kept in settings.xml only.
                Assert.Contains("<device-id>DEV-1</device-id>", run.Settings());
                Assert.DoesNotContain("device-id", run.Config());
                Assert.Contains("key=\"ExchangeName\"", run.Config());

                run.Send(Shutdown);
                // The process must exit by itself within 20 seconds of Shutdown.
                Assert.True(run.TransportManager.WaitForExit(20000));
            }
        }

        [Fact]
        public void RegistersWithTheServerAndStoresTheIds()
        {
            int port;
            // RegistrationServer returns the port it listens on, and the run registers against
            // that port.
            using (Process server = TransportManagerRun.RegistrationServer(out port))
            using (TransportManagerRun run = new TransportManagerRun(port))
            {
                try
                {
                    run.Start();
                    // Not registered yet: the status request is only logged.
                    run.Send(StatusRequest);
                    run.Send(RegisterNow);
                    Assert.True(run.ConsoleGets(InProgress, Complete, StatusCreate, TransferComplete));
                    // Registering alone does not produce Registered, and the earlier status
                    // request was only logged; the list is read under its own lock.
                    lock (run.ConsoleMessages) Assert.DoesNotContain(Registered, run.ConsoleMessages);
                    string settings = run.Settings();
                    Assert.Matches("<device-id>D[0-9]{6}</device-id>", settings);
                    Assert.Matches("<registration-id>R[0-9]{6}</registration-id>", settings);
                    Assert.DoesNotContain("registration-id", run.Config());
                    run.Send(StatusRequest);
                    Assert.True(run.ConsoleGets(InProgress, Complete, StatusCreate, TransferComplete, Registered));
                }
                finally
                {
                    // Disposing a Process does not end it, so the server is killed in finally and
                    // a failed assert cannot leave it running.
                    server.Kill();
                }
            }
        }

        [Fact]
        public void RegistrationFailsWhenTheServerIsDown()
        {
            // Nothing listens on port 1.
            using (TransportManagerRun run = new TransportManagerRun(1))
            {
                run.Start();
                run.Send(RegisterNow);
                Assert.True(run.ConsoleGets(InProgress, Failed, TransferComplete));
                // A failed registration stores ERROR as the device ID.
                Assert.Contains("<device-id>ERROR</device-id>", run.Settings());
                // The error marker does not count as registered: a status request is only logged.
                run.Send(StatusRequest);
                run.Send(RegisterNow);
                // A second RegisterNow after a failure starts a new attempt, which fails the same
                // way.
                Assert.True(run.ConsoleGets(InProgress, Failed, TransferComplete, InProgress, Failed, TransferComplete));
                lock (run.ConsoleMessages) Assert.DoesNotContain(Registered, run.ConsoleMessages);
            }
        }
    }
}
