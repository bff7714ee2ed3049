/*
 * Splits a local file into fixed-size parts and hands them to a PublishingAgent's outbox, either
 * on the agent's own route or to a named destination. Each part carries a transfer id, its offset,
 * the total size and a whole-file hash. Every part the agent reports as sent is recorded per
 * transfer id in a record loaded from and dumped to TempDirectory under the file name. That record
 * lets QueueFileParts skip delivered offsets and ResumeSend requeue unfinished transfers, and once
 * the offsets cover the file the entry is dropped and the file-sent handler runs.
 */
using System;
using System.Collections.Generic;
using SlingShot.HighAvailabilityMessaging.Agents;
using RabbitMQ.Client.MessagePatterns;
using RabbitMQ.Client;
using SlingShot.HighAvailabilityMessaging.MessagingTypes;
using SlingShot.HighAvailabilityMessaging.Utilities;
using SlingShot.HighAvailabilityMessaging.Services.FileTransfer;
using System.IO;

namespace SlingShot.HighAvailabilityMessaging.Services
{
    /// <summary>
    /// This class sends a file off to a receiving client and confirms its 
    /// delievery
    /// </summary>
    public class FileSenderService
    {
		
        #region MemberVariables

		private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger("FileSenderService");
		
        /// <summary>
        /// The file part size in bytes
        /// </summary>
        private int filePartSize;

        /// <summary>
        /// retrieval handler from the upstream service
        /// </summary>
        private OnDisconnectDelegate disconnectHandler;

        /// <summary>
        /// retrieval handler from the upstream service
        /// </summary>
        private OnConnectDelegate connectHandler;

        /// <summary>
        /// File send handler from the upstream service
        /// </summary>
        private OnPartSentDelegate partSentHandler;

        /// <summary>
        /// File send handler from the upstream service
        /// </summary>
        private OnFileSentDelegate fileSentHandler;
        
        /// <summary>
        /// Publishing agent that publishes files
        /// </summary>
        private PublishingAgent publisher;

        /// <summary>
        /// Specifies where to create temp dump files
        /// </summary>
        private string tempDirectory;
        

        #endregion


        #region ConstructionAndDestruction

        /// <summary>
        /// Minimal form: the part, connect and disconnect handlers stay null, and with no temp
        /// directory given the resume records go to the system temp path.
        /// </summary>
        public FileSenderService(PublishingAgent publisher, OnFileSentDelegate fileSentHandler, int filePartSize)
        {
		    FunctionLogger.Log(LOG, "FileSenderService.ctor", publisher, 
                                                              fileSentHandler);
			
		
            SetRequiredMembers(publisher, fileSentHandler, filePartSize);
            
        }

        /// <summary>
        /// Adds the part-sent handler; connect and disconnect handlers can still be set later
        /// through their properties.
        /// </summary>
        public FileSenderService(PublishingAgent publisher, OnFileSentDelegate fileSentHandler, int filePartSize, OnPartSentDelegate fileFrameSentHandler)
        {
		    FunctionLogger.Log(LOG, "FileSenderService.ctor", publisher, 
                                                              fileSentHandler, 
                                                              filePartSize,
                                                              fileFrameSentHandler);
			
		
            SetRequiredMembers(publisher, fileSentHandler, filePartSize);
            this.partSentHandler = fileFrameSentHandler;
        }

        public FileSenderService(PublishingAgent publisher, OnFileSentDelegate fileSentHandler, int filePartSize, OnPartSentDelegate fileFrameSentHandler, OnConnectDelegate connectHandler, OnDisconnectDelegate disconnectHandler)
        {
		    FunctionLogger.Log(LOG, "FileSenderService.ctor", publisher, 
                                                              fileSentHandler, 
                                                              filePartSize,
                                                              fileFrameSentHandler,
                                                              connectHandler,
                                                              disconnectHandler);
			
		
            SetRequiredMembers(publisher, fileSentHandler, filePartSize);
            this.partSentHandler = fileFrameSentHandler;
            this.connectHandler = connectHandler;
            this.disconnectHandler = disconnectHandler;

        }

