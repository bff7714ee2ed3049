/*
 * Final report from the sending side that a transfer finished, adding the destination to the
 * shared status fields and to the log text.
 */
using System;

namespace SlingShot.HighAvailabilityMessaging.MessagingTypes
{
    [Serializable]
    public class FrameFileSentCompletedStatus : FrameFileStatus
    {
        /// <summary>
        /// Leaves Type at its default, FrameType.Unknown, and every field empty.
        /// </summary>
        public FrameFileSentCompletedStatus()
        {
        }

        public FrameFileSentCompletedStatus(Guid transferId, string fileName, string destination, long fileSize,
            string statusMessage) : base(transferId, fileName, fileSize, statusMessage)
        {
            // Replaces the FileStatus type set by the base constructor.
            Type = FrameType.FileSentCompletedStatus;
            Destination = destination;
        }

        public string Destination { get; private set; }

        public override string ToString()
        {
            return string.Format("{0}, Destination: {1}", base.ToString(), Destination);
        }
    }
}
