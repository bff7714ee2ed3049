/*
 * Receives files that a sender splits into frames and pushes through a message broker, and
 * rebuilds them on local disk. Each factory overload opens an AutoConnection, declares the
 * exchange and queue with the fixed routing key, wraps the connection in a SubscriptionAgent and
 * gives it to a FileListenerService. The service's constructor hooks its own callbacks onto the
 * subscription and its connection, so each incoming frame reaches OnFrameReceived. File parts are
 * written at their offset into a temp file named by transfer id, and the whole-file handler fires
 * once size and hash match; config frames change the subscription's settings. Nothing is consumed
 * until StartListening is called, and StopListening stops the subscription.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using SlingShot.HighAvailabilityMessaging.Agents;
using SlingShot.HighAvailabilityMessaging.MessagingTypes;
using SlingShot.HighAvailabilityMessaging.Utilities;

namespace SlingShot.HighAvailabilityMessaging.Services {
    /// <summary>
    /// The overloads all run the same steps in the same order: log with the password masked, create
    /// the connection, declare the exchange and queue, build the subscription, then build the
    /// service. They differ only in thread priority, message check interval, temp directory and
    /// which optional handlers they pass on.
    /// </summary>
    public static class FileListenerServiceFactory {
        /// <summary>
        /// Every overload declares with this same routing key, whatever exchange and queue names
        /// the caller gives.
        /// </summary>
        private static readonly String ROUTING_KEY = "FileTransfer";
        /// <summary>
        /// Passed to the log calls in place of brokerPassword, so the real password is never handed
        /// to the logger.
        /// </summary>
        private static readonly String MASKED_PASSWORD = "********";
        /// <summary>
        /// Uses the same logger name as FileListenerService, so the factory and the service write
        /// to one log category.
        /// </summary>
        private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger("FileListenerService");

        /// <summary>
        /// No message check interval is passed, so the SubscriptionAgent is built with its
        /// three-argument constructor. Only the file handler reaches the service, which leaves the
        /// part, connect, disconnect and config handlers null; the service checks each of these for
        /// null before calling it.
        /// </summary>
        public static FileListenerService Create(String brokerHostName, String brokerUserName, String brokerPassword, int brokerPort, String brokerVirtualHost, String exchangeName, String queueName, int maxConnectionAttemps, int reconnectDelay, ThreadPriority priority, FileListenerService.OnFileReceivedDelegate fileReceivedHandler) {

            FunctionLogger.Log(LOG, "FileListenerService.Create", brokerHostName, brokerUserName, MASKED_PASSWORD, brokerPort, brokerVirtualHost, exchangeName, queueName, fileReceivedHandler, priority);
            AutoConnection autoConnection = ConnectionHelpers.CreateAutoConnection(brokerHostName,
                brokerUserName, brokerPassword, brokerPort, brokerVirtualHost, maxConnectionAttemps, reconnectDelay, priority);

            // Declare runs on the same connection before the subscription is built. The queue it
            // declares is the one the agent will read from.
            FileTransfer.MQRequisites mqRequisites = new FileTransfer.MQRequisites(autoConnection, exchangeName, queueName, ROUTING_KEY);
            mqRequisites.Declare();

            SubscriptionAgent subscriptionAgent = new SubscriptionAgent(autoConnection, queueName, LOG);

            return new FileListenerService(subscriptionAgent, fileReceivedHandler);
        }

        /// <summary>
        /// Does not take a thread priority, so the connection is created without one. This overload
        /// adds a message check interval and a per-part handler.
        /// </summary>
        public static FileListenerService Create(String brokerHostName, String brokerUserName, String brokerPassword, int brokerPort, String brokerVirtualHost, String exchangeName, String queueName, int messageCheckInterval, int maxConnectionAttemps, int reconnectDelay, FileListenerService.OnFileReceivedDelegate fileReceivedHandler, FileListenerService.OnPartReceivedDelegate fileFrameReceivedHandler) {

            FunctionLogger.Log(LOG, "FileListenerService.Create", brokerHostName, brokerUserName, MASKED_PASSWORD, brokerPort, brokerVirtualHost, exchangeName, queueName, messageCheckInterval, fileReceivedHandler, fileFrameReceivedHandler);

            AutoConnection autoConnection = ConnectionHelpers.CreateAutoConnection(brokerHostName,
                brokerUserName, brokerPassword, brokerPort, brokerVirtualHost, maxConnectionAttemps, reconnectDelay);

            FileTransfer.MQRequisites mqRequisites = new FileTransfer.MQRequisites(autoConnection, exchangeName, queueName, ROUTING_KEY);
            mqRequisites.Declare();

            SubscriptionAgent subscriptionAgent = new SubscriptionAgent(autoConnection, queueName, LOG, messageCheckInterval);

            return new FileListenerService(subscriptionAgent, fileReceivedHandler, fileFrameReceivedHandler);
        }

        /// <summary>
        /// The connection error handler goes to the AutoConnection. The connect, disconnect and
        /// config handlers go to the service, which keeps them and calls them from its own
        /// callbacks.
        /// </summary>
        public static FileListenerService Create(String brokerHostName, String brokerUserName, String brokerPassword, int brokerPort, String brokerVirtualHost, String exchangeName, String queueName, int messageCheckInterval, int maxConnectionAttemps, int reconnectDelay, FileListenerService.OnFileReceivedDelegate fileReceivedHandler, FileListenerService.OnPartReceivedDelegate fileFrameReceivedHandler, FileListenerService.OnConnectDelegate connectHandler, FileListenerService.OnDisconnectDelegate disconnectHandler, AutoConnection.ConnectionErrorDelegate connectionErrorHandler, FileListenerService.OnConfigReceivedDelegate newConfigHandler) {

            FunctionLogger.Log(LOG, "FileListenerService.Create", brokerHostName, brokerUserName, MASKED_PASSWORD, brokerPort, brokerVirtualHost, exchangeName, queueName, messageCheckInterval, fileReceivedHandler, fileFrameReceivedHandler);

            AutoConnection autoConnection = ConnectionHelpers.CreateAutoConnection(brokerHostName,
                brokerUserName, brokerPassword, brokerPort, brokerVirtualHost, maxConnectionAttemps, reconnectDelay, connectionErrorHandler);

            FileTransfer.MQRequisites mqRequisites = new FileTransfer.MQRequisites(autoConnection, exchangeName, queueName, ROUTING_KEY);
            mqRequisites.Declare();

            SubscriptionAgent subscriptionAgent = new SubscriptionAgent(autoConnection, queueName, LOG, messageCheckInterval);

            return new FileListenerService(subscriptionAgent, fileReceivedHandler, fileFrameReceivedHandler, connectHandler, disconnectHandler, newConfigHandler);
        }

        /// <summary>
        /// Matches the overload above and adds localTempDirectory. The service constructor throws
        /// DirectoryNotFoundException for a non-empty path that does not exist. That check runs
        /// after Declare, so by then the exchange and queue have already been declared.
        /// </summary>
        public static FileListenerService Create(String brokerHostName, String brokerUserName, String brokerPassword, int brokerPort, String brokerVirtualHost, String exchangeName, String queueName, String localTempDirectory, int messageCheckInterval, int maxConnectionAttemps, int reconnectDelay, FileListenerService.OnFileReceivedDelegate fileReceivedHandler, FileListenerService.OnPartReceivedDelegate fileFrameReceivedHandler, FileListenerService.OnConnectDelegate connectHandler, FileListenerService.OnDisconnectDelegate disconnectHandler, AutoConnection.ConnectionErrorDelegate connectionErrorHandler, FileListenerService.OnConfigReceivedDelegate newConfigHandler) {

            FunctionLogger.Log(LOG, "FileListenerService.Create", brokerHostName, brokerUserName, MASKED_PASSWORD, brokerPort, brokerVirtualHost, exchangeName, queueName, messageCheckInterval, fileReceivedHandler, fileFrameReceivedHandler);

            AutoConnection autoConnection = ConnectionHelpers.CreateAutoConnection(brokerHostName,
                brokerUserName, brokerPassword, brokerPort, brokerVirtualHost, maxConnectionAttemps, reconnectDelay, connectionErrorHandler);

            FileTransfer.MQRequisites mqRequisites = new FileTransfer.MQRequisites(autoConnection, exchangeName, queueName, ROUTING_KEY);
            mqRequisites.Declare();

            SubscriptionAgent subscriptionAgent = new SubscriptionAgent(autoConnection, queueName, LOG, messageCheckInterval);

            return new FileListenerService(subscriptionAgent, fileReceivedHandler, fileFrameReceivedHandler, connectHandler, disconnectHandler, newConfigHandler, localTempDirectory);
        }

        /// <summary>
        /// No config handler is passed. Config frames are still applied through ReConfigure, but no
        /// caller callback runs for them.
        /// </summary>
        public static FileListenerService Create(String brokerHostName, String brokerUserName, String brokerPassword, int brokerPort, String brokerVirtualHost, String exchangeName, String queueName, int messageCheckInterval, int maxConnectionAttemps, int reconnectDelay, FileListenerService.OnFileReceivedDelegate fileReceivedHandler, FileListenerService.OnPartReceivedDelegate fileFrameReceivedHandler, FileListenerService.OnConnectDelegate connectHandler, FileListenerService.OnDisconnectDelegate disconnectHandler, AutoConnection.ConnectionErrorDelegate connectionErrorHandler) {

            FunctionLogger.Log(LOG, "FileListenerService.Create", brokerHostName, brokerUserName, MASKED_PASSWORD, brokerPort, brokerVirtualHost, exchangeName, queueName, messageCheckInterval, fileReceivedHandler, fileFrameReceivedHandler);

            AutoConnection autoConnection = ConnectionHelpers.CreateAutoConnection(brokerHostName,
                brokerUserName, brokerPassword, brokerPort, brokerVirtualHost, maxConnectionAttemps, reconnectDelay, connectionErrorHandler);

            FileTransfer.MQRequisites mqRequisites = new FileTransfer.MQRequisites(autoConnection, exchangeName, queueName, ROUTING_KEY);
            mqRequisites.Declare();

            SubscriptionAgent subscriptionAgent = new SubscriptionAgent(autoConnection, queueName, LOG, messageCheckInterval);

            return new FileListenerService(subscriptionAgent, fileReceivedHandler, fileFrameReceivedHandler, connectHandler, disconnectHandler);
        }

        /// <summary>
        /// The fullest overload: thread priority, temp directory, every handler and the connection
        /// error handler.
        /// </summary>
        public static FileListenerService Create(String brokerHostName, String brokerUserName, String brokerPassword, int brokerPort, String brokerVirtualHost, String exchangeName, String queueName, String localTempDirectory, int messageCheckInterval, int maxConnectionAttemps, int reconnectDelay, ThreadPriority priority, FileListenerService.OnFileReceivedDelegate fileReceivedHandler, FileListenerService.OnPartReceivedDelegate fileFrameReceivedHandler, FileListenerService.OnConnectDelegate connectHandler, FileListenerService.OnDisconnectDelegate disconnectHandler, AutoConnection.ConnectionErrorDelegate connectionErrorHandler, FileListenerService.OnConfigReceivedDelegate newConfigHandler) {

            FunctionLogger.Log(LOG, "FileListenerService.Create", brokerHostName, brokerUserName, MASKED_PASSWORD, brokerPort, brokerVirtualHost, exchangeName, queueName, messageCheckInterval, fileReceivedHandler, fileFrameReceivedHandler, priority);

            AutoConnection autoConnection = ConnectionHelpers.CreateAutoConnection(brokerHostName,
                brokerUserName, brokerPassword, brokerPort, brokerVirtualHost, maxConnectionAttemps, reconnectDelay, priority, connectionErrorHandler);

            FileTransfer.MQRequisites mqRequisites = new FileTransfer.MQRequisites(autoConnection, exchangeName, queueName, ROUTING_KEY);
            mqRequisites.Declare();

            SubscriptionAgent subscriptionAgent = new SubscriptionAgent(autoConnection, queueName, LOG, messageCheckInterval);

            return new FileListenerService(subscriptionAgent, fileReceivedHandler, fileFrameReceivedHandler, connectHandler, disconnectHandler, newConfigHandler, localTempDirectory);
        }

        /// <summary>
        /// Takes a thread priority and every handler except the config handler. Files land in the
        /// system temp path because no temp directory is given.
        /// </summary>
        public static FileListenerService Create(String brokerHostName, String brokerUserName, String brokerPassword, int brokerPort, String brokerVirtualHost, String exchangeName, String queueName, int messageCheckInterval, int maxConnectionAttemps, int reconnectDelay, ThreadPriority priority, FileListenerService.OnFileReceivedDelegate fileReceivedHandler, FileListenerService.OnPartReceivedDelegate fileFrameReceivedHandler, FileListenerService.OnConnectDelegate connectHandler, FileListenerService.OnDisconnectDelegate disconnectHandler, AutoConnection.ConnectionErrorDelegate connectionErrorHandler) {

            FunctionLogger.Log(LOG, "FileListenerService.Create", brokerHostName, brokerUserName, MASKED_PASSWORD, brokerPort, brokerVirtualHost, exchangeName, queueName, messageCheckInterval, fileReceivedHandler, fileFrameReceivedHandler, priority);

            AutoConnection autoConnection = ConnectionHelpers.CreateAutoConnection(brokerHostName,
                brokerUserName, brokerPassword, brokerPort, brokerVirtualHost, maxConnectionAttemps, reconnectDelay, priority, connectionErrorHandler);

            FileTransfer.MQRequisites mqRequisites = new FileTransfer.MQRequisites(autoConnection, exchangeName, queueName, ROUTING_KEY);
            mqRequisites.Declare();

            SubscriptionAgent subscriptionAgent = new SubscriptionAgent(autoConnection, queueName, LOG, messageCheckInterval);

            return new FileListenerService(subscriptionAgent, fileReceivedHandler, fileFrameReceivedHandler, connectHandler, disconnectHandler);
        }
    }

    /// <summary>
    /// Turns frames delivered by a SubscriptionAgent into files on disk and passes events to caller
    /// handlers. The service owns the subscription's frame callback and the connection's connect
    /// and disconnect callbacks once it is constructed.
    /// </summary>
    public class FileListenerService {
        private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger("FileListenerService");

        /// <summary>
        /// The config, disconnect, connect and part handlers are optional, and each is null-checked
        /// before it is called.
        /// </summary>
        private FileListenerService.OnConfigReceivedDelegate configHandler;
        private FileListenerService.OnDisconnectDelegate disconnectHandler;
        private FileListenerService.OnConnectDelegate connectHandler;
        private FileListenerService.OnPartReceivedDelegate partReceivedHandler;
        /// <summary>
        /// Called without a null check when a file completes, so every constructor path must supply
        /// it.
        /// </summary>
        private FileListenerService.OnFileReceivedDelegate fileReceivedHandler;
        private SubscriptionAgent subscription;
        /// <summary>
        /// A null or empty value means "use the system temp path"; the TempDirectory getter
        /// resolves that.
        /// </summary>
        private String tempDirectory;

    #region Event Handler Typedef
        public delegate void OnConnectDelegate(FileListenerService sender);

        public delegate void OnDisconnectDelegate(FileListenerService sender);

        /// <summary>
        /// tempFilePath points to the reassembled file inside TempDirectory, named by transferId.
        /// The service never deletes it.
        /// </summary>
        public delegate void OnFileReceivedDelegate(FileListenerService sender, Guid transferId, String fileName, String tempFilePath, String replyTo, long fileSize);

        /// <summary>
        /// Raised for every part as soon as it is written, before the completeness check. It also
        /// fires for the final part that completes the file.
        /// </summary>
        public delegate void OnPartReceivedDelegate(FileListenerService sender, FrameFilePart filePart, String replyTo);

        /// <summary>
        /// Receives the raw dictionary before ReConfigure applies it, so the handler sees the old
        /// settings still in effect.
        /// </summary>
        public delegate void OnConfigReceivedDelegate(FileListenerService sender, Dictionary<String, String> config);
    #endregion

    #region Constructors

        /// <summary>
        /// Builds a service with only the required members, leaving every optional handler null.
        /// </summary>
        public FileListenerService(SubscriptionAgent subscription, OnFileReceivedDelegate fileReceivedHandler) {
            FunctionLogger.Log(LOG, "FileListenerService.ctor", subscription, fileReceivedHandler);

            SetRequiredMembers(subscription, fileReceivedHandler);
        }

        /// <summary>
        /// Adds a per-part handler to the required members.
        /// </summary>
        public FileListenerService(SubscriptionAgent subscription, OnFileReceivedDelegate fileReceivedHandler, OnPartReceivedDelegate fileFrameReceivedHandler) {
            FunctionLogger.Log(LOG, "FileListenerService.ctor", subscription, fileReceivedHandler, fileFrameReceivedHandler);
            
            SetRequiredMembers(subscription, fileReceivedHandler);
            this.partReceivedHandler = fileFrameReceivedHandler;
        }

        /// <summary>
        /// Adds per-part, connect and disconnect handlers to the required members.
        /// </summary>
        public FileListenerService(SubscriptionAgent subscription, OnFileReceivedDelegate fileReceivedHandler, OnPartReceivedDelegate fileFrameReceivedHandler, OnConnectDelegate connectHandler, OnDisconnectDelegate disconnectHandler) {
            FunctionLogger.Log(LOG, "FileListenerService.ctor", subscription, fileReceivedHandler, fileFrameReceivedHandler, connectHandler, disconnectHandler);
            
            SetRequiredMembers(subscription, fileReceivedHandler);
            this.partReceivedHandler = fileFrameReceivedHandler;
            this.connectHandler = connectHandler;
            this.disconnectHandler = disconnectHandler;
        }

        /// <summary>
        /// Adds per-part, connect, disconnect and config handlers to the required members.
        /// </summary>
        public FileListenerService(SubscriptionAgent subscription, OnFileReceivedDelegate fileReceivedHandler, OnPartReceivedDelegate fileFrameReceivedHandler, OnConnectDelegate connectHandler, OnDisconnectDelegate disconnectHandler, OnConfigReceivedDelegate configHandler) {
            FunctionLogger.Log(LOG, "FileListenerService.ctor", subscription, fileReceivedHandler, fileFrameReceivedHandler, connectHandler, disconnectHandler, configHandler);

            SetRequiredMembers(subscription, fileReceivedHandler);
            this.partReceivedHandler = fileFrameReceivedHandler;
            this.connectHandler = connectHandler;
            this.disconnectHandler = disconnectHandler;
            this.configHandler = configHandler;
        }

        /// <summary>
        /// The one constructor that checks the temp directory; the handler wiring is the same as in
        /// the others.
        /// </summary>
        public FileListenerService(SubscriptionAgent subscription, OnFileReceivedDelegate fileReceivedHandler, OnPartReceivedDelegate fileFrameReceivedHandler, OnConnectDelegate connectHandler, OnDisconnectDelegate disconnectHandler, OnConfigReceivedDelegate configHandler, String localTempDirectory) {
            FunctionLogger.Log(LOG, "FileListenerService.ctor", subscription, fileReceivedHandler, fileFrameReceivedHandler, connectHandler, disconnectHandler, configHandler);
            
            SetRequiredMembers(subscription, fileReceivedHandler);
            this.partReceivedHandler = fileFrameReceivedHandler;
            this.connectHandler = connectHandler;
            this.disconnectHandler = disconnectHandler;
            this.configHandler = configHandler;

            // An existing directory is accepted, and so is null or empty, which later resolves to
            // the system temp path. Any other value throws: "C:\missing" fails unless that folder
            // exists, while "" passes.
            if (Directory.Exists(localTempDirectory) || String.IsNullOrEmpty(localTempDirectory) ) {
                this.TempDirectory = localTempDirectory;
            } else {
                throw new DirectoryNotFoundException("The configured temp directory cannot be found. (" + localTempDirectory + " cannot be found)");
            }
        }
    #endregion

    #region Properties

        /// <summary>
        /// The config, disconnect and connect handlers can be replaced after construction. The part
        /// and file handlers are read-only.
        /// </summary>
        public OnConfigReceivedDelegate ConfigHandler {
            get { return configHandler; }
            set { configHandler = value; }
        }

        public OnDisconnectDelegate DisconnectHandler {
            get { return disconnectHandler; }
            set { disconnectHandler = value; }
        }

        public OnConnectDelegate ConnectHandler {
            get { return connectHandler; }
            set { connectHandler = value; }
        }

        public OnPartReceivedDelegate PartReceivedHandler {
            get { return partReceivedHandler; }
        }

        public OnFileReceivedDelegate FileReceivedHandler {
            get { return fileReceivedHandler; }
        }

        public SubscriptionAgent Subscription {
            get { return subscription; }
        }

        /// <summary>
        /// Never returns empty. If tempDirectory is null or "", Path.GetTempPath() is returned
        /// instead.
        /// </summary>
        public String TempDirectory {
            get {
                if (String.IsNullOrEmpty(tempDirectory)) {
                    return Path.GetTempPath();
                }
                return tempDirectory;
            }
            // The setter does no existence check. ReConfigure goes through this setter, so a
            // directory supplied by a config frame is not checked.
            set { tempDirectory = value; }
        }
    #endregion

        /// <summary>
        /// Installs the service's own methods as callbacks on the subscription and on its
        /// AutoConnection, using plain assignment rather than +=. Every constructor calls this, so
        /// a SubscriptionAgent passed in must be non-null.
        /// </summary>
        private void SetRequiredMembers(SubscriptionAgent subscription, OnFileReceivedDelegate fileReceivedHandler) {
            this.subscription = subscription;
            this.subscription.FrameReceivedHandler = OnFrameReceived;
            this.subscription.AutoConnection.ConnectHandler = OnConnect;
            this.subscription.AutoConnection.DisconnectHandler = OnDisconnect;
            this.fileReceivedHandler = fileReceivedHandler;
        }

        /// <summary>
        /// Reads the whole file and folds it into a 32-bit value, for comparison with the sender's
        /// CheckSum. The result depends on the seed, the file length and every byte. An empty file
        /// skips the loop, so the result is the seed XOR 0, which is the seed unchanged.
        /// </summary>
        private UInt32 NonCryptographicHash(String filePath, UInt32 seed) {
            const UInt32 m = 0x5bd1e995;
            const Int32 r = 24;

            // This initial value is replaced inside the using block once the length is known.
            UInt32 hash = 0;

            using (FileStream fileStream = File.OpenRead(filePath)) {
                long fileLength = fileStream.Length;

                // Initialize the hash to a 'random' value
                hash = seed ^ (UInt32)fileLength;

                // Mix 4 bytes at a time into the hash
                int bufferLength = 4;

                // Counts the bytes consumed so far. The loop ends when this reaches fileLength.
                long i = 0;
                using (BinaryReader binaryReader = new BinaryReader(fileStream)) {
                    while (i < fileLength) {
                        // Only the last block can be short. For a 10-byte file the blocks are 4,
                        // 4, then 2, so bufferLength drops to 2 for the final pass.
                        if (fileLength - i < bufferLength) {
                            bufferLength = Convert.ToInt32(fileLength - i);
                        }

                        byte[] buffer = binaryReader.ReadBytes(bufferLength);

                        // Tail bytes are XORed in and multiplied directly, without the extra block
                        // mixing applied to full 4-byte blocks.
                        if (bufferLength < 4) {
                            switch (bufferLength) {
                                case 3:
                                    // BitConverter reads the bytes in the machine's byte order, so
                                    // byte 0 and byte 1 form the low 16 bits on a little-endian
                                    // machine. The third byte is then shifted into bits 16 to 23.
                                    hash ^= BitConverter.ToUInt16(buffer, 0);
                                    hash ^= ((UInt32)(buffer[2]) << 16);
                                    hash *= m;
                                    break;

                                case 2:
                                    hash ^= BitConverter.ToUInt16(buffer, 0);
                                    hash *= m;
                                    break;

                                case 1:
                                    hash ^= buffer[0];
                                    hash *= m;
                                    break;
                            }
                        } else {
                            // A full block becomes one UInt32 that is scrambled on its own before
                            // it is folded into the running hash.
                            UInt32 comp = BitConverter.ToUInt32(buffer, 0);
                            comp *= m;
                            comp ^= comp >> r;
                            comp *= m;

                            hash *= m;
                            hash ^= comp;
                        }

                        // This avalanche step runs after every block, including the tail, not only
                        // once at the end.
                        hash ^= hash >> 13;
                        hash *= m;
                        hash ^= hash >> 15;

                        // Advances by the size actually requested, which is 4 except for the final
                        // short block.
                        i += bufferLength; // Increment our file pointer to the next place to get buffer from
                    }
                }
            }

            return hash;
        }

        /// <summary>
        /// The file counts as complete when its length equals the announced FileSize and its hash,
        /// with seed 0, equals the sender's CheckSum. Checking the size first avoids reading the
        /// whole file while parts are still missing.
        /// </summary>
        private bool DownloadComplete(String localFilePath, FrameFilePart filePart) {
            // Determine if the file size is correct
            FileInfo fileInformation = new FileInfo(localFilePath);
            // Writing past the end extends the file. If the part at the highest offset arrives
            // first, the length already matches, and the file is hashed again on each later part
            // until the contents match.
            if (fileInformation.Length == filePart.FileSize) {
                // Check the hash
                UInt32 hash = NonCryptographicHash(localFilePath, 0);
                return hash == filePart.CheckSum;
            }

            LOG.DebugFormat("Download is not complete. [Local file path: {0}]", localFilePath);
            return false;
        }

        /// <summary>
        /// Runs as the subscription's frame callback and dispatches on the frame type. Any
        /// exception thrown here, such as from the disk write or a handler, propagates to the
        /// SubscriptionAgent that called it.
        /// </summary>
        private void OnFrameReceived(Frame frame, String replyTo) {
            LOG.DebugFormat("Processing frame from inbox. [Frame: {0}]", frame);

            switch (frame.Type) {
                case FrameType.FilePart:
                    // The frame type was already checked as FilePart, so the `as` cast is expected
                    // to succeed.
                    FrameFilePart frameFilePart = frame as FrameFilePart;

                    // Every part of one transfer maps to the same file path, so parts can arrive
                    // in any order and still end up in one file.
                    String localFilePath = Path.Combine(TempDirectory, frameFilePart.TransferId.ToString());

                    // Write the file frame to disk
                    using (FileStream fileStream = File.Open(localFilePath, FileMode.OpenOrCreate, FileAccess.Write)) {
                        fileStream.Seek(frameFilePart.Offset, SeekOrigin.Begin);
                        fileStream.Write(frameFilePart.Payload, 0, frameFilePart.Payload.Length);
                    }

                    // Runs before the completeness check, so the part handler sees every part,
                    // including the last one.
                    if (partReceivedHandler != null) {
                        partReceivedHandler(this, frameFilePart, replyTo);
                    }

                    // Run after every part. A part delivered again after completion rewrites the
                    // same bytes, passes the check again, and calls the file handler again.
                    if (DownloadComplete(localFilePath, frameFilePart)) {
                        fileReceivedHandler(this, frameFilePart.TransferId, frameFilePart.FileName, localFilePath, replyTo, frameFilePart.FileSize);
                    }
                    break;
                // The caller's handler runs first, then the settings are applied to the
                // subscription and this service.
                case FrameType.Config:
                    FrameConfig frameConfig = frame as FrameConfig;
                    if (configHandler != null) {
                        configHandler(this, frameConfig.Config);
                    }
                    ReConfigure(frameConfig.Config);
                    break;
                // Frames of any other type are logged and dropped, with no callback.
                default:
                    LOG.ErrorFormat("Received a frame of an un-expected type. Discarding. [Frame: {0}]", frame);
                    break;
            }
        }

        /// <summary>
        /// Adapts the connection's connect callback so the caller's handler receives this service
        /// as sender.
        /// </summary>
        private void OnConnect(AutoConnection sender) {
            if (connectHandler != null) {
                connectHandler(this);
            }
        }

        /// <summary>
        /// Adapts the connection's disconnect callback so the caller's handler receives this
        /// service as sender.
        /// </summary>
        private void OnDisconnect(AutoConnection sender) {
            if (disconnectHandler != null) {
                disconnectHandler(this);
            }
        }

        /// <summary>
        /// Must be called after construction for frames to start arriving. A failure is logged and
        /// rethrown unchanged.
        /// </summary>
        public void StartListening() {
            FunctionLogger.Log(LOG, "FileListenerService.StartListening");

            try {
                subscription.StartSubscription();
            } catch (Exception exception) {
                LOG.Error("An unhandled exception occured while begining to listen for files", exception);
                throw;
            }
        }

        /// <summary>
        /// Stops the subscription; the connection and the handlers stay wired.
        /// </summary>
        public void StopListening() {
            FunctionLogger.Log(LOG, "FileListenerService.StopListening");

            subscription.StopSubscription();
        }

        /// <summary>
        /// Applies each recognised key in the dictionary's enumeration order. Key matching is
        /// case-sensitive, and unknown keys are skipped silently. Convert.ToInt32 throws
        /// FormatException on non-numeric text, leaving the keys handled before it already applied.
        /// For example, {"ReconnectDelay": "5000"} sets AutoConnection.ReconnectDelay to 5000. A
        /// null dictionary throws when the loop starts.
        /// </summary>
        public void ReConfigure(Dictionary<String, String> newConfig) {
            foreach (String key in newConfig.Keys) {
                switch (key) {
                    case "MessageCheckInterval":
                        // Numeric keys are parsed from strings; "2000" becomes 2000.
                        subscription.MessageCheckInterval = Convert.ToInt32(newConfig[key]);
                        break;
                    case "BrokerHostName":
                        // The host, port, user name and password are set on the subscription here;
                        // when they take effect is up to SubscriptionAgent.
                        subscription.HostName = newConfig[key];
                        break;
                    case "BrokerHostPort":
                        subscription.Port = Convert.ToInt32(newConfig[key]);
                        break;
                    case "BrokerUsername":
                        subscription.UserName = newConfig[key];
                        break;
                    case "BrokerPassword":
                        subscription.Password = newConfig[key];
                        break;
                    case "MaxConnectionAttempts":
                        // The reconnect limits are set on the AutoConnection itself rather than on
                        // the subscription.
                        subscription.AutoConnection.MaxConnectionAttempts = Convert.ToInt32(newConfig[key]);
                        break;
                    case "ReconnectDelay":
                        subscription.AutoConnection.ReconnectDelay = Convert.ToInt32(newConfig[key]);
                        break;
                    case "TempFileDirectory":
                        // Goes through the setter without an existence check. An empty value makes
                        // the next file part use the system temp path.
                        this.TempDirectory = newConfig[key];
                        break;
                }
            }
        }
    }
}
