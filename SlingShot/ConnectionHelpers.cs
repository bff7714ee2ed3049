/*
 * Builds broker connection factories from a host, credentials, port and virtual host, and wraps
 * them in AutoConnection objects. Each CreateAutoConnection overload builds a new factory and
 * forwards it to the matching AutoConnection constructor, with the optional thread priority and
 * error handler. Connect and disconnect handlers are not taken here; they can be set afterwards
 * through AutoConnection's properties.
 */
using SlingShot.HighAvailabilityMessaging.Utilities;
using RabbitMQ.Client;
using System.Threading;

namespace SlingShot
{
    public static class ConnectionHelpers
    {
        public static ConnectionFactory CreateConnectionFactory(string brokerHostName, string brokerUserName, string brokerPassword,
            int brokerPort, string brokerVirtualHost)
        {
            // Only these five settings are assigned; every other factory option keeps the client
            // library's default.
            ConnectionFactory result = new ConnectionFactory();
            result.HostName = brokerHostName;
            result.UserName = brokerUserName;
            result.Password = brokerPassword;
            result.Port = brokerPort;
            result.VirtualHost = brokerVirtualHost;

            return result;
        }

        /// <summary>
        /// Passing a priority changes the priority of the thread calling this method, because the
        /// AutoConnection constructor applies it to the current thread.
        /// </summary>
        public static AutoConnection CreateAutoConnection(string brokerHostName, string brokerUserName, string brokerPassword,
            int brokerPort, string brokerVirtualHost, int maxConnectionAttemps, int reconnectDelay, ThreadPriority priority)
        {
            ConnectionFactory connectionFactory = CreateConnectionFactory(brokerHostName, brokerUserName, brokerPassword, brokerPort, brokerVirtualHost);

            return new AutoConnection(connectionFactory, maxConnectionAttemps, reconnectDelay, priority);
        }

        public static AutoConnection CreateAutoConnection(string brokerHostName, string brokerUserName, string brokerPassword,
            int brokerPort, string brokerVirtualHost, int maxConnectionAttemps, int reconnectDelay)
        {
            ConnectionFactory connectionFactory = CreateConnectionFactory(brokerHostName, brokerUserName, brokerPassword, brokerPort, brokerVirtualHost);

            return new AutoConnection(connectionFactory, maxConnectionAttemps, reconnectDelay);
        }

        public static AutoConnection CreateAutoConnection(string brokerHostName, string brokerUserName, string brokerPassword,
            int brokerPort, string brokerVirtualHost, int maxConnectionAttemps, int reconnectDelay, ThreadPriority priority, AutoConnection.ConnectionErrorDelegate connectionErrorHandler)
        {
            ConnectionFactory connectionFactory = CreateConnectionFactory(brokerHostName, brokerUserName, brokerPassword, brokerPort, brokerVirtualHost);

            return new AutoConnection(connectionFactory, maxConnectionAttemps, reconnectDelay, priority, connectionErrorHandler);
        }

        /// <summary>
        /// Without a priority argument, the caller's thread priority is left unchanged. When the
        /// attempts run out, connectionErrorHandler is called and Utilize returns instead of
        /// throwing.
        /// </summary>
        public static AutoConnection CreateAutoConnection(string brokerHostName, string brokerUserName, string brokerPassword,
            int brokerPort, string brokerVirtualHost, int maxConnectionAttemps, int reconnectDelay, AutoConnection.ConnectionErrorDelegate connectionErrorHandler)
        {
            ConnectionFactory connectionFactory = CreateConnectionFactory(brokerHostName, brokerUserName, brokerPassword, brokerPort, brokerVirtualHost);

            return new AutoConnection(connectionFactory, maxConnectionAttemps, reconnectDelay, connectionErrorHandler);
        }
    }
}
