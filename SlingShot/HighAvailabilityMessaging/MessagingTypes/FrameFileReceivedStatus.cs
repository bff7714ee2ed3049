/*
 * Progress report from the receiving side, adding the bytes received so far and the sender to the
 * shared status fields and to the log text.
 */
using System;

namespace SlingShot.HighAvailabilityMessaging.MessagingTypes
{
    [Serializable]
    public class FrameFileReceivedStatus : FrameFileStatus
    {
        public FrameFileReceivedStatus()
        {
        }

        public FrameFileReceivedStatus(Guid transferId, string fileName, string sender, long fileSize,
            long receivedSize, string statusMessage) : base(transferId, fileName, fileSize, statusMessage)
        {
            // Runs after the base constructor chain, replacing the FileStatus type it set.
            Type = FrameType.FileReceivedStatus;
            ReceivedSize = receivedSize;
            Sender = sender;
        }

        public string Sender { get; private set; }
        public long ReceivedSize { get; private set; }

        public override string ToString()
        {
            // Received size comes before sender; for example, a report of 4096 bytes out of 10000
            // ends with "FileSize: 10000, StatusMessage: ..., ReceivedSize: 4096, Sender: ...".
            return string.Format("{0}, ReceivedSize: {1}, Sender: {2}", base.ToString(), ReceivedSize, Sender);
        }
    }
}
