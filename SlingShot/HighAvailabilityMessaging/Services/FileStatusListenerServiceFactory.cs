/*
 * Builds a FileStatusListenerService connected to a broker queue. Every overload does the same
 * four steps in the same order: it creates an auto-reconnecting connection, builds an MQRequisites
 * that installs the exchange and queue declaration on that connection, calls Declare, and then
 * attaches a SubscriptionAgent to the queue on the same connection before handing it to the
 * service. The overloads differ in only two ways: whether a thread priority goes to
 * ConnectionHelpers, and whether a file-available callback is supplied. The returned service does
 * not listen yet; the caller still has to call StartListening.
 */
using System.Threading;
using log4net;
using SlingShot.HighAvailabilityMessaging.Agents;
using SlingShot.HighAvailabilityMessaging.Services.FileTransfer;
using SlingShot.HighAvailabilityMessaging.Utilities;

namespace SlingShot.HighAvailabilityMessaging.Services
{
    public static class FileStatusListenerServiceFactory
    {
        /// <summary>
        /// The logger carries the service's name, so factory calls and service calls appear under
        /// the same log category.
        /// </summary>
        private static readonly ILog LOG =
               LogManager.GetLogger("FileStatusListenerService");

        /// <summary>
        /// This overload takes a thread priority and all three callbacks, including the one for
        /// file-available frames.
        /// </summary>
        public static FileStatusListenerService Create(string brokerHostName, string brokerUserName, string brokerPassword, int brokerPort, string brokerVirtualHost, string exchangeName, string queueName, int maxConnectionAttemps, int reconnectDelay, ThreadPriority priority, FileStatusListenerService.OnFileReceivedStatusDelegate fileReceivedStatusHandler, FileStatusListenerService.OnPartReceivedStatusDelegate fileFrameReceivedStatusHandler, FileStatusListenerService.OnFileAvailableStatusDelegate fileAvailableStatusHandler)
        {
            // The password is never logged; a fixed mask is written in its place.
            FunctionLogger.Log(LOG, "FileStatusListenerService.Create", brokerHostName, brokerUserName,
                           "********", brokerPort, brokerVirtualHost, exchangeName, queueName, priority, fileReceivedStatusHandler, fileFrameReceivedStatusHandler);

            // The priority is passed straight to ConnectionHelpers, which decides what it applies
            // to.
            AutoConnection autoConnection = ConnectionHelpers.CreateAutoConnection(brokerHostName, brokerUserName,
                                                                                   brokerPassword, brokerPort,
                                                                                   brokerVirtualHost,
                                                                                   maxConnectionAttemps,
                                                                                   reconnectDelay,
                                                                                   priority);
            // The routing key is empty. MQRequisites binds the queue once with this empty key and
            // once with the queue name as key. Its constructor also sets the connection's
            // declaration callback, so it has to run before Declare.
            MQRequisites mqRequisites = new MQRequisites(autoConnection, exchangeName, queueName, "");
            // Declare calls Utilize on the connection, which runs the callback installed on the
            // line above.
            mqRequisites.Declare();

            // The subscription shares this connection and queue name, so it consumes from the
            // queue that was just declared.
            SubscriptionAgent subscription = new SubscriptionAgent(autoConnection, queueName, LOG);

            // The service constructor points the subscription's FrameReceivedHandler at its own
            // dispatcher, so frames go only to the callbacks given here.
            return new FileStatusListenerService(subscription, fileReceivedStatusHandler,
                                                 fileFrameReceivedStatusHandler, fileAvailableStatusHandler);
        }

