/*
 * Keeps an in-memory table of file transfers keyed by transfer ID and folds each incoming
 * file-status frame into its entry. UpdateStatus finds or creates the entry, then the frame's Type
 * picks how counts, sizes and status change: new entries start as Sending, finished sending moves
 * them to Sent or SentAndReceiving, and receiving progress ends in Completed. Completed entries
 * stay until one of the ClearCompletedFiles overloads removes them, and GetActiveFiles hands out
 * an array of the current entries. Lookups, adds, removals and walks lock the dictionary, while
 * field updates lock the single FileTransferInfo being changed.
 */
using System;
using System.Collections.Generic;
using SlingShot.HighAvailabilityMessaging.MessagingTypes;

namespace SlingShot.HighAvailabilityMessaging.Services.Monitor
{
    /// <summary>
    /// This class is resbonsible for maintains active files and provides
    /// interface to user to get infomration of these files. 
    /// The suggested update expired time is 1 minute.
    /// </summary>
    public class ActiveFiles
    {
        /// <summary>
        /// One FileTransferInfo per transfer ID; the object is shared by reference with callers of
        /// GetActiveFiles, so its later updates are visible to them.
        /// </summary>
        private Dictionary<Guid, FileTransferInfo> m_ActiveTransferFiles;

        /// <summary>
        /// Constructor
        /// </summary>
        public ActiveFiles()
        {	// lock, multiple producer write into dictionany concourrently
            // producer use lock to avoid corruptting the dictionary.
            m_ActiveTransferFiles = new Dictionary<Guid,FileTransferInfo>();
        }

        //--------------------------------------------------------------
        /// <summary>
        /// Update file transfer status when it receives a frame file status message.
        /// </summary>
        /// <param name="fileStatus"></param>
        public void UpdateStatus(FrameFileStatus fileStatus, string reporter)
        {
            // A null frame is ignored and creates no entry.
            if(fileStatus == null)
            {
                return;
            }
            // Any frame type for an unknown ID creates the entry first, with status Sending, so a
            // receiving or completion report can be the first thing seen for a transfer.
            FileTransferInfo transferInfo = GetFileTransferInfo(fileStatus, reporter);
            // Each Type value is paired with a cast to its frame class to pick the matching
            // UpdateFileTransferInfo overload; types not listed only create the entry or leave an
            // existing one untouched.
            switch(fileStatus.Type)
            {
                case FrameType.FileStatus:
                    // A sending report only refreshes time, count and message; sizes and status
                    // are left to the other frame types.
                    lock(transferInfo)
                    {
                        transferInfo.LastUpdatedTime = DateTime.Now;
                        transferInfo.SentCount ++;
                        transferInfo.Message = fileStatus.StatusMessage;
                    }
                    break;
                case FrameType.FileSentStatus:
                    UpdateFileTransferInfo(transferInfo, fileStatus as FrameFileSentStatus);
                    break;
                case FrameType.FileReceivedStatus:
                    UpdateFileTransferInfo(transferInfo, fileStatus as FrameFileReceivedStatus);
                    break;
                case FrameType.FileSentCompletedStatus:
                    UpdateFileTransferInfo(transferInfo, fileStatus as FrameFileSentCompletedStatus);
                    break;
                case FrameType.FileReceivedCompletedStatus:
                    UpdateFileTransferInfo(transferInfo, fileStatus as FrameFileReceivedCompletedStatus);
                    break;
            }
        }

        //--------------------------------------------------------------
        /// <summary>
        /// Clear any completed file transfer info. 
        /// </summary>
        public void ClearCompletedFiles()
        {
            List<Guid> removedKeys = GetRemovedKeys();
            // Keys are collected first and removed in a second pass because a Dictionary throws if
            // it is changed while being enumerated; every Completed entry goes, regardless of age.
            RemoveFileTransferByKeys(removedKeys);
        }

        //--------------------------------------------------------------
        /// <summary>
        /// Clear completed file info that are lastly updated before the expiredTime.
        /// For monitor service: this method should only expires the message older than 1 minute, 
        /// because FileView should have detects the status within one miniute.
        /// </summary>
        /// <param name="expiredTime"></param>
        public void ClearCompletedFiles(DateTime expiredTime)
        {
            // MonitorService's timer calls this with a cutoff of now minus its expiry span.
            List<Guid> removedKeys = GetRemovedKeys(expiredTime);
            RemoveFileTransferByKeys(removedKeys);
        }

