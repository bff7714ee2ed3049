/*
 * Wraps a PublishingAgent so callers can start and stop publishing and queue file status frames
 * for sending. ApplicationConnected is a plain flag kept for callers; no method in this class
 * reads it.
 */
using log4net;
using SlingShot.HighAvailabilityMessaging.Agents;
using SlingShot.HighAvailabilityMessaging.MessagingTypes;
using SlingShot.HighAvailabilityMessaging.Utilities;

namespace SlingShot.HighAvailabilityMessaging.Services
{
    public class ReporterService
    {
        private PublishingAgent publisher;
        private bool applicationConnected;
        private ILog log = LogManager.GetLogger("ReporterService");

        public ReporterService(PublishingAgent publisher)
        {
            this.publisher = publisher;
        }

        public PublishingAgent Publisher
        { 
            get { return publisher; } 
        }

        public bool ApplicationConnected
        {
            get { return applicationConnected; }
            set { applicationConnected = value; }
        }

        public void StartReporting()
        {
            FunctionLogger.Log(log, "ReporterService.StartReporting");
            // Starting and stopping go straight to the publisher, and any exception it raises
            // propagates unlogged.
            publisher.StartPublishing();
        }

        public void StopReporting()
        {
            FunctionLogger.Log(log, "ReporterService.StopReporting");
            publisher.StopPublishing();
        }

        /// <summary>
        /// The frame is added to the publisher's outbox. This method does not start the publisher;
        /// that is what StartReporting is for.
        /// </summary>
        public void ReportFileStatus(FrameFileStatus status)
        {
            FunctionLogger.Log(log, "ReportFileStatus", status);
            publisher.AddToOutbox(status);
        }
    }
}
