using System.Collections.Generic;
using SlingShot.HighAvailabilityMessaging.Utilities;
using RabbitMQ.Client;

namespace SlingShot.HighAvailabilityMessaging.Services.FileTransfer
{
    /// <summary>
    /// Holds the exchange, queue and routing-key names and installs a callback on the
    /// AutoConnection that declares them whenever the connection supplies a model. Declare starts
    /// this by calling Utilize on the connection.
    /// </summary>
    public class MQRequisites
    {
        private string exchangeName;

        private string queueName;

        private string routingKey;

        private AutoConnection autoConnection;

        public MQRequisites(AutoConnection autoConnection, string exchangeName, string queueName, string routingKey)
        {
            this.exchangeName = exchangeName;
            this.queueName = queueName;
            this.routingKey = routingKey;
            this.autoConnection = autoConnection;

            // Assigning the callback replaces any callback already on the connection, so the last
            // MQRequisites built on a connection decides what gets declared.
            this.autoConnection.ModelCallbackHandler = IssueDeclarationAndBind;
        }

        public MQRequisites(AutoConnection autoConnection, string exchangeName)
        {
            this.exchangeName = exchangeName;
            this.autoConnection = autoConnection;
            // With this constructor the queue name and routing key stay null, and only the
            // exchange is declared.
            this.autoConnection.ModelCallbackHandler = IssueDeclarationWithoutBind;
        }

        public string ExchangeName
        {
            get { return exchangeName; }
        }

        public string QueueName
        {
            get { return queueName; }
        }

        public string RoutingKey
        {
            get { return routingKey; }
        }

        public AutoConnection AutoConnection
        {
            get { return autoConnection; }
        }

        private void IssueDeclarationAndBind(AutoConnection sender, IModel model)
        {
            // The exchange is a durable topic exchange.
            model.ExchangeDeclare(exchangeName, "topic", true);
            // The queue is durable, not exclusive and not auto-deleted, and is declared with no
            // extra arguments.
            model.QueueDeclare(queueName, true, false, false, new Dictionary<object, object>());
            model.QueueBind(queueName, exchangeName, routingKey);
            // A second binding uses the queue's own name as the key, so messages routed by queue
            // name also reach it. With the empty routing key passed by the file status listener
            // factory, both bindings exist.
            model.QueueBind(queueName, exchangeName, queueName);
        }

        private void IssueDeclarationWithoutBind(AutoConnection sender, IModel model)
        {
            model.ExchangeDeclare(exchangeName, "topic", true);
        }

        public void Declare()
        {
            this.autoConnection.Utilize();
        }
    }
}