        //--------------------------------------------------------------
        /// <summary>
        /// Get active files, this method will return an array of active file transfer info.
        /// </summary>
        /// <returns></returns>
        public FileTransferInfo[] GetActiveFiles()
        {
            // With no entries the result is an empty array, never null.
            FileTransferInfo[] activeFiles = new FileTransferInfo[m_ActiveTransferFiles.Count];
            if(m_ActiveTransferFiles.Count > 0)
            {
                //Lock the whole active transfer files, size the array again and copy to it.
                lock(m_ActiveTransferFiles)
                {
                    activeFiles = new FileTransferInfo[m_ActiveTransferFiles.Count];
                    Int32 i = 0;
                    foreach(FileTransferInfo fileTransfer in m_ActiveTransferFiles.Values)
                    {
                        // Copies references, not the objects, so callers read the live entries
                        // that UpdateStatus may still be changing.
                        activeFiles[i] = fileTransfer;
                        i ++;
                    }
                }
            }
            return activeFiles;
        }

        //--------------------------------------------------------------
        /// <summary>
        /// Get keys to be removed, these keys are completed transfers
        /// </summary>
        /// <returns></returns>
        private List<Guid> GetRemovedKeys()
        {
            List<Guid> removedKeys = new List<Guid>();
            lock(m_ActiveTransferFiles)
            {
                foreach(FileTransferInfo transferInfo in m_ActiveTransferFiles.Values)
                {
                    // Only Completed counts; a transfer that stopped at Sent or SentAndReceiving stays
                    // in the table through both clear methods.
                    if(transferInfo.Status == FileStatus.Completed)
                    {
                        removedKeys.Add(transferInfo.TransferId);
                    }
                }
            }
            return removedKeys;
        }

        //--------------------------------------------------------------
        /// <summary>
        /// Get keys to be removed, these keys are completed transfers that are
        /// lastly updated before the expired time.
        /// </summary>
        /// <param name="expiredTime"></param>
        /// <returns></returns>
        private List<Guid> GetRemovedKeys(DateTime expiredTime)
        {
            List<Guid> removedKeys = new List<Guid>();
            lock(m_ActiveTransferFiles)
            {
                foreach(FileTransferInfo transferInfo in m_ActiveTransferFiles.Values)
                {
                    // The cutoff is inclusive: with a cutoff of 10:00, a Completed entry last updated
                    // at exactly 10:00 is removed and one updated at 10:01 stays.
                    if(transferInfo.Status == FileStatus.Completed 
                        && transferInfo.LastUpdatedTime <= expiredTime)
                    {
                        removedKeys.Add(transferInfo.TransferId);
                    }
                }
            }
            return removedKeys;
        }

        //--------------------------------------------------------------
        /// <summary>
        /// Remove FileTransferInfo by keys.
        /// </summary>
        /// <param name="removedKeys"></param>
        private void RemoveFileTransferByKeys(List<Guid> removedKeys)
        {
            // Skips taking the lock when there is nothing to remove; Remove on an ID that is
            // already gone returns false and changes nothing.
            if(removedKeys.Count > 0)
            {
                // Lock the data when removing items.
                lock(m_ActiveTransferFiles)
                {
                    foreach(Guid id in removedKeys)
                    {
                        m_ActiveTransferFiles.Remove(id);
                    }
                }
            }
        }

        //--------------------------------------------------------------
        /// <summary>
        /// Update FileTransferInfo according to FrameFileReceivedCompletedStatus.
        /// </summary>
        /// <param name="transferInfo"></param>
        /// <param name="status"></param>
        private void UpdateFileTransferInfo(FileTransferInfo transferInfo,
            FrameFileReceivedCompletedStatus status)
        {
            // Both sizes are set to the reported file size, which the setters cap at the FileSize
            // recorded when the entry was created, and status becomes Completed whatever it was
            // before.
            lock(transferInfo)
            {
                transferInfo.LastUpdatedTime = DateTime.Now;
                transferInfo.ReceivedCount ++;
                transferInfo.ReceivedSize = status.FileSize;
                transferInfo.SentSize = status.FileSize;
                transferInfo.Status = FileStatus.Completed;
                transferInfo.Message = status.StatusMessage;
            }
        }

        //--------------------------------------------------------------
        /// <summary>
        /// Update FileTransferInfo according to FrameFileSentCompletedStatus.
        /// </summary>
        /// <param name="transferInfo"></param>
        /// <param name="status"></param>
        private void UpdateFileTransferInfo(FileTransferInfo transferInfo,
            FrameFileSentCompletedStatus  status)
        {
            lock(transferInfo)
            {
                transferInfo.Destination = status.Destination;
                transferInfo.LastUpdatedTime = DateTime.Now;
                transferInfo.SentCount ++;
                transferInfo.SentSize = status.FileSize;
                // No received bytes yet means only the sending side is done: ReceivedSize 0 gives
                // Sent, while ReceivedSize 400 gives SentAndReceiving.
                if(transferInfo.ReceivedSize == 0)
                {
                    transferInfo.Status = FileStatus.Sent;
                }
                else
                {
                    transferInfo.Status = FileStatus.SentAndReceiving;
                }
                transferInfo.Message = status.StatusMessage;
            }
        }

