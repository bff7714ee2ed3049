/*
 * Runs a caller-supplied callback against a fresh broker connection and channel, and retries the
 * whole run after connection failures. Utilize loops while running is true. ConnectAndUtilize
 * opens a connection and a model, fires the connect handler, passes the model to
 * ModelCallbackHandler and disposes both; a normal return ends the loop. Any caught failure goes
 * to HandleConnectionError, which fires the disconnect handler, pauses and lets the loop retry
 * until the attempt count reaches the maximum. After that it either notifies the error handler or
 * rethrows. StopAutoConnecting clears running, which ends the loop and cuts short any pause.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using log4net;
using RabbitMQ.Client;
using RabbitMQ.Client.Exceptions;

namespace SlingShot.HighAvailabilityMessaging.Utilities
{
    /// <summary>
    /// Utilize catches this like a broker failure, so a model callback that throws it gets a
    /// reconnect and a retry with a new connection and model.
    /// </summary>
    public class ChannelClosedException : Exception
    {
        public ChannelClosedException()
        {
        }
        public ChannelClosedException(string message)
            : base(message)
        {
        }
    }

    public class AutoConnection
    {
        private static readonly ILog LOG = LogManager.GetLogger("AutoConnection");

        public delegate void ModelCallbackDelegate(AutoConnection sender, IModel model);
        public delegate void DisconnectedDelegate(AutoConnection sender);
        public delegate void ConnectedDelegate(AutoConnection sender);
        public delegate void ConnectionErrorDelegate(AutoConnection sender);

        /// <summary>
        /// Counts the retries already granted in this Utilize call and is compared with
        /// maxConnectionAttempts. With a maximum of 3, the run is tried up to four times before the
        /// failure is surfaced.
        /// </summary>
        private int connectionAttempt;
        private ModelCallbackDelegate modelCallbackHandler;
        private DisconnectedDelegate disconnectHandler;
        private ConnectedDelegate connectHandler;
        private ConnectionErrorDelegate connectErrorHandler;
        private ConnectionFactory connectionFactory;
        private int maxConnectionAttempts;
        private int reconnectDelay;
        /// <summary>
        /// Set by Utilize and cleared on success, on giving up, or by StopAutoConnecting; both the
        /// retry loop and the pause poll it.
        /// </summary>
        private bool running;

        public AutoConnection(ConnectionFactory connectionFactory, int maxConnectionAttempts, int reconnectDelay)
        {
            SetRequiredMembers(connectionFactory, maxConnectionAttempts, reconnectDelay);
        }

        public AutoConnection(ConnectionFactory connectionFactory, int maxConnectionAttempts, int reconnectDelay, ConnectionErrorDelegate connectErrorHandler)
        {
            SetRequiredMembers(connectionFactory, maxConnectionAttempts, reconnectDelay);
            this.connectErrorHandler = connectErrorHandler;
        }

        public AutoConnection(ConnectionFactory connectionFactory, int maxConnectionAttempts, int reconnectDelay,
            DisconnectedDelegate disconnectHandler, ConnectedDelegate connectHandler, ConnectionErrorDelegate connectErrorHandler)
        {
            SetRequiredMembers(connectionFactory, maxConnectionAttempts, reconnectDelay);

            this.disconnectHandler = disconnectHandler;
            this.connectHandler = connectHandler;
            this.connectErrorHandler = connectErrorHandler;
        }

        public AutoConnection(ConnectionFactory connectionFactory, int maxConnectionAttempts, int reconnectDelay, ThreadPriority priority)
        {
            // Changes the priority of the thread running this constructor, and the change remains
            // after the constructor returns; the object starts no thread of its own.
            Thread.CurrentThread.Priority = priority;
            SetRequiredMembers(connectionFactory, maxConnectionAttempts, reconnectDelay);
        }

        public AutoConnection(ConnectionFactory connectionFactory, int maxConnectionAttempts, int reconnectDelay, ThreadPriority priority, ConnectionErrorDelegate connectErrorHandler)
        {
            Thread.CurrentThread.Priority = priority;
            SetRequiredMembers(connectionFactory, maxConnectionAttempts, reconnectDelay);
            this.connectErrorHandler = connectErrorHandler;
        }

        public AutoConnection(ConnectionFactory connectionFactory, int maxConnectionAttempts, int reconnectDelay, ThreadPriority priority,
            DisconnectedDelegate disconnectHandler, ConnectedDelegate connectHandler, ConnectionErrorDelegate connectErrorHandler)
        {
            Thread.CurrentThread.Priority = priority;
            SetRequiredMembers(connectionFactory, maxConnectionAttempts, reconnectDelay);

            this.disconnectHandler = disconnectHandler;
            this.connectHandler = connectHandler;
            this.connectErrorHandler = connectErrorHandler;
        }

        public ModelCallbackDelegate ModelCallbackHandler
        {
            get { return modelCallbackHandler; }
            set { modelCallbackHandler = value; }
        }

        public DisconnectedDelegate DisconnectHandler
        {
            get { return disconnectHandler; }
            set { disconnectHandler = value; }
        }

        public ConnectedDelegate ConnectHandler
        {
            get { return connectHandler; }
            set { connectHandler = value; }
        }

        public ConnectionErrorDelegate ConnectErrorHandler
        {
            get { return connectErrorHandler; }
            set { connectErrorHandler = value; }
        }

        public ConnectionFactory ConnectionFactory
        {
            get { return connectionFactory; }
        }

        public int MaxConnectionAttempts
        {
            get { return maxConnectionAttempts; }
            set { maxConnectionAttempts = value; }
        }

        public int ReconnectDelay
        {
            get { return reconnectDelay; }
            set { reconnectDelay = value; }
        }

        public bool Running
        {
            get { return running; }
        }

        private void SetRequiredMembers(ConnectionFactory connectionFactory, int maxConnectionAttempts, int reconnectDelay)
        {
            this.connectionFactory = connectionFactory;
            this.maxConnectionAttempts = maxConnectionAttempts;
            this.reconnectDelay = reconnectDelay;
        }

        /// <summary>
        /// Does nothing once running is false, so a failure after StopAutoConnecting is dropped and
        /// Utilize's loop simply ends.
        /// </summary>
        private void HandleConnectionError(Exception ex)
        {
            LOG.Warn("A connection error was encountered while utilizing the connection's model", ex);

            if (running)
            {
                // The disconnect handler fires on every handled failure, before the decision to
                // retry or give up.
                if (disconnectHandler != null)
                    disconnectHandler(this);

                if (connectionAttempt < maxConnectionAttempts)
                {
                    LOG.InfoFormat("Connection Error: Pausing, reconnecting and retrying operation");
                    connectionAttempt++;
                    // Pauses in one-second steps so that StopAutoConnecting is noticed within a
                    // second. The wait rounds up to whole seconds: a reconnectDelay of 2500 sleeps
                    // three times, for 3000 ms, and 0 or less skips the pause.
                    int elapsedTime = 0;
                    while (running && elapsedTime < reconnectDelay)
                    {
                        Thread.Sleep(1000);
                        elapsedTime += 1000;
                    }
                }
                else
                {
                    LOG.Error("Max connection attempts reached, surfacing exception");
                    // Clearing running makes Utilize's loop end after this returns, so when an
                    // error handler is set, Utilize returns normally instead of throwing.
                    running = false;

                    //Notify anyone handling connection errors
                    if (connectErrorHandler != null)
                        connectErrorHandler(this);
                    else //No one cares about connection errors, so throw it
                        throw ex;
                }
            }
        }

        private void ConnectAndUtilize()
        {
            // The using blocks dispose the model and then the connection even when the callback
            // throws, so each retry starts from a fresh connection.
            using (IConnection connection = connectionFactory.CreateConnection())
            {
                if (connectHandler != null)
                    connectHandler(this);

                using (IModel model = connection.CreateModel())
                {
                    LOG.Debug("Connection established and model created");
                    // ModelCallbackHandler must be set before Utilize is called. The callback runs
                    // on the thread that called Utilize, and the model is valid only until the
                    // callback returns.
                    modelCallbackHandler(this, model);
                }
            }
            // Reached only on a normal return; failures reach the disconnect handler through
            // HandleConnectionError instead.
            if (disconnectHandler != null)
                disconnectHandler(this);
        }

        public void Utilize()
        {
            // Blocks the caller through every attempt and pause. It returns after a successful
            // callback, after StopAutoConnecting, or after the error handler is told that the
            // attempts ran out.
            running = true;
            // Each call gets the full number of retries.
            connectionAttempt = 0;
            while (running)
            {
                try
                {
                    ConnectAndUtilize();
                    //If the code returns without error, then we're done and the connection is no longer needed.
                    running = false;
                }
                catch (SocketException ex)
                {
                    HandleConnectionError(ex);
                }
                catch (BrokerUnreachableException ex)
                {
                    HandleConnectionError(ex);
                }
                catch (IOException ex)
                {
                    // An IOException counts as a connection failure whether or not it wraps a
                    // SocketException: a consumer's queue closed with its connection throws an
                    // EndOfStreamException.
                    HandleConnectionError(ex);
                }
                catch (OperationInterruptedException ex)
                {
                    HandleConnectionError(ex);
                }
                catch (ChannelClosedException ex)
                {
                    HandleConnectionError(ex);
                }
                catch (Exception ex)
                {
                    HandleConnectionError(ex);
                }
            }
        }

        public void StopAutoConnecting()
        {
            // Takes effect at the next check of running: within a second during a pause, but a
            // callback that is already running is not interrupted.
            running = false;
        }
    }
}