        public FileSenderService(PublishingAgent publisher, OnFileSentDelegate fileSentHandler, int filePartSize, OnPartSentDelegate fileFrameSentHandler, OnConnectDelegate connectHandler, OnDisconnectDelegate disconnectHandler, string tempDirectory)
        {
		    FunctionLogger.Log(LOG, "FileSenderService.ctor", publisher, 
                                                              fileSentHandler, 
                                                              filePartSize,
                                                              fileFrameSentHandler,
                                                              connectHandler,
                                                              disconnectHandler);
			
		
            // Wiring happens first, so the agent's callbacks point at this instance before the
            // temp directory is checked.
            SetRequiredMembers(publisher, fileSentHandler, filePartSize);
            this.partSentHandler = fileFrameSentHandler;
            this.connectHandler = connectHandler;
            this.disconnectHandler = disconnectHandler;
            // Null or empty is accepted and leaves the getter to fall back to the system temp
            // path; a non-empty path naming no existing directory throws
            // DirectoryNotFoundException.
            if(Directory.Exists(tempDirectory) || String.IsNullOrEmpty(tempDirectory))
            {
                this.TempDirectory = tempDirectory;
            }
            else
            {
                throw new DirectoryNotFoundException("The configured temp directory cannot be found. (" + tempDirectory + " cannot be found)");
            }
        }

        #endregion
		

        #region Properties


        /// <summary>
        /// Gets the file part size
        /// </summary>
        public int FilePartSize
        {
            get { return filePartSize; }
        }

        public OnDisconnectDelegate DisconnectHandler
        {
            get { return disconnectHandler; }
            set { disconnectHandler = value; }
        }

        public OnConnectDelegate ConnectHandler
        {
            get { return connectHandler; }
            set { connectHandler = value; }
        }
        
        /// <summary>
        /// Gets file send handler
        /// </summary>
        public OnPartSentDelegate PartSentHandler
        {
            get { return partSentHandler; }
        }

        /// <summary>
        /// Gets file send handler
        /// </summary>
        public OnFileSentDelegate FileSentHandler
        {
            get { return fileSentHandler; }
        }

        /// <summary>
        /// Gets the underlying publishing agent
        /// </summary>
        public PublishingAgent Publisher
        {
            get { return publisher;}
        }

        /// <summary>
        /// Gets or sets the temp directory
        /// </summary>
        public string TempDirectory
        {
            get 
            {
                // Null or empty falls back to Path.GetTempPath(), so every load and dump of the
                // resume record uses the system temp folder unless a directory was configured.
                if (String.IsNullOrEmpty(tempDirectory))
                {
                    return Path.GetTempPath();
                }
                else {return tempDirectory;}
            }
            set
            {
                tempDirectory = value;
            }
            
        }

        #endregion
        
        #region HandySharpMethods

        /// <summary>
        /// Every constructor calls this, and it dereferences publisher, so a null agent throws
        /// here. It assigns, rather than adds to, the agent's frame-sent handler and its
        /// AutoConnection's connect and disconnect handlers, pointing all three at this instance.
        /// </summary>
        private void SetRequiredMembers(PublishingAgent publisher, OnFileSentDelegate fileSentHandler, int filePartSize)
        {
            this.filePartSize = filePartSize;
            this.publisher = publisher;

            this.publisher.FrameSentHandler = new PublishingAgent.OnFrameSentDelegate(OnFileFrameSent);
            this.publisher.AutoConnection.ConnectHandler = new AutoConnection.ConnectedDelegate(OnConnect);
            this.publisher.AutoConnection.DisconnectHandler = new AutoConnection.DisconnectedDelegate(OnDisconnect);
            
            this.fileSentHandler = fileSentHandler;
            
        }

