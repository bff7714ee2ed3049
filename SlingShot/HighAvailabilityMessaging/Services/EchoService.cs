/*
 * Echoes frames back to the broker: any non-echo frame that arrives on the subscription is wrapped
 * in a FrameEcho and queued on the publisher, and each frame the publisher reports as sent is
 * passed to the caller's handler. The constructor takes over the single sent and received handlers
 * of both agents, so the agents should not be shared with another service, and nothing moves until
 * StartEchoing starts them.
 */
using System;
using SlingShot.HighAvailabilityMessaging.MessagingTypes;
using SlingShot.HighAvailabilityMessaging.Agents;

namespace SlingShot.HighAvailabilityMessaging.Services
{
	/// <summary>
	/// This module contains message related services that clients can use them
	/// </summary>
	public class EchoService
	{
		private OnEchoSentDelegate echoSentHandler;
		private PublishingAgent publisher;
		private SubscriptionAgent subscription;

		/// <summary>
		/// This constructor create an EchoService
		/// </summary>
		/// <param name="publisher">This publisher that the service use to publish EchoMessages</param>
		/// <param name="subscription">The subscription that the service use to listen to incoming messages</param>
		/// <param name="echoSentHandler">OnEchoSentDelegate that handles EchoMessages sent out</param>
		public EchoService(PublishingAgent publisher, SubscriptionAgent subscription, OnEchoSentDelegate echoSentHandler)
		{
			this.publisher = publisher;
			// Assigns rather than adds, replacing any FrameSentHandler the agent already had.
			this.publisher.FrameSentHandler = new PublishingAgent.OnFrameSentDelegate(OnEchoFrameSent);
			this.subscription = subscription;
			this.subscription.FrameReceivedHandler = new SubscriptionAgent.OnFrameReceivedDelegate(OnFrameReceieved);
			this.echoSentHandler = echoSentHandler;
		}

		/// <summary>
		/// This delegate that points to the method which handled the EchoMessages the service sent out
		/// </summary>
		public OnEchoSentDelegate EchoSentHandler
		{
			get
			{
				return this.echoSentHandler;
			}
		}

		/// <summary>
		/// The MessagePublishingAgent that echo service using
		/// </summary>
		public PublishingAgent Publisher
		{
			get
			{
				return this.publisher;
			}
		}

		/// <summary>
		/// The MessageSubscriptionAgent that echo service using
		/// </summary>
		public SubscriptionAgent Subscription
		{
			get
			{
				return this.subscription;
			}
		}

		/// <summary>
		/// When publisher send out a FrameEcho, casting Frame to FrameEcho and pass it to what user
		/// set SentHandler to
		/// </summary>
		/// <param name="echoFrame">The echo frame sent out</param>
		/// <param name="route">The route this echo is sent to</param>
		private void OnEchoFrameSent(Frame echoFrame, string route)
		{
			// echoSentHandler must not be null, and a sent frame that is not a FrameEcho reaches
			// it as null because of the as cast.
			echoSentHandler(this,(echoFrame as FrameEcho));			
		}

		private void OnFrameReceieved(Frame frame,string replyTo)
		{
			//Avoid endless echoing
			if (frame.Type != FrameType.Echo)
			{
				FrameEcho echoFrame = new FrameEcho(frame);
				// Only queued here; sending is left to the publisher, which must have been started
				// by StartEchoing.
				publisher.AddToOutbox(echoFrame);
			}
		}

		/// <summary>
		/// Start the Echo Service
		/// </summary>
		public void StartEchoing()
		{
			// Both agents are started together, and received frames are only queued, so the
			// publisher has to be running for any echo to go out.
			publisher.StartPublishing();
			subscription.StartSubscription();
		}

		/// <summary>
		/// User defined delegate
		/// </summary>
		/// <param name="sender">The sender of the echo frame</param>
		/// <param name="echoSent">The sent EchoFrame</param>
		public delegate void OnEchoSentDelegate(EchoService sender, FrameEcho echoSent);
	}
}
