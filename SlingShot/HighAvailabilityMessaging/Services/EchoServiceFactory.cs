/*
 * Sets up an echo service. A declaration helper, once handed a model by its connection, declares a
 * durable fanout exchange and a durable queue bound to it. The factory builds separate publishing
 * and subscribing connections from one set of broker settings, requests the declaration on the
 * publishing one, and joins a PublishingAgent and a SubscriptionAgent into an EchoService.
 */
using System;
using System.Collections.Generic;
using SlingShot.HighAvailabilityMessaging.Utilities;
using RabbitMQ.Client;
using SlingShot.HighAvailabilityMessaging.Agents;
using SlingShot.HighAvailabilityMessaging.MessagingTypes;

namespace SlingShot.HighAvailabilityMessaging.Services
{
    public class EchoServiceMQRequisites
    {
        #region MemberVariables

        private String exchangeName;
        private String queueName;
        private AutoConnection autoConnection;

        #endregion

        public EchoServiceMQRequisites(AutoConnection autoConnection, String exchangeName, String queueName)
        {
            this.exchangeName = exchangeName;
            this.queueName = queueName;

            this.autoConnection = autoConnection;
            // Assigns the connection's model callback, replacing any earlier one, so
            // IssueDeclaration receives the model this connection supplies.
            this.autoConnection.ModelCallbackHandler = new AutoConnection.ModelCallbackDelegate(IssueDeclaration);
        }

        #region Properties

        public String ExchangeName
        {
            get { return exchangeName; }
        }

        public String QueueName
        {
            get { return queueName; }
        }

        public AutoConnection AutoConnection
        {
            get { return autoConnection; }
        }
        #endregion

        #region HandySharpMethods
        private void IssueDeclaration(AutoConnection sender, IModel model)
        {
            // Durable fanout exchange; a fanout ignores routing keys, so the empty key in the bind
            // still delivers every published message to the queue.
            model.ExchangeDeclare(
            exchangeName,
            ExchangeType.Fanout,
            true);

            // The queue is durable, not exclusive and not auto-deleted, and has no extra
            // arguments.
            model.QueueDeclare(queueName, true, false, false, new Dictionary<string, object>());
            model.QueueBind(queueName, exchangeName, "");

        }
        #endregion

        #region PublicInterface
        public void Declare()
        {
            autoConnection.Utilize();
        }
        #endregion
    }

    public static class EchoServiceFactory
    {
        public static EchoService Create(String brokerHostName,
                                         String brokerUserName,
                                         String brokerPassword,
                                         Int32 brokerPort,
                                         String exchangeName,
                                         String queueName,
                                         Int32 maxConnectionAttemps,
                                         Int32 reconnectDelay,
                                         SlingShot.HighAvailabilityMessaging.Services.EchoService.OnEchoSentDelegate echoSentHandler)
        {
            // Only host, user name, password and port are set; other connection settings keep the
            // ConnectionFactory defaults.
            ConnectionFactory connectionFactory = new ConnectionFactory();
            connectionFactory.HostName = brokerHostName;
            connectionFactory.UserName = brokerUserName;
            connectionFactory.Password = brokerPassword;
            connectionFactory.Port = brokerPort;

            // Both connections come from the same factory, keeping publishing and subscribing on
            // separate connections with the same retry limits.
            AutoConnection publishingConnection = new AutoConnection(connectionFactory, maxConnectionAttemps, reconnectDelay);
            AutoConnection subscriptionConnection = new AutoConnection(connectionFactory, maxConnectionAttemps, reconnectDelay);

            // The declaration goes through MonitorServiceMQRequisites on the publishing connection
            // before either agent is created.
            MonitorServiceMQRequisites echoServiceRequisites = new MonitorServiceMQRequisites(publishingConnection, exchangeName, queueName);
            echoServiceRequisites.Declare();

            PublishingAgent publisher = new PublishingAgent(publishingConnection, exchangeName, queueName);
            SubscriptionAgent subscriber = new SubscriptionAgent(subscriptionConnection, queueName);

            return new EchoService(publisher, subscriber, echoSentHandler);
        }
    }
}