        /// <summary>
        /// Returns the delivered-offset list held in the file's record for this transfer, or a new
        /// empty list when the transfer is unknown, in which case QueueFileParts queues every part.
        /// </summary>
        private List<Int32> LoadDeliveredOffsets(Guid transferId, String fileName)
        {
            ActiveUploadsOfFile activeList = ActiveUploadsOfFile.Load(fileName, this.TempDirectory);
            List<Int32> loadedOffsets = new List<int>();
            if (activeList.ActiveUploads.ContainsKey(transferId))
            {
                loadedOffsets = activeList.ActiveUploads[transferId].DeliveredOffsets;
            }
            return loadedOffsets;
        }
		/// <summary>
		/// Hashes the whole file, starting from seed XOR file length. Bytes are read in 4-byte
		/// blocks; a full block is multiplied, shifted right by 24 and multiplied again before
		/// being folded in, while a final block of 1 to 3 bytes is XORed in directly and
		/// multiplied. After every block, including the last, the hash is mixed with shifts of 13
		/// and 15 around a multiply. Equal contents with an equal seed give an equal value, and an
		/// empty file returns seed XOR 0 without reading.
		/// </summary>
		private UInt32 NonCryptographicHash(String filePath, UInt32 seed)
		{
		    UInt32 hash;
		    // Open the file for reading
            using(FileStream fileStream = System.IO.File.OpenRead(filePath))
            {
			    // Creates the initial hash value
			    hash = seed ^ (UInt32)fileStream.Length;

                Int32 numberOfBytesToRead = 4;
                UInt32 multiplicationConstant = 0x5bd1e995;
                Int32 shift = 24;

			    Int64 fileLength = fileStream.Length;

                Int64 currentByteCount = 0;
                using(BinaryReader binaryReader = new BinaryReader(fileStream))
                {
                    while (currentByteCount < fileLength)
                    {
                        // Shrinks the read only for the last block; for a 6-byte file, bytes 0 to
                        // 3 form one block, then at currentByteCount 4 this becomes 2 and the tail
                        // case runs once.
                        if (fileLength - currentByteCount < numberOfBytesToRead)
                        {
                            numberOfBytesToRead = Convert.ToInt32(fileLength - currentByteCount);
                        }

                        Byte[] bytesRead = binaryReader.ReadBytes(numberOfBytesToRead);
                        // If there is less than 4 bytes left to process
                        if (numberOfBytesToRead < 4)
                        {
                            switch (numberOfBytesToRead)
                            {
                                // Three tail bytes: the first two are read as a UInt16 in machine
                                // byte order and the third is shifted into bits 16 to 23.
                                case 3: hash ^= BitConverter.ToUInt16(bytesRead, 0);
                                        hash ^= (UInt32)bytesRead[bytesRead.Length - 1] << 16;
                                        hash *= multiplicationConstant;
                                        break;
                                case 2: hash ^= BitConverter.ToUInt16(bytesRead, 0);
                                        hash *= multiplicationConstant;
                                        break;
                                case 1: hash ^= bytesRead[0];
                                        hash *= multiplicationConstant;
                                        break;
                            }
                        }
                        // If there is 4 bytes to process
                        else
                        {
                            // BitConverter reads in machine byte order, so the value depends on
                            // the platform's endianness.
                            UInt32 block = BitConverter.ToUInt32(bytesRead, 0);
                            block *= multiplicationConstant;
                            block ^= block >> shift;
                            block *= multiplicationConstant;

                            hash *= multiplicationConstant;
                            hash ^= block;
                        }

                        // Shifting the hash value to mix bits
                        hash ^= hash >> 13;
                        hash *= multiplicationConstant;
                        hash ^= hash >> 15;

                        // Moving on with 4 bytes
                        currentByteCount += numberOfBytesToRead;
                    }	   
                }  
            }                      
		    return hash;
		}
        /// <summary>
        /// Queues one destination's parts: hashes the file, loads the offsets this transfer already
        /// delivered, then walks the file in partSize slices and queues each slice not yet
        /// delivered. partSize is a local copy, so trimming it for the last slice leaves
        /// filePartSize alone. Example: a 10-byte file with partSize 4 gives offsets 0, 4 and 8,
        /// the last slice holding 2 bytes; if 4 is recorded as delivered, only 0 and 8 are queued.
        /// The file is opened twice, once to hash and once to slice.
        /// </summary>
        private void QueueFileParts(Guid transferId, String filePath, Int32 partSize, string destination, string fileName)
        {
            // Computed once per call with seed 0 and attached unchanged to every part of the
            // transfer.
            UInt32 hash = NonCryptographicHash(filePath, 0);
            // Find the delived parts of this transfer
            List<Int32> deliveredOffsets = LoadDeliveredOffsets(transferId, fileName);

            // Open the file for reading
            using(FileStream fileStream = System.IO.File.OpenRead(filePath))
            {

                // Gets the length and initially sets the offset to 0
                Int64 fileLength = fileStream.Length;
                // Offsets are byte positions within the file; they are the values stored as
                // delivered and later matched by UploadComplete.
                Int32 offset = 0;

                // While there is data to be sent
                using(BinaryReader binaryReader = new BinaryReader(fileStream))
                {
                    while (offset < fileLength)
                    {
                        // Adjust the part size if its too large
                        if ((fileLength - offset) < partSize)
                        {
                            partSize = Convert.ToInt32(fileLength) - offset;
                        }

                        // Read the data from the current file slice
                        Byte[] dataSlice = binaryReader.ReadBytes(partSize);

                        // Create the file part
                        if (!deliveredOffsets.Contains(offset))
                        {
                            // Each part carries its own offset and bytes plus the full file length
                            // and whole-file hash.
                            FrameFilePart filePart = new FrameFilePart(transferId, offset, dataSlice, fileName, fileLength, hash);

                            // Send it off depending on whether its being direct sent
                            // or being sent out to the route specified by the publishing
                            // agent'ss PublishingRoute
                            if (String.IsNullOrEmpty(destination))
                            {
                                publisher.AddToOutbox(filePart);
                            }
                            else
                            {
                                publisher.AddToOutbox(filePart, destination);
                            }
                        }
                        else
                        {
                            LOG.DebugFormat("Already sent this piece, ignoring it. [Offset: {0}]", offset);                            
                        }
                        // Advances by the slice length whether or not the slice was queued, so
                        // offsets stay on multiples of partSize.
                        offset += partSize;
                    }
                }      
            }            
        }

