/*
 * Builds a ReporterService that publishes to a broker. Each overload creates an AutoConnection and
 * wraps a PublishingAgent for the given exchange and queue. The overloads differ only in whether a
 * thread priority and a connection-error callback are passed to ConnectionHelpers. Unlike the file
 * status listener factory, this factory uses no MQRequisites and logs nothing. Any exchange or
 * queue setup is therefore left to the PublishingAgent and the connection.
 */
using System.Threading;
using log4net;
using SlingShot.HighAvailabilityMessaging.Agents;
using SlingShot.HighAvailabilityMessaging.Utilities;

namespace SlingShot.HighAvailabilityMessaging.Services
{
    public static class ReporterServiceFactory
    {
        private static readonly ILog LOG =
               LogManager.GetLogger("ReporterService");

        /// <summary>
        /// This overload passes a priority and no error callback.
        /// </summary>
        public static ReporterService Create(string brokerHostName, string brokerUserName, string brokerPassword, int brokerPort, string brokerVirtualHost, string exchangeName, string queueName, int maxConnectionAttemps, int reconnectDelay, ThreadPriority priority)
        {
            AutoConnection autoConnection = ConnectionHelpers.CreateAutoConnection(brokerHostName, brokerUserName, brokerPassword, brokerPort, brokerVirtualHost, maxConnectionAttemps, reconnectDelay, priority);

            // Each overload builds its own connection, so two reporters never share one.
            PublishingAgent publisher = new PublishingAgent(autoConnection, exchangeName, queueName);

            return new ReporterService(publisher);
        }

        /// <summary>
        /// This overload passes neither a priority nor an error callback.
        /// </summary>
        public static ReporterService Create(string brokerHostName, string brokerUserName, string brokerPassword, int brokerPort, string brokerVirtualHost, string exchangeName, string queueName, int maxConnectionAttemps, int reconnectDelay)
        {
            AutoConnection autoConnection = ConnectionHelpers.CreateAutoConnection(brokerHostName, brokerUserName, brokerPassword, brokerPort, brokerVirtualHost, maxConnectionAttemps, reconnectDelay);

            PublishingAgent publisher = new PublishingAgent(autoConnection, exchangeName, queueName);

            return new ReporterService(publisher);
        }

        /// <summary>
        /// This overload passes both a priority and an error callback. The callback goes only to
        /// the connection, so the ReporterService never sees it.
        /// </summary>
        public static ReporterService Create(string brokerHostName, string brokerUserName, string brokerPassword, int brokerPort, string brokerVirtualHost, string exchangeName, string queueName, int maxConnectionAttemps, int reconnectDelay, ThreadPriority priority, AutoConnection.ConnectionErrorDelegate connectionErrorHandler)
        {
            AutoConnection autoConnection = ConnectionHelpers.CreateAutoConnection(brokerHostName, brokerUserName, brokerPassword, brokerPort, brokerVirtualHost, maxConnectionAttemps, reconnectDelay, priority, connectionErrorHandler);

            PublishingAgent publisher = new PublishingAgent(autoConnection, exchangeName, queueName);

            return new ReporterService(publisher);
        }

        /// <summary>
        /// This overload passes an error callback and no priority.
        /// </summary>
        public static ReporterService Create(string brokerHostName, string brokerUserName, string brokerPassword, int brokerPort, string brokerVirtualHost, string exchangeName, string queueName, int maxConnectionAttemps, int reconnectDelay, AutoConnection.ConnectionErrorDelegate connectionErrorHandler)
        {
            AutoConnection autoConnection = ConnectionHelpers.CreateAutoConnection(brokerHostName, brokerUserName, brokerPassword, brokerPort, brokerVirtualHost, maxConnectionAttemps, reconnectDelay, connectionErrorHandler);

            PublishingAgent publisher = new PublishingAgent(autoConnection, exchangeName, queueName);

            return new ReporterService(publisher);
        }
    }
}