        //--------------------------------------------------------------
        /// <summary>
        /// Update FileTransferInfo according to FrameFileReceivedStatus.
        /// </summary>
        /// <param name="transferInfo"></param>
        /// <param name="status"></param>
        private void UpdateFileTransferInfo(FileTransferInfo transferInfo, 
            FrameFileReceivedStatus status)
        {
            lock(transferInfo)
            {
                transferInfo.LastUpdatedTime = DateTime.Now;
                transferInfo.ReceivedCount ++;
                // Received sizes are added per frame and capped by the setter: FileSize 1000,
                // ReceivedSize 600 and a frame reporting 500 give 1000, so the status becomes
                // Completed.
                transferInfo.ReceivedSize += status.ReceivedSize;
                // With FileSize 0 every ReceivedSize is capped to 0, so any receiving frame marks
                // the transfer Completed.
                if(transferInfo.ReceivedSize >= transferInfo.FileSize)
                {
                    transferInfo.Status = FileStatus.Completed;
                }
                else if(transferInfo.SentSize >= transferInfo.FileSize)
                {
                    // Receiving but not finished: SentAndReceiving once all bytes have been sent,
                    // otherwise SendingAndReceiving.
                    transferInfo.Status = FileStatus.SentAndReceiving;
                }
                else
                {
                    transferInfo.Status = FileStatus.SendingAndReceiving;
                }
                transferInfo.Message = status.StatusMessage;
            }
        }

        //--------------------------------------------------------------
        /// <summary>
        /// Update FileTransferInfo according to FrameFileSentStatus.
        /// </summary>
        /// <param name="transferInfo"></param>
        /// <param name="status"></param>
        private void UpdateFileTransferInfo(FileTransferInfo transferInfo, 
            FrameFileSentStatus status)
        {
            lock(transferInfo)
            {
                transferInfo.Destination = status.Destination;
                transferInfo.LastUpdatedTime = DateTime.Now;
                transferInfo.SentCount ++;
                // Sent sizes accumulate the same way: FileSize 1000, SentSize 800 and a frame
                // reporting 300 give 1000 after the cap.
                transferInfo.SentSize += status.SentSize;
                if(transferInfo.SentSize >= transferInfo.FileSize)
                {
                    // Only the two in-progress sending states move on; Completed, Sent and
                    // SentAndReceiving are left as they are once all bytes are sent.
                    if(transferInfo.Status == FileStatus.SendingAndReceiving)
                    {
                        transferInfo.Status = FileStatus.SentAndReceiving;
                    }
                    else if(transferInfo.Status == FileStatus.Sending)
                    {
                        transferInfo.Status = FileStatus.Sent;
                    }
                }
                transferInfo.Message = status.StatusMessage;
            }
        }

        //--------------------------------------------------------------
        /// <summary>
        /// Add a new FileTranferInfo in the Dictionary
        /// </summary>
        /// <param name="fileStatus"></param>
        /// <param name="reporter"></param>
        /// <returns></returns>
        private FileTransferInfo GetFileTransferInfo(FrameFileStatus fileStatus, string reporter)
        {
            FileTransferInfo transferInfo = null;
            //Lock the content when looking up and adding a new record, avoid corruptting the Dictionary
            //and give two frames of a new transfer one record
            lock(m_ActiveTransferFiles)
            {
                if(!m_ActiveTransferFiles.TryGetValue(fileStatus.TransferId, out transferInfo))
                {
                    // Insert a new fileTransfer
                    transferInfo = new FileTransferInfo();
                    transferInfo.TransferId = fileStatus.TransferId;
                    transferInfo.FileName = fileStatus.FileName;
                    // FileSize is taken from the first frame only; later frames do not change it, and
                    // every later size is capped against this value.
                    transferInfo.FileSize = fileStatus.FileSize;
                    transferInfo.Message = fileStatus.StatusMessage;
                    transferInfo.BeginSentTime = transferInfo.LastUpdatedTime = DateTime.Now;
                    transferInfo.SentCount = transferInfo.ReceivedCount = 0;
                    transferInfo.Status = FileStatus.Sending;
                    // The reporter is the replyTo of the frame that creates the entry; later frames
                    // from other reporters do not change it.
                    transferInfo.Reporter = reporter;

                    // The indexer is used rather than Add, so a second insert for the same ID
                    // overwrites instead of throwing.
                    m_ActiveTransferFiles[fileStatus.TransferId] = transferInfo;
                }
            }
            return transferInfo;
        }
    }
}
