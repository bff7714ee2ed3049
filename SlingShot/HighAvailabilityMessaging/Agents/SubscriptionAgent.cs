using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using log4net;

using SlingShot.HighAvailabilityMessaging.Utilities;
using SlingShot.HighAvailabilityMessaging.MessagingTypes;

namespace SlingShot.HighAvailabilityMessaging.Agents
{
	/// <summary>
	/// Summary description for SubscriptionAgent.
	/// </summary>
	public class SubscriptionAgent
	{
		public delegate void OnFrameReceivedDelegate(Frame frame, string replyTo);

		private ILog log = LogManager.GetLogger("SubscriptionAgent");
		private ILog detailLog = LogManager.GetLogger("SubscriptionAgent-Detail");
		private Queue inbox;
		private bool reconnectNeeded;
		private Thread theThread;
		private AutoConnection autoConnection;
		private OnFrameReceivedDelegate frameReceivedHandler;
		private string queueName;
		private int messageCheckInterval;
		private ManualResetEvent m_quitEvent = new ManualResetEvent(false);

		#region Constructors for SubscriptionAgent

		public SubscriptionAgent(AutoConnection autoConnection, string queueName)
		{    
			SetRequiredMembers(autoConnection, queueName);
		}
		
		public SubscriptionAgent(AutoConnection autoConnection, string queueName, ILog log)
		{    
			this.log = log;
			SetRequiredMembers(autoConnection, queueName);
		}

		public SubscriptionAgent(AutoConnection autoConnection, string queueName, ILog log, int messageCheckInterval)
		{    
			this.log = log;
			SetRequiredMembers(autoConnection, queueName);

			this.messageCheckInterval = messageCheckInterval;
		}

		#endregion

		#region Public Properties for SubscriptionAgent

		public AutoConnection AutoConnection
		{
			get{ return autoConnection; }
		}

		public OnFrameReceivedDelegate FrameReceivedHandler 
		{
			get{ return frameReceivedHandler; }
			set{ frameReceivedHandler = value; }
		}

		public string QueueName
		{
			get{ return queueName; }
			set
			{ 
				// Set up new channel and queue info
				if(queueName != value)
				{
					// Old connection is invalid
					queueName = value;				
					reconnectNeeded = true;
				}
			}
		}

		public int MessageCheckInterval
		{
			get{ return messageCheckInterval; }
			set{ messageCheckInterval = value; }
		}

		#endregion

		#region AMQP Publishing Properties

		public string HostName
		{
			get{ return autoConnection.ConnectionFactory.HostName; } 
			set
			{
				if (autoConnection.ConnectionFactory.HostName != value)
				{
					autoConnection.ConnectionFactory.HostName = value; 
					reconnectNeeded = true;
				}
			}
		}

		public int Port
		{
			get{ return autoConnection.ConnectionFactory.Port; }
			set
			{
				if (autoConnection.ConnectionFactory.Port != value)
				{
					autoConnection.ConnectionFactory.Port = value;
					reconnectNeeded = true;
				}
			}
		}

		public string UserName
		{
			get{ return autoConnection.ConnectionFactory.UserName; }
			set
			{
				if (autoConnection.ConnectionFactory.UserName != value)
				{
					autoConnection.ConnectionFactory.UserName = value;
					reconnectNeeded = true;
				}
			}
		}

		public string Password
		{
			get{ return autoConnection.ConnectionFactory.Password; } 
			set
			{
				if (autoConnection.ConnectionFactory.Password != value)
				{
					autoConnection.ConnectionFactory.Password = value;
					reconnectNeeded = true;
				}
			}
		}

		#endregion

		#region Helper Methods for SubscriptionAgent

