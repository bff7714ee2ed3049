/*
 * One chunk of a file in transit: the payload bytes at a given offset, plus the transfer id, file
 * name, full file size and checksum that go with it.
 */
using System;

namespace SlingShot.HighAvailabilityMessaging.MessagingTypes
{
    [Serializable]
    public class FrameFilePart : Frame
    {
        public FrameFilePart()
        {
        }

        public FrameFilePart(Guid transferId, int offset, byte[] payload, string fileName, long fileSize, uint checkSum)
        {
            Type = FrameType.FilePart;
            TransferId = transferId;
            Offset = offset;
            Payload = payload;
            FileSize = fileSize;
            FileName = fileName;
            CheckSum = checkSum;
        }

        /// <summary>
        /// The log text leaves out the payload bytes, so logging a chunk stays one short line
        /// whatever its size.
        /// </summary>
        public override string ToString()
        {
            return string.Format(
                "Frame.Type: {0}, TransferId: {1}, Offset: {2}, FileName: {3}, FileSize: {4}, FileCheckSum: {5}",
                Type.ToString(), TransferId, Offset, FileName, FileSize, CheckSum);
        }

        public Guid TransferId { get; private set; }
        public string FileName { get; set; }
        public int Offset { get; set; }
        public byte[] Payload { get; set; }
        public long FileSize { get; set; }
        /// <summary>
        /// Holds the checksum exactly as the caller passed it; this class neither computes nor
        /// checks it.
        /// </summary>
        public uint CheckSum { get; set; }
    }
}
