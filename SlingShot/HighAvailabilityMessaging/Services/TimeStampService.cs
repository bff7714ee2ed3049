/*
 * Sends a FrameTimestamp to the broker every ten seconds and reports both each stamp sent and each
 * stamp that comes back wrapped in a FrameEcho. TimeStampServiceFactory builds two AutoConnections
 * from one ConnectionFactory, declares a fanout exchange and its bound queue on the publishing
 * connection, then wraps a PublishingAgent and a SubscriptionAgent in a TimeStampService.
 * TimeStampServiceMQRequisites holds declaration steps and hands them to its AutoConnection as a
 * callback. TimeStampService replaces the agents' sent and received handlers, filters received
 * frames down to echoed timestamps, and starts its timer in StartReporting.
 */
using System;
using SlingShot.HighAvailabilityMessaging.Utilities;
using SlingShot.HighAvailabilityMessaging.Agents;
using SlingShot.HighAvailabilityMessaging.MessagingTypes;
using RabbitMQ.Client;
using System.Windows.Forms;

namespace SlingShot.HighAvailabilityMessaging.Services
{
	/// <summary>
	/// This module is responsable for declare MQ modules.
	/// </summary>
	public class TimeStampServiceMQRequisites
	{
		private string exchangeName;
		private string queueName;
		private AutoConnection autoConnection;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="autoConnection">The AutoConnection owned by Service Class.</param>
		/// <param name="exchangeName">Exchange name</param>
		/// <param name="queueName">Bound-queue name</param>
		public TimeStampServiceMQRequisites(AutoConnection autoConnection, string exchangeName, string queueName)
		{
			this.exchangeName = exchangeName;
			this.queueName = queueName;
			this.autoConnection = autoConnection;
			// Registers IssueDeclaration as the connection's model callback, replacing any earlier
			// one, so the exchange and queue are declared through whatever IModel the
			// AutoConnection supplies.
			this.autoConnection.ModelCallbackHandler = new AutoConnection.ModelCallbackDelegate(IssueDeclaration);
		}

		/// <summary>
		/// The ExchangeName
		/// </summary>
		public string ExchangeName
		{
			get
			{
				return this.exchangeName;
			}
		}

		/// <summary>
		/// The QueueName
		/// </summary>
		public string QueueName
		{
			get
			{
				return this.queueName;
			}
		}

		/// <summary>
		/// TheAutoConnection
		/// </summary>
		public AutoConnection AutoConnection
		{
			get
			{
				return this.autoConnection;
			}
		}

		/// <summary>
		/// Implement MQ modules' declairation using IModel
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="model"></param>
		private void IssueDeclaration(AutoConnection sender, IModel model)
		{
			//Use fanout exchange to broadcast the messages
			model.ExchangeDeclare(exchangeName, "fanout", true);
			// Durable, non-exclusive and not auto-deleted, so the queue outlives this connection
			// and a broker restart; the arguments are left empty.
			model.QueueDeclare(queueName, true, false, false, new System.Collections.Generic.Dictionary<string, object>());
			// A fanout exchange ignores the routing key, so the empty key still delivers every
			// message published to the exchange into this queue.
			model.QueueBind(queueName, exchangeName, "");
		}

		/// <summary>
		/// Use AutoConnection to declare the Exchange/Queue.
		/// </summary>
		public void Declare()
		{
			autoConnection.Utilize();
		}
	}

