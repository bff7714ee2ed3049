/*
 * Final report from the receiving side that a file transfer finished, adding the sender to the
 * shared status fields.
 */
using System;

namespace SlingShot.HighAvailabilityMessaging.MessagingTypes
{
    [Serializable]
    public class FrameFileReceivedCompletedStatus : FrameFileStatus
    {
        public FrameFileReceivedCompletedStatus()
        {
        }

        public FrameFileReceivedCompletedStatus(Guid transferId, string fileName, string sender, long fileSize,
            string statusMessage) : base(transferId, fileName, fileSize, statusMessage)
        {
            // Replaces the FileStatus type that the base constructor has just set.
            Type = FrameType.FileReceivedCompletedStatus;
            Sender = sender;
        }

        public string Sender { get; private set; }

        public override string ToString()
        {
            // Sender is appended after the shared fields, so log lines for all status frames begin
            // with the same prefix.
            return string.Format("{0}, Sender: {1}", base.ToString(), Sender);
        }
    }
}