        /// <summary>
        /// Walks the expected offsets 0, filePartSize, 2×filePartSize and so on below FileSize,
        /// returning false at the first one missing from the record. Example: FileSize 10 and
        /// filePartSize 4 check 0, 4 and 8. The step comes from the current filePartSize field, not
        /// from the lengths of the parts actually sent, and a FileSize of 0 returns true without
        /// checking.
        /// </summary>
        private bool UploadComplete(ActiveUpload upload, FrameFilePart part)
        {
            bool uploadComplete = true;
            // Check all parts on the side

            // The number of bytes processed thus far
            int numberOfBytesProcessed = 0;

            while (numberOfBytesProcessed < part.FileSize)
            {
                // If any part has not been delivered the upload is not complete
                if (!upload.DeliveredOffsets.Contains(numberOfBytesProcessed))
                {
                    uploadComplete = false;
                    break;
                }

                // Continue on the next packet
                numberOfBytesProcessed += this.filePartSize;
            }
            return uploadComplete;
        }

        /// <summary>
        /// Handler for the file frame sent event
        /// </summary>
        /// <param name="fileFrame">The file frame that has been sent</param>
        private void OnFileFrameSent(Frame fileFrame, string route)
        {
            // Runs as the agent's frame-sent callback; frames other than file parts, such as
            // config frames, are ignored. The record is dumped before any handler runs, so
            // handlers and later loads already see this offset.
            if (fileFrame.Type == FrameType.FilePart)
            {
                // Dump the file part info to the list
                FrameFilePart filePart = fileFrame as FrameFilePart;

                // Served to mark the portion of the file as sent
                ActiveUploadsOfFile activeList = ActiveUploadsOfFile.Load(filePart.FileName, this.TempDirectory);

                // Add a reference to the uploaded part
                if (activeList.ActiveUploads.ContainsKey(filePart.TransferId))
                {
                    // Appends without checking for duplicates; UploadComplete uses Contains, so a
                    // repeated offset does not change its answer.
                    activeList.ActiveUploads[filePart.TransferId].DeliveredOffsets.Add(filePart.Offset);
                }
                else
                {
                    // The first sent part of a transfer creates its entry, and that part's route
                    // becomes the entry's Destination; later parts do not change it.
                    activeList.ActiveUploads.Add(
                        filePart.TransferId, new ActiveUpload(new List<Int32>(new Int32[] { filePart.Offset }), route)
                    );
                }
                // Dump the file info back out
                ActiveUploadsOfFile.Dump(activeList, filePart.FileName, this.TempDirectory);

                // Call the delegate if it exists
                if (this.partSentHandler != null)
                {
                    // The handler receives the live list from the record, already including this
                    // part's offset.
                    partSentHandler(this, fileFrame as FrameFilePart, route, activeList.ActiveUploads[filePart.TransferId].DeliveredOffsets);
                }

                // Check if the upload is complete
                if (UploadComplete(activeList.ActiveUploads[filePart.TransferId], filePart))
                {
                    // Save the route, and remove the upload from the active list
                    String destination = activeList.ActiveUploads[filePart.TransferId].Destination;
                    // After removal a later ResumeSend of this file no longer finds the transfer,
                    // and the record is dumped again so the removal persists.
                    activeList.ActiveUploads.Remove(filePart.TransferId);

                    // Dump the file info back out
                    ActiveUploadsOfFile.Dump(activeList, filePart.FileName, this.TempDirectory);


                    // Finally call the delegate
                    this.fileSentHandler(this, filePart.TransferId, filePart.FileName, destination, filePart.FileSize);
                }
                

                
            }

        }
		
