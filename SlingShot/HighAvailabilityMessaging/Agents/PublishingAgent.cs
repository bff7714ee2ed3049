using System;
using System.IO;
using System.Collections;
using System.Threading;
using System.Runtime.Serialization.Formatters.Binary;

using RabbitMQ.Client;
using log4net;

using SlingShot.HighAvailabilityMessaging.Utilities;
using SlingShot.HighAvailabilityMessaging.MessagingTypes;

namespace SlingShot.HighAvailabilityMessaging.Agents
{
	/// <summary>
	/// Summary description for PublishingAgent.
	/// </summary>
	public class PublishingAgent
	{
		public delegate void OnFrameSentDelegate(Frame frame, string route);

		private ILog log = LogManager.GetLogger("PublishingAgent");
		private ManualResetEvent m_quitEvent = new ManualResetEvent(false);
		private Queue outbox;
		private bool reconnectNeeded;
		private Thread theThread;
		private string replyTo;
		private string exchange;
		private string routingKey = "";
		private AutoConnection autoConnection;
		private OnFrameSentDelegate frameSentHandler;

		#region Constructors for PublishingAgent

		/// <summary>
		/// This constructor uses the default logger
		/// </summary>
		public PublishingAgent(AutoConnection autoConnection, string exchange, string replyTo)
		{    
			SetRequiredMembers(autoConnection, exchange, replyTo);
		}	
		
		/// <summary>
		/// This constructor allows the user tp define the logger.
		/// </summary>
		public PublishingAgent(AutoConnection autoConnection, string exchange, string replyTo, ILog log)
		{    
			this.log = log;

			SetRequiredMembers(autoConnection, exchange, replyTo);
		}

		public PublishingAgent(AutoConnection autoConnection, string exchange, string replyTo, ILog log, string routingKey)
		{    
			this.log = log;

			SetRequiredMembers(autoConnection, exchange, replyTo);

			this.routingKey = routingKey;
		}

		#endregion

		#region Public Properties for PublishingAgent


		/// <summary>
		/// Snapshot of whether the outbox is currently empty.
		/// </summary>
		public bool Idle
		{
			get
			{
				bool result;

				lock (outbox)
				{
					result = (outbox.Count == 0);
				}

				return result;
			}
		}

		public string ReplyTo
		{
			get{ return replyTo; }
			set{ replyTo = value; }
		}

		public string RoutingKey
		{
			get{ return routingKey; }
		}

		public string Exchange
		{
			get{ return exchange; }
			set{ exchange = value; }
		}

		public AutoConnection AutoConnection
		{
			get{ return autoConnection; }
		}