	/// <summary>
	/// This class is responsable for generating TimeStamp Service instance
	/// </summary>
	public static class TimeStampServiceFactory
	{
		/// <summary>
		/// Create TimeStampService with a set of parameters
		/// </summary>
		/// <param name="brokerHostName">The Host Name of the Broker</param>
		/// <param name="brokerUserName">The User Name that is used to login the Broker</param>
		/// <param name="brokerPassword">The Password that is used to login the Broker</param>
		/// <param name="brokerPort">The Port that the Broker is listing to</param>
		/// <param name="exchangeName">TimeStampService's Exchange Name</param>
		/// <param name="queueName">TimeStampService's Queue Name</param>
		/// <param name="maxConnectionAttemps">The maximum retry times to re-connect to Broker</param>
		/// <param name="reconnectDelay">Re-connect overage delay in minisecond</param>
		/// <param name="timestampSentHandler">A delegate that points to a method handling TimeStamps sent out(any user could implement it)</param>
		/// <param name="timestampEchoHandler">A delegate that points to a method handling TimeStamps echoed back(any user could implement it)</param>
		/// <returns>TimeStampService</returns>
		public static TimeStampService Create(string brokerHostName, string brokerUserName, string brokerPassword, int brokerPort, 
            string exchangeName, string queueName,int maxConnectionAttemps, int reconnectDelay, 
            TimeStampService.OnTimeStampSentDelegate timestampSentHandler, TimeStampService.OnEchoedStampDelegate timestampEchoHandler)
		{
			// One ConnectionFactory configures both connections below; only host, user, password
			// and port are set, and the rest keep the library defaults.
			ConnectionFactory cfPublish = new ConnectionFactory();
			cfPublish.HostName = brokerHostName;
			cfPublish.UserName = brokerUserName;
			cfPublish.Password = brokerPassword;
			cfPublish.Port = brokerPort;
			AutoConnection publishConnection = new AutoConnection(cfPublish, maxConnectionAttemps, reconnectDelay);

			// A second AutoConnection with the same settings, so the publisher and the
			// subscription do not share a connection.
			AutoConnection subscribeConnection = new AutoConnection(cfPublish, maxConnectionAttemps, reconnectDelay);
	
			MonitorServiceMQRequisites requisites = new MonitorServiceMQRequisites(publishConnection, exchangeName, queueName);
			requisites.Declare();

			PublishingAgent publisher = new PublishingAgent(publishConnection, exchangeName, queueName);
			SubscriptionAgent subscription = new SubscriptionAgent(subscribeConnection, queueName);

			// The service constructor, not the factory, wires the agents' handlers, and nothing is
			// started until StartReporting is called.
			return new TimeStampService(publisher, subscription, timestampSentHandler, timestampEchoHandler);
		}
	}

	/// <summary>
	/// This class is responsable for constructing TimeStampMessages and sending periodically, and for listening 
	/// and managing EchoedTimestampMessages
	/// </summary>
	public class TimeStampService
	{
		private OnTimeStampSentDelegate timestampSentHandler;
		private OnEchoedStampDelegate timestampEchoHandler;
		private PublishingAgent publisher;
		private SubscriptionAgent subscription;

		/// <summary>
		/// This constructor create a TimeStampServices
		/// </summary>
		/// <param name="publisher">A publisher that the service use to publish TimeStampMessages</param>
		/// <param name="subscription">The subscription that the service use to listen to EchoedStampMessages</param>
		/// <param name="timestampSentHandler">OnTimestampSentDelegate that handles TimeStampMessages sent out</param>
		/// <param name="timestampEchoHandler">OnEchoedStampDelegate that handles echoed TimeStampMessages back</param>
		public TimeStampService(PublishingAgent publisher, SubscriptionAgent subscription, OnTimeStampSentDelegate timestampSentHandler, OnEchoedStampDelegate timestampEchoHandler)
		{
			this.publisher = publisher;
			// Assigns over the agent's FrameSentHandler, so this publisher should not also serve
			// an EchoService, whose constructor does the same.
			this.publisher.FrameSentHandler = new PublishingAgent.OnFrameSentDelegate(OnTimestampSent);
			this.subscription = subscription;
			// Likewise replaces the subscription's FrameReceivedHandler.
			this.subscription.FrameReceivedHandler = new SubscriptionAgent.OnFrameReceivedDelegate(OnFrameReceived);
			this.timestampSentHandler = timestampSentHandler;
			this.timestampEchoHandler = timestampEchoHandler;
		}

		/// <summary>
		/// This delegate that points to the method which handled the TimeStampMessages the service sent out
		/// </summary>
		public OnTimeStampSentDelegate TimestampSentHandler
		{
			get
			{
				return this.timestampSentHandler;
			}
		}

