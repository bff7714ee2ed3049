/*
 * Abstract base for file transfer status frames, holding the transfer id, file name, size and
 * status message shared by the sent, received and completed variants. Derived constructors chain
 * here first and then overwrite Type with their own kind. Derived log text starts with this
 * class's text and appends its own fields.
 */
using System;

namespace SlingShot.HighAvailabilityMessaging.MessagingTypes
{
    [Serializable]
    public abstract class FrameFileStatus : Frame
    {
        protected FrameFileStatus()
        {
        }

        protected FrameFileStatus(Guid transferId, string fileName, long fileSize, string statusMessage)
        {
            Type = FrameType.FileStatus;
            TransferId = transferId;
            FileName = fileName;
            FileSize = fileSize;
            StatusMessage = statusMessage;
        }

        public Guid TransferId { get; private set; }
        public string FileName { get; private set; }
        public long FileSize { get; private set; }
        /// <summary>
        /// Unlike the other fields, the message can still be set publicly after construction.
        /// </summary>
        public string StatusMessage { get; set; }

        public override string ToString()
        {
            return string.Format(
                "FrameType: {0}, TransferId: {1}, FileName: {2}, FileSize: {3}, StatusMessage: {4}", Type.ToString(),
                TransferId, FileName, FileSize, StatusMessage);
        }
    }
}
