/*
 * Progress report from the sending side, adding the bytes sent so far and the destination to the
 * shared status fields and appending both to the base log text.
 */
using System;

namespace SlingShot.HighAvailabilityMessaging.MessagingTypes
{
    [Serializable]
    public class FrameFileSentStatus : FrameFileStatus
    {
        public FrameFileSentStatus()
        {
        }

        public FrameFileSentStatus(Guid transferId, string fileName, string destination, long fileSize,
            long sentSize, string statusMessage) : base(transferId, fileName, fileSize, statusMessage)
        {
            // Runs after the base constructor has set FileStatus, so the specific kind replaces
            // it.
            Type = FrameType.FileSentStatus;
            SentSize = sentSize;
            Destination = destination;
        }

        public long SentSize { get; private set; }
        public string Destination { get; private set; }

        public override string ToString()
        {
            return string.Format("{0}, SentSize: {1}, Destination: {2}", base.ToString(), SentSize, Destination);
        }
    }
}
