/*
 * Receives frames from a SubscriptionAgent and routes each one by its type to a caller-supplied
 * callback: one for part progress, one for whole-file completion and one for file availability.
 * Building the service wires OnFrameReceived into the subscription, but callbacks only fire after
 * StartListening starts that subscription; StopListening stops it. A callback left null is
 * skipped. Some frame types are handled by other services, so they are ignored here without
 * logging; any other type is logged as an error and dropped.
 */
using System;
using log4net;
using SlingShot.HighAvailabilityMessaging.Agents;
using SlingShot.HighAvailabilityMessaging.MessagingTypes;

namespace SlingShot.HighAvailabilityMessaging.Services
{
    public class FileStatusListenerService
    {
        private static readonly ILog LOG =
               LogManager.GetLogger("FileStatusListenerService");

        /// <summary>
        /// Called for FrameFileReceivedStatus frames, which report progress on part of a file.
        /// </summary>
        private OnPartReceivedStatusDelegate partReceivedStatusHandler;

        /// <summary>
        /// Called for FrameFileReceivedCompletedStatus frames.
        /// </summary>
        private OnFileReceivedStatusDelegate fileReceivedStatusHandler;

        /// <summary>
        /// Stays null unless the four-argument constructor is used.
        /// </summary>
        private OnFileAvailableStatusDelegate fileAvailableStatusHandler;

        /// <summary>
        /// The agent whose FrameReceivedHandler this class overwrites in SetRequiredMembers.
        /// </summary>
        private SubscriptionAgent subscription;

        /// <summary>
        /// With this constructor, file-available frames have no handler and are skipped.
        /// </summary>
        public FileStatusListenerService(SubscriptionAgent subscription, OnFileReceivedStatusDelegate fileReceivedStatusHandler, OnPartReceivedStatusDelegate fileFrameReceivedStatusHandler)
        {
            FunctionLogger.Log(LOG, "FileStatusListenerService.ctor", subscription, fileReceivedStatusHandler, fileFrameReceivedStatusHandler,fileAvailableStatusHandler);
            SetRequiredMembers(subscription, fileReceivedStatusHandler, fileFrameReceivedStatusHandler);
        }

        public FileStatusListenerService(SubscriptionAgent subscription, OnFileReceivedStatusDelegate fileReceivedStatusHandler, OnPartReceivedStatusDelegate fileFrameReceivedStatusHandler, OnFileAvailableStatusDelegate fileAvailableStatusHandler)
        {
            FunctionLogger.Log(LOG, "FileStatusListenerService.ctor", subscription, fileReceivedStatusHandler, fileFrameReceivedStatusHandler, fileAvailableStatusHandler);
            SetRequiredMembers(subscription, fileReceivedStatusHandler, fileFrameReceivedStatusHandler);
            
            //Initialize events. 
            this.fileAvailableStatusHandler = fileAvailableStatusHandler;
        }

        public OnPartReceivedStatusDelegate PartReceivedStatusHandler
        {
            get { return partReceivedStatusHandler; }
        }

        public OnFileReceivedStatusDelegate FileReceivedStatusHandler
        {
            get { return fileReceivedStatusHandler; }
        }

        public FileStatusListenerService.OnFileAvailableStatusDelegate FileAvailableStatusHandler
        {
            get { return fileAvailableStatusHandler; }
        }

        public SubscriptionAgent Subscription
        {
            get { return subscription; }
        }

        /// <summary>
        /// The handler is set with a plain assignment, so whatever FrameReceivedHandler the agent
        /// held before is replaced by this service's dispatcher.
        /// </summary>
        private void SetRequiredMembers(SubscriptionAgent subscription, OnFileReceivedStatusDelegate fileReceivedStatusHandler, OnPartReceivedStatusDelegate fileFrameReceivedStatusHandler)
        {
            this.subscription = subscription;
            this.subscription.FrameReceivedHandler = OnFrameReceived;
            this.fileReceivedStatusHandler = fileReceivedStatusHandler;
            this.partReceivedStatusHandler = fileFrameReceivedStatusHandler;
        }

        /// <summary>
        /// Switches on frame.Type and casts with "as". If a frame's runtime class does not match
        /// its Type value, the callback receives null rather than an exception being thrown.
        /// </summary>
        private void OnFrameReceived(Frame frame, string replyTo)
        {
            LOG.DebugFormat("Processing frame from inbox. [Frame: {0}]", frame);

            switch (frame.Type)
            {
                case FrameType.FileReceivedStatus:
                    FrameFileReceivedStatus fileProgress = frame as FrameFileReceivedStatus;

                    // The check goes through the property, so a missing callback simply skips the
                    // frame.
                    if (PartReceivedStatusHandler != null)
                        PartReceivedStatusHandler(this, fileProgress);
                    break;
                case FrameType.FileReceivedCompletedStatus:
                    FrameFileReceivedCompletedStatus fileCompleted = frame as FrameFileReceivedCompletedStatus;
                    if (FileReceivedStatusHandler != null)
                        FileReceivedStatusHandler(this, fileCompleted);
                    break;
                case FrameType.FileAvailable:
                    FrameFileAvailableStatus fileAvailable = frame as FrameFileAvailableStatus;
                    if (fileAvailableStatusHandler != null)
                        fileAvailableStatusHandler(this, fileAvailable);
                    break;
                // These two types arrive on the same queue but are handled by other services, so
                // they are ignored here to keep them out of the error log.
                case FrameType.FilePart:
                      // don't need to do anything here. This is handled by the filetransferserice.
                    break;
                case FrameType.Config:
                    // don't need to do anything here. This is handled by the configurationservice.
                    break;
                // Every other type is logged as an error and discarded; nothing is sent back to
                // replyTo.
                default:
                    LOG.ErrorFormat("Received a frame of an un-expected type. Discarding. [Frame: {0}]", frame);
                    break;
            }
        }

        public void StartListening()
        {
            FunctionLogger.Log(LOG, "FileStatusListenerService.StartListening");
            // A failure to start is logged and then rethrown with "throw;", which keeps the
            // original stack trace for the caller.
            try
            {
                subscription.StartSubscription();
            }
            catch (Exception e)
            {
                LOG.Error("An unhandled exception occured while begining to listen for files", e);
                throw;
            }
        }

        public void StopListening()
        {
            FunctionLogger.Log(LOG, "FileStatusListenerService.StopListening");
            // There is no try/catch here, so an exception from StopSubscription reaches the caller
            // without being logged by this class.
            subscription.StopSubscription();
        }

        /// <summary>
        /// Each callback receives the service as sender, so one handler can serve several listener
        /// instances and tell them apart.
        /// </summary>
        public delegate void OnPartReceivedStatusDelegate(FileStatusListenerService sender, FrameFileReceivedStatus status);

        public delegate void OnFileReceivedStatusDelegate(FileStatusListenerService sender, FrameFileReceivedCompletedStatus status);

        public delegate void OnFileAvailableStatusDelegate(FileStatusListenerService sender, FrameFileAvailableStatus status);
    }
}