        /// <summary>
        /// Same steps as the first overload, but the connection is built without a priority.
        /// </summary>
        public static FileStatusListenerService Create(string brokerHostName, string brokerUserName, string brokerPassword, int brokerPort, string brokerVirtualHost, string exchangeName, string queueName, int maxConnectionAttemps, int reconnectDelay, FileStatusListenerService.OnFileReceivedStatusDelegate fileReceivedStatusHandler, FileStatusListenerService.OnPartReceivedStatusDelegate fileFrameReceivedStatusHandler, FileStatusListenerService.OnFileAvailableStatusDelegate fileAvailableStatusHandler)
        {
            FunctionLogger.Log(LOG, "FileStatusListenerService.Create", brokerHostName, brokerUserName,
                           "********", brokerPort, brokerVirtualHost, exchangeName, queueName, fileReceivedStatusHandler, fileFrameReceivedStatusHandler);

            AutoConnection autoConnection = ConnectionHelpers.CreateAutoConnection(brokerHostName, brokerUserName,
                                                                                   brokerPassword, brokerPort,
                                                                                   brokerVirtualHost,
                                                                                   maxConnectionAttemps,
                                                                                   reconnectDelay);
            MQRequisites mqRequisites = new MQRequisites(autoConnection, exchangeName, queueName, "");
            mqRequisites.Declare();

            SubscriptionAgent subscription = new SubscriptionAgent(autoConnection, queueName, LOG);

            return new FileStatusListenerService(subscription, fileReceivedStatusHandler,
                                                 fileFrameReceivedStatusHandler, fileAvailableStatusHandler);
        }

        /// <summary>
        /// This overload has no file-available callback. Frames of that type are then skipped,
        /// because the service's handler stays null.
        /// </summary>
        public static FileStatusListenerService Create(string brokerHostName, string brokerUserName, string brokerPassword, int brokerPort, string brokerVirtualHost, string exchangeName, string queueName, int maxConnectionAttemps, int reconnectDelay, ThreadPriority priority, FileStatusListenerService.OnFileReceivedStatusDelegate fileReceivedStatusHandler, FileStatusListenerService.OnPartReceivedStatusDelegate fileFrameReceivedStatusHandler)
        {
            FunctionLogger.Log(LOG, "FileStatusListenerService.Create", brokerHostName, brokerUserName,
                           "********", brokerPort, brokerVirtualHost, exchangeName, queueName, priority, fileReceivedStatusHandler, fileFrameReceivedStatusHandler);

            AutoConnection autoConnection = ConnectionHelpers.CreateAutoConnection(brokerHostName, brokerUserName,
                                                                                   brokerPassword, brokerPort,
                                                                                   brokerVirtualHost,
                                                                                   maxConnectionAttemps,
                                                                                   reconnectDelay,
                                                                                   priority);
            MQRequisites mqRequisites = new MQRequisites(autoConnection, exchangeName, queueName,"");
            mqRequisites.Declare();

            SubscriptionAgent subscription = new SubscriptionAgent(autoConnection, queueName, LOG);

            // The three-argument constructor leaves the file-available handler unset.
            return new FileStatusListenerService(subscription, fileReceivedStatusHandler,
                                                 fileFrameReceivedStatusHandler);
        }

        /// <summary>
        /// This overload has no priority and no file-available callback.
        /// </summary>
        public static FileStatusListenerService Create(string brokerHostName, string brokerUserName, string brokerPassword, int brokerPort, string brokerVirtualHost, string exchangeName, string queueName, int maxConnectionAttemps, int reconnectDelay, FileStatusListenerService.OnFileReceivedStatusDelegate fileReceivedStatusHandler, FileStatusListenerService.OnPartReceivedStatusDelegate fileFrameReceivedStatusHandler)
        {
            FunctionLogger.Log(LOG, "FileStatusListenerService.Create", brokerHostName, brokerUserName,
                           "********", brokerPort, brokerVirtualHost, exchangeName, queueName, fileReceivedStatusHandler, fileFrameReceivedStatusHandler);

            AutoConnection autoConnection = ConnectionHelpers.CreateAutoConnection(brokerHostName, brokerUserName,
                                                                                   brokerPassword, brokerPort,
                                                                                   brokerVirtualHost,
                                                                                   maxConnectionAttemps,
                                                                                   reconnectDelay);
            MQRequisites mqRequisites = new MQRequisites(autoConnection, exchangeName, queueName, "");
            mqRequisites.Declare();

            SubscriptionAgent subscription = new SubscriptionAgent(autoConnection, queueName, LOG);

            return new FileStatusListenerService(subscription, fileReceivedStatusHandler,
                                                 fileFrameReceivedStatusHandler);
        }
    }
}