		/// <summary>
		/// Relays the AutoConnection's connect event to the optional handler with this service as
		/// sender; without a handler it does nothing, and OnDisconnect below works the same way.
		/// </summary>
		private void OnConnect(AutoConnection sender)
		{
            if (this.connectHandler != null)
            {
                this.connectHandler(this);
            }
		}

		private void OnDisconnect(AutoConnection sender)
		{
            if (this.disconnectHandler != null)
            {
                this.disconnectHandler(this);
            }
		}

        #endregion
        
        #region PublicInterface
        /// <summary>
        /// Begins sending queued files, will not finish until there are no files to send
        /// </summary>
        public void StartSending()
        {
            FunctionLogger.Log(LOG, "FileSenderService.StartSending");
			
		
            // A failure starting the publisher is logged and rethrown unchanged to the caller.
            try
            {
                publisher.StartPublishing();
            }
            catch (Exception ex)
            {
                String errStr = "An unhandled exception occured while begining to send files";
                LOG.Error(errStr, ex);
                throw;
            }
        }

        /// <summary>
        /// Stops sending any files in the outbox
        /// </summary>
        public void StopSending()
        {
            FunctionLogger.Log(LOG, "FileSenderService.StopSending");
			
		
            publisher.StopPublishing();
        }
		

        /// <summary>
        /// Queues a file for sending, local path to file required
        /// </summary>
        /// <param name="filePath">The path to the file to be sent</param>
        /// <returns>A guid representation of the unique id of this file transfer</returns>
        public Guid QueueFileForSend(String filePath)
        {
		    FunctionLogger.Log(LOG, "FileSenderService.QueueFileForSend", filePath);
			
		
            // A list holding one empty destination means a single pass that uses the publisher's
            // own route instead of a named destination.
            return this.QueueFileForSend(filePath, new List<String>(new String[] { "" }));
        }

