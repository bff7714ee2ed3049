/*
 * Holds the progress record for one file transfer: identity, size, sent and received byte and
 * frame counts, destination, last message, times, status and reporter. Every property is readable
 * by anyone but settable only within this assembly, so values change only through code such as
 * ActiveFiles. The SentSize and ReceivedSize setters cap any value at FileSize, which ties the
 * sizes to whatever FileSize holds when they are set.
 */
using System;

namespace SlingShot.HighAvailabilityMessaging.Services.Monitor
{
    /// <summary>
    /// FileTransferInfo
    /// </summary>
    public class FileTransferInfo
    {
        /// <summary>
        /// This is the unique guid for transfer sessions.
        /// </summary>
        Guid m_transferId;
        /// <summary>
        /// File name
        /// </summary>
        public String m_fileName;
        /// <summary>
        /// File size
        /// </summary>
        public Int64 m_fileSize;
        /// <summary>
        /// Sent size
        /// </summary>
        Int64 m_sentSize;
        /// <summary>
        /// Sent count
        /// </summary>
        Int32 m_sentCount;
        /// <summary>
        /// Received size
        /// </summary>
        Int64 m_receivedSize;
        /// <summary>
        /// Received count
        /// </summary>
        Int32 m_receivedCount;
        /// <summary>
        /// Destination
        /// </summary>
        String m_destination;
        /// <summary>
        /// Last status
        /// </summary>
        String m_message;
        /// <summary>
        /// File sening session begin
        /// </summary>
        DateTime m_beginSentTime;
        /// <summary>
        /// File sending session last updated
        /// </summary>
        DateTime m_lastUpdatedTime;
        /// <summary>
        /// File status
        /// </summary>
        FileStatus m_status;
        /// <summary>
        /// Reporter is the one who send FrameFileSending status.
        /// </summary>
        String m_reporter;

        //--------------------------------------------------------------
        /// <summary>
        /// This is the unique guid for transfer sessions.
        /// </summary>
        public Guid TransferId
        {
            get{ return m_transferId;}
            internal set{ m_transferId = value;}
        }

        //--------------------------------------------------------------
        /// <summary>
        /// File name
        /// </summary>
        public String FileName
        {
            get{ return m_fileName;}
            internal set{ m_fileName = value;}
        }

        //--------------------------------------------------------------
        /// <summary>
        /// File size
        /// </summary>
        public Int64 FileSize
        {
            get{ return m_fileSize;}
            // Set this before any size: the size setters compare against it, and while it is still
            // 0 every sent or received size is stored as 0.
            internal set{ m_fileSize = value;}
        }

        //--------------------------------------------------------------
        /// <summary>
        /// Sent size
        /// </summary>
        public Int64 SentSize
        {
            get{ return m_sentSize;}
            // Values above FileSize are cut down to it, so with FileSize 1000 setting 1200 stores
            // 1000; values below zero are not cut.
            internal set{ m_sentSize = value > FileSize? FileSize : value;}
        }

        //--------------------------------------------------------------
        /// <summary>
        /// Sent count
        /// </summary>
        public Int32 SentCount
        {
            get{ return m_sentCount;}
            // Counts status frames, not bytes: each sending, sent or sent-completed frame adds one
            // in ActiveFiles.
            internal set{ m_sentCount = value;}
        }

        //--------------------------------------------------------------
        /// <summary>
        /// Received size
        /// </summary>
        public Int64 ReceivedSize
        {
            get{ return m_receivedSize;}
            // Capped like SentSize, so it never exceeds FileSize; ActiveFiles treats reaching
            // FileSize as Completed.
            internal set{ m_receivedSize = value > FileSize? FileSize : value;}
        }

        //--------------------------------------------------------------
        /// <summary>
        /// Received count
        /// </summary>
        public Int32 ReceivedCount
        {
            get{ return m_receivedCount;}
            // Counts receiving and receive-completed frames.
            internal set{ m_receivedCount = value;}
        }

        //--------------------------------------------------------------
        /// <summary>
        /// Destination
        /// </summary>
        public String Destination
        {
            get{ return m_destination;}
            // Taken from sent and sent-completed frames and overwritten by each one; null until
            // the first of them.
            internal set{ m_destination = value;}
        }

        //--------------------------------------------------------------
        /// <summary>
        /// Last status
        /// </summary>
        public String Message
        {
            get{ return m_message;}
            // Overwritten by every status frame, so it holds only the newest message.
            internal set{ m_message = value;}
        }

        //--------------------------------------------------------------
        /// <summary>
        /// File sening session begin
        /// </summary>
        public DateTime BeginSentTime
        {
            get{ return m_beginSentTime;}
            // Set once, when ActiveFiles creates the entry on the first frame it sees, which need
            // not be a sending frame.
            internal set{ m_beginSentTime = value;}
        }

        //--------------------------------------------------------------
        /// <summary>
        /// File sending session last updated
        /// </summary>
        public DateTime LastUpdatedTime
        {
            get{ return m_lastUpdatedTime;}
            // Compared with the cutoff when completed transfers are cleared.
            internal set{ m_lastUpdatedTime = value;}
        }

        //--------------------------------------------------------------
        /// <summary>
        /// File status
        /// </summary>
        public FileStatus Status
        {
            get{ return m_status;}
            // Holds default(FileStatus) until ActiveFiles sets Sending on creation.
            internal set{ m_status = value;}
        }

        //--------------------------------------------------------------
        /// <summary>
        /// Reporter is the one who sent FrameFileSending status.
        /// </summary>
        public String Reporter
        {
            get{ return m_reporter;}
            // Set from the replyTo of the frame that created the entry, whichever frame type that
            // was.
            internal set{ m_reporter = value;}
        }
    }
}
