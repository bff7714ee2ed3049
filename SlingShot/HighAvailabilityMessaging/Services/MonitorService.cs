/*
 * Listens on a fanout-bound queue for heartbeat and file-status frames and keeps two in-memory
 * views: file transfers in ActiveFiles and device connections in ActiveConnections.
 * MonitorServiceFactory builds one AutoConnection, declares the exchange and an auto-deleting
 * queue through MonitorServiceMQRequisites, and hands a SubscriptionAgent to MonitorService with a
 * ten-minute expiry. Received frames are routed by type in OnFrameReceived, while a
 * System.Threading timer clears old completed transfers on a pool thread. Callers read the state
 * through GetActiveFiles and GetAllConnections once StartMonitoring has begun the subscription.
 */
using System;
using System.Threading;
using SlingShot.HighAvailabilityMessaging.Utilities;
using SlingShot.HighAvailabilityMessaging.Agents;
using SlingShot.HighAvailabilityMessaging.MessagingTypes;
using RabbitMQ.Client;
using log4net;
using SlingShot.HighAvailabilityMessaging.Services.FileTransfer;
using SlingShot.HighAvailabilityMessaging.Services.Monitor;

namespace SlingShot.HighAvailabilityMessaging.Services
{
	/// <summary>
	/// This module is responsable for declare MQ modules.
	/// </summary>
	public class MonitorServiceMQRequisites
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
		public MonitorServiceMQRequisites(AutoConnection autoConnection, string exchangeName, string queueName)
		{
			this.exchangeName = exchangeName;
			this.queueName = queueName;
			this.autoConnection = autoConnection;
			// Takes over the connection's model callback; the factory shares this AutoConnection
			// with the SubscriptionAgent it creates next.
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
			
			// Declare a non-durable queue that is deleted automatically once it is no longer used.
			model.QueueDeclare(queueName, false, false, true, new System.Collections.Generic.Dictionary<string, object>());
			// A fanout exchange ignores the empty routing key, so every message published to the
			// exchange reaches this queue.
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
	/// This class is responsable for generating Monitor Service instance
	/// </summary>
	public static class MonitorServiceFactory
	{
        private static readonly ILog LOG = log4net.LogManager.GetLogger("MonitorService");
		/// <summary>
		/// Create MonitorService with a set of parameters
		/// </summary>
		/// <param name="brokerHostName">The Host Name of the Broker</param>
		/// <param name="brokerUserName">The User Name that is used to login the Broker</param>
		/// <param name="brokerPassword">The Password that is used to login the Broker</param>
		/// <param name="brokerPort">The Port that the Broker is listing to</param>
		/// <param name="exchangeName">MonitorService's Exchange Name</param>
		/// <param name="queueName">MonitorService's Queue Name</param>
		/// <param name="maxConnectionAttemps">The maximum retry times to re-connect to Broker</param>
		/// <param name="reconnectDelay">Re-connect overage delay in minisecond</param>
		/// <returns>MonitorService</returns>
		public static MonitorService Create(string brokerHostName, string brokerUserName, string brokerPassword, int brokerPort,
			string exchangeName, string queueName,int maxConnectionAttemps, int reconnectDelay)
		{
			ConnectionFactory cfPublish = new ConnectionFactory();
			cfPublish.HostName = brokerHostName;
			cfPublish.UserName = brokerUserName;
			cfPublish.Password = brokerPassword;
			cfPublish.Port = brokerPort;

			// Unlike the timestamp factory, a single connection carries both the declaration and
			// the subscription.
			AutoConnection autoConnection = new AutoConnection(cfPublish, maxConnectionAttemps, reconnectDelay);
	
			MonitorServiceMQRequisites requisites = new MonitorServiceMQRequisites(autoConnection, exchangeName, queueName);
			requisites.Declare();

			SubscriptionAgent subscription = new SubscriptionAgent(autoConnection, queueName);

			// Completed transfers are kept ten minutes: TimeSpan(0, 10, 0) is hours, minutes,
			// seconds.
			return new MonitorService(subscription, new TimeSpan(0, 10, 0));
		}
	}

	/// <summary>
	/// This class is responsable for listening to file transfer and heartbeat status messages
	/// and keeping track of active files and connections
	/// </summary>
	public class MonitorService
	{
        /// <summary>
        /// Entries are created and updated from OnFrameReceived and cleared from the timer thread,
        /// so ActiveFiles is reached from two threads.
        /// </summary>
        ActiveFiles activeFileContext;
        ActiveConnections activeConnectionContext;
        /// <summary>
        /// Serves both as the timer period and as the age a completed transfer must reach before it
        /// is removed.
        /// </summary>
        TimeSpan expiredTime;
        //Timer for clearing expired messages, fires once per expiredTime.
        Timer clearExpiredMessageTimer;
      
		private SubscriptionAgent subscription;
        private ILog log = LogManager.GetLogger("MonitorService");

		/// <summary>
		/// This constructor create a MonitorService
		/// </summary>
		/// <param name="subscription">The subscription that the service use to listen to status messages</param>
		/// <param name="expiredTime">How long completed file transfers are kept before they are cleared</param>
		public MonitorService(SubscriptionAgent subscription, TimeSpan expiredTime)
		{
			this.subscription = subscription;
			// Replaces the subscription's received handler, so this SubscriptionAgent serves only
			// this service.
			this.subscription.FrameReceivedHandler = new SubscriptionAgent.OnFrameReceivedDelegate(OnFrameReceived);
			this.expiredTime = expiredTime;
            // Initialize ActiveFiles;
            activeFileContext = new ActiveFiles();
            // Initialize ActiveConnections;
            activeConnectionContext = new ActiveConnections();
            // Initialize Timer. No start delay and no repetition.
            clearExpiredMessageTimer = new Timer(ClearExpiredMessages, 0, 0, 0);
            // restart the timer with time interval of expiredTime.
            Int64 expriedTimerMS = Convert.ToInt64(expiredTime.TotalMilliseconds);
            // With the factory's ten minutes this is 600000 ms for both the first delay and the
            // period, so clearing runs every ten minutes from construction, even before
            // StartMonitoring is called.
            clearExpiredMessageTimer.Change(expriedTimerMS, expriedTimerMS);
		}

		/// <summary>
		/// The MessageSubscriptionAgent that monitor service using
		/// </summary>
		public SubscriptionAgent Subscription
		{
			get
			{
				return this.subscription;
			}
		}

		//--------------------------------------------------------------
		/// <summary>
		/// Monitor will try to extract FrameHeartBeatStatus or FrameFileStatus, 
		/// </summary>
		/// <param name="frame">Received Frame</param>
		/// <param name="replyTo">ReplyTo routeKey</param>
		private void OnFrameReceived(Frame frame,string replyTo)
		{
            // Heartbeats go only to the connection view and stop here; replyTo identifies the
            // sender in both views.
            if(frame.Type == FrameType.HeartBeatStatus)
            {
                activeConnectionContext.UpdateStatus(frame as FrameHeartBeatStatus, replyTo);
                return;
            }

            // Any FrameFileStatus subclass passes this cast; frames of other classes are dropped
            // silently.
            FrameFileStatus fileStatus = frame as FrameFileStatus;
            if(fileStatus != null)
            {
                activeFileContext.UpdateStatus(fileStatus, replyTo);
                // Only receiving progress and receive completion trigger a connection check, keyed
                // by the same replyTo that identified the reporter.
                if(frame.Type == FrameType.FileReceivedCompletedStatus
                    || frame.Type == FrameType.FileReceivedStatus)
                {
                    // check hearbeat status
                    activeConnectionContext.CheckConnectionStatus(replyTo);
                }
            }
		}

        private void ClearExpiredMessages(object state)
        {
            // The cutoff is now minus expiredTime: with ten minutes, a Completed transfer last
            // updated eleven minutes ago is removed and one updated nine minutes ago stays.
            DateTime activeTime = DateTime.Now.AddTicks(-expiredTime.Ticks);
            // Runs on a thread-pool thread, concurrently with frame handling, and touches only
            // Completed entries.
            activeFileContext.ClearCompletedFiles(activeTime);
        }

		/// <summary>
		/// Start the Monitor Service
		/// </summary>
		public void StartMonitoring()
		{
			// Only the subscription starts here; the cleanup timer is already running from the
			// constructor.
			subscription.StartSubscription();
		}

        /// <summary>
        /// Get a list of active files managed by the Monitor
        /// </summary>
        /// <returns>Active FileTransferInfo Array</returns>
        public FileTransferInfo[] GetActiveFiles()
        {
            return activeFileContext.GetActiveFiles();
        }

        /// <summary>
        /// Returns what ActiveConnections.GetConnections gives, with no further filtering.
        /// </summary>
        public DeviceConnectionInfo[] GetAllConnections()
        {
            return activeConnectionContext.GetConnections();
        }
    }
}