        /// <summary>
        /// Queues a file for sending, local path to file required
        /// </summary>
        /// <param name="filePath">The path to the file to be sent</param>
        /// <param name="destinations">An array of clients to send the file to</param>
        /// <returns>A guid representation of the unique id of this file transfer</returns>
        public Guid QueueFileForSend(String filePath, List<String> destinations)
        {
		    FunctionLogger.Log(LOG, "FileSenderService.QueueFileForSend", filePath, destinations);
			
		
            // The name receivers see defaults to the source file's name without its directory.
            return this.QueueFileForSend(filePath, destinations, Path.GetFileName(filePath));
        }
		
        /// <summary>
        /// Queues a file for sending, local path to file required
        /// </summary>
        /// <param name="filePath">The path to the file to be sent</param>
        /// <param name="destinations">An array of clients to send the file to</param>
        /// <param name="name">A name under which to save the queued file on completion by the receiving parties</param>
        /// <returns>A guid representation of the unique id of this file transfer</returns>
        public Guid QueueFileForSend(String filePath, List<String> destinations, String fileName)
        {
            FunctionLogger.Log(LOG, "FileSenderService.QueueFileForSend", filePath, destinations);
			
		
            // Each destination gets its own transfer id, so its delivered offsets are kept under its
            // own entry of the file's record; the last destination's id is returned.
            Guid transferId = Guid.Empty;
            foreach (String destination in destinations)
            {
                transferId = Guid.NewGuid();
                // An exception for one destination is logged and rethrown, so parts already queued
                // for earlier destinations stay in the outbox and later destinations are not
                // queued.
                try
                {
                    QueueFileParts(transferId, filePath, filePartSize, destination, fileName);
                }
                catch (Exception ex)
                {
                    String errorString = String.Format(
                        "An unhandled exception occured when publishing a file. [File Path: {0}]", filePath);
                    LOG.Error(errorString, ex);
                    throw;
                }
            }
            return transferId;
        }

        /// <summary>
        /// Resumes a partially sent file, local path to file is required
        /// </summary>
        /// <param name="filePath">The path to the file to be sent</param>
        public void ResumeSend(String filePath)
        {
		    FunctionLogger.Log(LOG, "FileSenderService.ResumeSend", filePath);
			
		
            // Same single-empty-destination default as QueueFileForSend.
            this.ResumeSend(filePath, new List<String>(new String[] { "" }));
        }

        /// <summary>
        /// Resumes a partially sent file, local path to file is required
        /// </summary>
        /// <param name="filePath">The path to the file to be sent</param>
        /// <param name="destinations">An array of clients to send the file to</param>
        public void ResumeSend(String filePath, List<String> destinations)
        {
		    FunctionLogger.Log(LOG, "FileSenderService.ResumeSend", filePath, destinations);
			
		
            this.ResumeSend(filePath, destinations, Path.GetFileName(filePath));
        }

        /// <summary>
        /// Resumes a partially sent file, local path to file is required
        /// </summary>
        /// <param name="filePath">The path to the file to be sent</param>
        /// <param name="destinations">An array of clients to send the file to</param>
        /// <param name="name">A name under which to save the queued file on completion by the receiving parties</param>
        public void ResumeSend(String filePath, List<String> destinations, String fileName)
        {
		    FunctionLogger.Log(LOG, "FileSenderService.ResumeSend", filePath, destinations, fileName);
			
		
            Boolean loaded = false;

            // Loads the record kept under fileName in TempDirectory; each transfer still listed in
            // it is requeued to its recorded destination, and QueueFileParts skips the offsets
            // already delivered.
            ActiveUploadsOfFile activeList = ActiveUploadsOfFile.Load(fileName, this.TempDirectory);

            foreach (Guid transferId in activeList.ActiveUploads.Keys)
            {
                loaded = true;
                QueueFileParts(transferId, filePath, filePartSize, activeList.ActiveUploads[transferId].Destination, fileName);
            }

            // Only when no unfinished transfer exists is a fresh transfer with a new id queued to
            // the given destinations; otherwise those destinations are not used.
            if (!loaded)
            {
                QueueFileForSend(filePath, destinations, fileName);
            }
        }