		public OnFrameSentDelegate FrameSentHandler 
		{
			get{ return frameSentHandler; }
			set{ frameSentHandler = value; }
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

		#region Helper Methods for PublishingAgent

		private void SetRequiredMembers(AutoConnection autoConnection, string exchange, string replyTo)
		{
			// Set required members
			this.autoConnection = autoConnection;
			this.autoConnection.ModelCallbackHandler = new AutoConnection.ModelCallbackDelegate(PublishMessages);

			// Initializing to a lower value as fire and forgetting the task seems to make the connection wait longer
			// before deciding to auto-disconnect.
			this.autoConnection.ConnectionFactory.RequestedHeartbeat = 10;
			this.exchange = exchange;
			this.replyTo = replyTo;

			// Initialize collections
			this.outbox = new Queue();
		}

		private Message TakeFromOutbox()
		{
			lock(outbox)
			{
				if (outbox.Count > 0)
				{					
					return outbox.Dequeue() as Message;
				}
			}
			
			return null;
		}

		private byte[] DumpFrameToBytes(Frame frame)
		{
			// Serialize frame
			BinaryFormatter freezer = new BinaryFormatter();
			MemoryStream freezStream = new MemoryStream();
			freezer.Serialize(freezStream, frame);
			return freezStream.ToArray();
		}

		private void Publish()
		{
			try
			{
				try
				{
					autoConnection.Utilize();
					log.DebugFormat("Finished connection utilization. [Exchange: {0}]", exchange);
				}    
				catch(Exception e)
				{
					// Logged, and the background thread ends here; rethrown, it would end the process.
					log.Error("An unhandled exception occured while publishing messages", e);	
				}
			}
				// Gaurantees theThread is reset and can be started again later, unless it already holds a newer thread.
			finally
			{
				Interlocked.CompareExchange(ref theThread, null, Thread.CurrentThread);
			}
		}

		private void AddMessageToOutbox(Message message)
		{
			lock(outbox)
			{
				outbox.Enqueue(message);
			}
		}

		private void OnFrameSent(Frame frame, string route)
		{
			if (frameSentHandler != null)
			{
				// The frame is already published, so a failing handler must not put it back in the outbox.
				try
				{
					frameSentHandler(frame, route);
				}
				catch(Exception e)
				{
					log.Error("An unhandled exception occured in the frame sent handler", e);
				}
			}
		}

		private void PublishMessages(AutoConnection sender, IModel model)
		{
			// take message out of outbox
			// publish message
			// repeat while holding a new model and communicating on it until it closes
			while(true)
			{
				// A reconnect is applicable when the connection string has changed. A value changing in the
				// connection factory does not actaully change the existing connection. This property allows
				// the connection to be changed.
				if (reconnectNeeded == true)
				{
					reconnectNeeded = false;
					string reconnectMessage = "Reconnecting to change config values";
					log.Info(reconnectMessage);
					throw new ChannelClosedException(reconnectMessage);
				}

				Message message = TakeFromOutbox();
				
				try 
				{
					if (message != null)
					{								
						byte[] payload = DumpFrameToBytes(message.Frame);

						// Create properties
 						IBasicProperties props = model.CreateBasicProperties();
						
						props.ReplyTo = replyTo;
            
						// This would seem exhange name, but it is actually the routing key user for topic exchanges
						string route = routingKey;

						if (message.Destination != null)
						{
							route = message.Destination;
						}

						// Send it out.
 						model.BasicPublish(exchange, route, false, message.Immediate, props, payload);
            
						// Report what was sent
						OnFrameSent(message.Frame, route);
					}
					else 
					{
						// Sleep for 100ms to give the consumer agents time to recover from any errors
						bool gotMessage = m_quitEvent.WaitOne(100, false);

						if (gotMessage == true)
						{
							break;
						}
					}
				}
					// Presently we let the user either pick up errors from the autoConnection
					// or follow up on the state of the individual messages. We
					// cannot assume all user will perform both errors. At the very least
					// they should catch Exceptions on the autoConnection.
				catch(Exception e)
				{
					string error = string.Format("An exception occured while publishing message. Re-adding to outbox. [Message: {0}]", message);
					log.Error(error, e);

					// Re-add the message to the outbox.
					AddMessageToOutbox(message);

					// This is a bit strange. This error needs to be surfaced up so we can attempt at a connection retry
					// but we also need to re-add the message and continue the while loop to service additional items in the outbox.
					throw;
				}
			}

			log.DebugFormat("No longer running, exiting publishing loop. [Exchange Name: {0}]", exchange);
		}

		#endregion

		#region Public Functions for PublishingAgent

		public void AddToOutbox(Frame frame)
		{
			FunctionLogger.Log(log, "PublishingAgent.AddToOutbox", frame);

			Message message = new Message(frame);
			AddMessageToOutbox(message);
		}

		public void AddToOutbox(Frame frame, string destination)
		{
			FunctionLogger.Log(log, "PublishingAgent.AddToOutbox", frame, destination);

			Message message = new Message(frame, destination);
			AddMessageToOutbox(message);
		}

		public void AddToOutbox(Frame frame, bool immediate)
		{
			FunctionLogger.Log(log, "PublishingAgent.AddToOutbox", frame, immediate);

			Message message = new Message(frame, immediate);
			AddMessageToOutbox(message);
		}

		public void StartPublishing()
		{
			FunctionLogger.Log(log, "PublishingAgent.StartPublishing");

			// Stop any other threads that we have running
			StopPublishing();
			
			theThread = new Thread(new ThreadStart(this.Publish));

			// Clear quit event before the thread runs, so a stop that comes before its first line still ends it
			m_quitEvent.Reset();

			// Set and start
			theThread.Name = "PublishingAgent Thread " + Environment.TickCount;
			theThread.IsBackground = true;
			theThread.Start();
		}

		public void StopPublishing()
		{
			// Block until quit completed; to return promptly, make sure the Heartbeat interval is small.
			// The thread clears theThread as it ends, so join the one read here.
			Thread thread = theThread;
			if (thread != null)
			{
				// Stop any automatic reconnects. We need this before we join the thread.
				// Other wise the thread could be stopped up since the Join could get called
				// while it is attempting to re-connect
				autoConnection.StopAutoConnecting();

				// Attempt to gracefully disconnect
				m_quitEvent.Set();

				// Threads are cool, someone needs to Join them.
				thread.Join();
				theThread = null;
			}
		}

		#endregion
	}
}