		private void ConsumeMessages(AutoConnection sender, IModel channel)
		{
			// Set QueueingBasicConsumer and tell the channel to consume from designated queue.
			QueueingBasicConsumer consumer = new QueueingBasicConsumer(channel);
			channel.BasicConsume(queueName, false, consumer); 	   
			
			log.DebugFormat("Consumer Tag: {0}", consumer.ConsumerTag);

			while(true)
			{
				detailLog.DebugFormat("Consumer Model: {0}", consumer.Model);

				// A closed channel will quit us out of the while loop and attempt a reconnect to the channel
				if ((consumer.Model.IsOpen == false) || (consumer.IsRunning == false))
				{
					string message = string.Format("Lost connection to channel. [Queue Name: {0}]", queueName);
					throw new ChannelClosedException(message);
				}				

				// A reconnect is applicable when the connection string has changed. A value changing in the
				// connection factory does not actaully change the existing connection. This property allows
				// the connection to be changed.
				if (reconnectNeeded == true)
				{
					reconnectNeeded = false;
					string message = "Reconnecting to change config values";
					throw new ChannelClosedException(message);
				}

				BasicDeliverEventArgs deliveryArgs = null;
				object tempDeliveryArgs = null;

				// timeout here so that we can periodically check for the listen thread allowing someone else to own the
				// lock or that the task has been terminated.
				consumer.Queue.Dequeue(5000, out tempDeliveryArgs);
				
				detailLog.DebugFormat("Delivery Args: {0}", deliveryArgs);				

				if (tempDeliveryArgs == null)
				{
					log.DebugFormat("No new messages. Waiting for predefined message check interval. [Interval: {0}]", messageCheckInterval);

					// No new messages. Sleep until the MessageCheckInterval has expired.
					bool gotMessage = m_quitEvent.WaitOne(messageCheckInterval, false);
					 
					// Got message == true, quit event was set before MessageCheckInterval expired, STOP.
					// Timeout (Got message == false) before the quit signal was reveived, continue on.
					if (gotMessage == false)
					{
						continue;
					}
					else
					{
						break;
					}
				}

				// Convert tempDeliveryArgs to proper type
				deliveryArgs = (BasicDeliverEventArgs)tempDeliveryArgs;

				// Received frame was not originally sent form us.
				if (deliveryArgs.BasicProperties.ReplyTo != queueName)
				{
					// Do this so we can cast the serialized message below (which was done rabbitmq style)
					// into the proper Frame derived format.
					BinaryFormatter thawer = new BinaryFormatter();
					thawer.Binder = new FrameBinder();
					MemoryStream freezStream = new MemoryStream(deliveryArgs.Body);

					// Frame is unaware of what it was receiving; a body naming any other type is
					// refused and goes on as no frame.
					Frame frame = null;
					try
					{
						frame = (thawer.Deserialize(freezStream)) as Frame;
					}
					catch(SerializationException e)
					{
						log.Error("Received a message that is not a frame", e);
					}

					// Send frame to inbox for processing
					if (frameReceivedHandler != null)
					{
						try
						{
							frameReceivedHandler(frame, deliveryArgs.BasicProperties.ReplyTo);
						}
						catch(Exception e)
						{
							log.Error("An unhandled exception occured while receiving messages", e);
						}
					}
					else
					{
						log.ErrorFormat("No frame received handler defined, discarding. [Frame: {0}]", frame);
					}
				}
				else
				{
					log.DebugFormat("Received frame originating from subscribed queue, ignoring. [Queue Name: {0}]", queueName);
				}

				// Tell sevrer this message has been processed.
				// Pending ours and servers policy, this will we removed from the server.
				channel.BasicAck(deliveryArgs.DeliveryTag, false);
			}

			log.DebugFormat("No longer running, exiting subscription loop. [Queue Name: {0}]", queueName);
		}

		private void SetRequiredMembers(AutoConnection autoConnection, string queueName)
		{
			// Set required members
			this.autoConnection = autoConnection;
			this.autoConnection.ModelCallbackHandler = new AutoConnection.ModelCallbackDelegate(ConsumeMessages);

			// Initializing to a lower value as fire and forgetting the task seems to make the connection wait longer
			// before deciding to auto-disconnect.
			this.autoConnection.ConnectionFactory.RequestedHeartbeat = 10;
			this.queueName = queueName;

			// Initialize optional parameters with default values
			this.frameReceivedHandler = null;

			// Initialize collections
			this.inbox = new Queue();		

			// Initialize timings
			this.messageCheckInterval = 0;
		}

		#endregion

		#region Public Functions for SubscriptionAgent

		private void Subscribe()
		{
			try
			{
				autoConnection.Utilize();
			}
				// Possible exceptions
				// Authentication/Authorization Failure (Recheck UserName/Password Rights)
				// Cannot connect to message queue server (Check network settings/status.)
			catch(Exception e)
			{
				// Logged, and the background thread ends here; rethrown, it would end the process.
				log.Error("An unhandled exception occured while receiving messages", e);		
			}
				
			// Cleared only while it still holds this thread, so a newer thread stays stoppable.
			Interlocked.CompareExchange(ref theThread, null, Thread.CurrentThread);
		}

		public void StartSubscription()
		{
			FunctionLogger.Log(log, "SubscriptionAgent.StartSubscription");

			// Make sure any other subscription thread is stopped before we start a new one
			StopSubscription();
			
			theThread = new Thread(new ThreadStart(this.Subscribe));

			// Clear quit event before the thread runs, so a stop that comes before its first line still ends it
			m_quitEvent.Reset();

			// Set and start
			theThread.Name = "SubscriptionAgent Thread " + Environment.TickCount;
			theThread.IsBackground = true;
			theThread.Start();
		}

		public void StopSubscription()
		{
			// Block until quit completed; to return promptly, make sure the Heartbeat interval is small.
			// The thread clears theThread as it ends, so join the one read here.
			Thread thread = theThread;
			if (thread != null)
			{
				// Attempt to gracefully disconnect
				m_quitEvent.Set();

				// Stop automatica reconnects. We need this before we join the thread.
				// Other wise the thread could be stopped up since the Join could get called
				// while it is attempting to re-connect
				autoConnection.StopAutoConnecting();
				
				// Threads are cool, someone needs to Join them.
				thread.Join();
				theThread = null;
			}
		}

		#endregion

		/// <summary>
		/// Lets the formatter build only the frame types and the framework types their fields hold.
		/// </summary>
		private class FrameBinder : SerializationBinder
		{
			private static readonly Type[] fieldTypes = { typeof(Guid), typeof(Dictionary<string, string>),
				typeof(KeyValuePair<string, string>), EqualityComparer<string>.Default.GetType() };

			public override Type BindToType(string assemblyName, string typeName)
			{
				foreach (Type type in fieldTypes)
				{
					if (type.FullName == typeName)
					{
						return type;
					}
				}

				Type frameType = typeof(Frame).Assembly.GetType(typeName);
				if (frameType != null && frameType.Namespace == typeof(Frame).Namespace)
				{
					return frameType;
				}

				throw new SerializationException(string.Format("Not a frame type. [Type: {0}, {1}]", typeName, assemblyName));
			}
		}
	}
}