        public void SendConfig(Dictionary<String, String> config)
        {
            FunctionLogger.Log(LOG, "FileSenderService.SendConfig", config);
            
            this.SendConfig(config, new List<string>(new String[] { "" }));

        }

        public void SendConfig(Dictionary<String, String> config, List<String> destinations)
        {
            FunctionLogger.Log(LOG, "FileSenderService.SendConfig", config, destinations);

            // Builds a separate FrameConfig for each destination; an empty destination goes out on
            // the publisher's own route. These frames share the outbox with file parts and
            // OnFileFrameSent ignores them once sent.
            foreach (String destination in destinations)
            {
                FrameConfig configFrame = new FrameConfig(config);
                if (String.IsNullOrEmpty(destination))
                {
                    publisher.AddToOutbox(configFrame);
                }
                else
                {
                    publisher.AddToOutbox(configFrame, destination);
                }
            }
        }

        /// <summary>
        /// Applies recognised keys to this sender and its publisher only while the publisher is
        /// idle; otherwise it sleeps one second on the calling thread and tries again, so the call
        /// blocks until the publisher is idle. Unknown keys are ignored, and numeric keys go
        /// through Convert.ToInt32, which throws on text that is not a number. A new FilePartSize
        /// affects parts queued afterwards and the step UploadComplete uses.
        /// </summary>
        public void ReConfigure(Dictionary<String, String> newConfig)
        {
            if (this.publisher.Idle)
            {
                foreach (String key in newConfig.Keys)
                {
                    switch (key)
                    {
                        case "FilePartSize":
                            this.filePartSize = Convert.ToInt32(newConfig[key]);
                            break;
                        case "ExchangeName":
                            this.publisher.Exchange = newConfig[key];
                            break;
                        case "BrokerHostName":
                            this.publisher.HostName = newConfig[key];
                            break;
                        case "BrokerHostPort":
                            this.publisher.Port = Convert.ToInt32(newConfig[key]);
                            break;
                        case "BrokerUsername":
                            this.publisher.UserName = newConfig[key];
                            break;
                        case "BrokerPassword":
                            this.publisher.Password = newConfig[key];
                            break;
                        case "MaxConnectionAttempts":
                            this.publisher.AutoConnection.MaxConnectionAttempts = Convert.ToInt32(newConfig[key]);
                            break;
                        case "ReconnectDelay":
                            this.publisher.AutoConnection.ReconnectDelay = Convert.ToInt32(newConfig[key]);
                            break;

                    }
                }

            }
            else
            {
                System.Threading.Thread.Sleep(1000);
                ReConfigure(newConfig);
            }
        }

        #endregion
        
        #region DelegateMembers

        /// <summary>
        /// Delegate declaration for the connect handler
        /// </summary>
        /// <param name="sender">The File Sender Service sending this method</param>
        public delegate void OnConnectDelegate(FileSenderService sender);

        /// <summary>
        /// Delegate declaration for the disconnect handler
        /// </summary>
        /// <param name="sender">The File Sender Service sending this method</param>
        public delegate void OnDisconnectDelegate(FileSenderService sender);

        /// <summary>
        /// Delegate declaration for the package sent handler
        /// </summary>
        public delegate void OnFileSentDelegate(FileSenderService sender, Guid transferId, String fileName, String destination, Int64 fileSize);

        /// <summary>
        /// Delegate declaration for the frame sent handler
        /// </summary>
        public delegate void OnPartSentDelegate(FileSenderService sender, FrameFilePart filePart, String destination, List<Int32> deliveredOffsets);

        #endregion
    }
}