		/// <summary>
		/// This delegate that points to the method which handled the EchoedStampMessages the service received
		/// </summary>
		public OnEchoedStampDelegate TimestampEchoHandler
		{
			get
			{
				return this.timestampEchoHandler;
			}
		}

		/// <summary>
		/// The MessagePublishingAgent that time stamp service using
		/// </summary>
		public PublishingAgent Publisher
		{
			get
			{
				return this.publisher;
			}
		}

		/// <summary>
		/// The MessageSubscriptionAgent that timestamp service using
		/// </summary>
		public SubscriptionAgent Subscription
		{
			get
			{
				return this.subscription;
			}
		}

		/// <summary>
		/// When timer touches the interval value, ths method fires to add FrameTimestamp message to Outbox
		/// </summary>
		/// <param name="source">Timer</param>
		/// <param name="e">EventArgs</param>
		private void SendTimeHandler(object source, EventArgs e)
		{
			// Each tick queues a fresh FrameTimestamp; sending it is left to the publisher.
			FrameTimestamp frame = new FrameTimestamp();
			publisher.AddToOutbox(frame);
		}

		/// <summary>
		/// When publisher send out a FrameTimestamp, casting Frame to FrameTimestamp and pass it to what user
		/// set SentHandler to
		/// </summary>
		/// <param name="timestampFrame">The time stamp sent out</param>
		/// <param name="route">The route this timestamp is sent to</param>
		private void OnTimestampSent(Frame timestampFrame, string route)
		{
			// The handler must not be null, and a sent frame that is not a FrameTimestamp reaches
			// it as null through the as cast.
			timestampSentHandler(this,(timestampFrame as FrameTimestamp));			
		}

		/// <summary>
		/// When one FrameEcho is received, to check whether FrameEcho is before reolve it to FrameTimestamp
		/// and pass it to what user set EchoHandler to
		/// </summary>
		/// <param name="frame">The EchoFrame received</param>
		/// <param name="replyTo">The route that the frame is received</param>
		private void OnFrameReceived(Frame frame,string replyTo)
		{
			// Only echoes are of interest; plain timestamps and every other frame type are
			// ignored.
			if (frame.Type == FrameType.Echo)
			{
				FrameEcho echoFrame = frame as FrameEcho;
				// Frames echoed from anything other than a timestamp are dropped silently, and the
				// echoed FrameTimestamp itself is passed on, not the FrameEcho around it.
				if (echoFrame.EchoedFrame.Type == FrameType.TimeStamp)
				{
					FrameTimestamp echoedTimeStamp = echoFrame.EchoedFrame as FrameTimestamp;
					timestampEchoHandler(this, echoedTimeStamp);
				}
			}
		}

		/// <summary>
		/// Start the Time Report Service
		/// </summary>
		public void StartReporting()
		{
			// Each call starts the agents and creates a further timer, so a second call doubles
			// the rate of timestamps.
			publisher.StartPublishing();
			subscription.StartSubscription();

			//Set the timer
			Timer timer = new Timer();
			// 10000 ms means one FrameTimestamp every 10 seconds, with the first one sent 10
			// seconds after start rather than immediately.
			timer.Interval = 10000;
			// This is a Windows Forms timer, so Tick runs on the thread that created it and only
			// while that thread pumps messages; StartReporting has to be called from a UI thread
			// with a message loop.
			timer.Tick += new EventHandler(SendTimeHandler);
			timer.Enabled = true;
		}
		/// <summary>
		/// User defined delegate
		/// </summary>
		/// <param name="sender">The sender of Timestamp echo</param>
		/// <param name="echoedTimeStamp">The echoed TimeStampFrame</param>
		public delegate void OnEchoedStampDelegate(TimeStampService sender, FrameTimestamp echoedTimeStamp);

		/// <summary>
		/// User defined delegate
		/// </summary>
		/// <param name="sender">The send of Timestamp frame</param>
		/// <param name="timeStamp">The sent TimeStampFrame</param>
		public delegate void OnTimeStampSentDelegate(TimeStampService sender, FrameTimestamp timeStamp);
	}
}
