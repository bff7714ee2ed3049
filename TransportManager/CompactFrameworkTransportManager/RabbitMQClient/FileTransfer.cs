/*
 * Drives two-way file transfer over a message broker through one shared instance that owns a
 * reporter, a sender and a listener service. InitializeDFT starts a background thread that creates
 * any missing service and starts the reporter first, then the listener, then the sender. The
 * thread then marks the instance initiated, resends files left in the active outbox, and finally
 * moves new outbox files there and queues them. The services call back into the private handlers,
 * which publish status through the reporter, log each transfer, record package files in the
 * history, move or delete files in the mailbox folders and post messages to the main form.
 * StopTransfer discards the services so the next initialization recreates them, while connection
 * errors only restart the existing ones through ResetTransfer.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using System.IO;

using SlingShot.HighAvailabilityMessaging.Services;
using SlingShot.HighAvailabilityMessaging.Utilities;
using SlingShot.HighAvailabilityMessaging.MessagingTypes;

using GalviVia;
using CompactFrameworkTransportManager;

namespace CompactFrameworkTransportManager.RabbitMQClient
{
    /// <remarks>
    /// This class should be a singleton because transferring multiple files
    /// without stopping and restarting the file transfer services can only
    /// be done by a singleton and not by multiple objects.
    /// </remarks>
    public sealed class FileTransfer
    {
        /// <summary>
        /// Created when the type is initialised; with the private constructor this is the only
        /// instance, so all callers share its services and flags.
        /// </summary>
        private static readonly FileTransfer fileTransfer = new FileTransfer();

        /// <summary>
        /// Every transfer handler reports through this service, so it must exist before the sender
        /// or listener can raise callbacks; InitializeDFTThread creates and starts it first.
        /// </summary>
        private ReporterService reporter = null;
        private FileSenderService fileSender = null;
        private FileListenerService fileListener = null;

        private TMLog log = TMLog.Logger;

        /// <summary>
        /// Set only after all three services have started, and cleared by StopTransfer;
        /// ResumeTransfer and CheckOutbox return early while it is false.
        /// </summary>
        public bool initiated = false;

        /// <summary>
        /// These copy the folder paths from GlobalInfo when the single instance is built, so later
        /// reassignments of those fields are not seen here.
        /// </summary>
        public string inDirectory = GlobalInfo.mailboxInboxFolder;
        public string outDirectory = GlobalInfo.mailboxOutboxFolder;
        public string activeOutDirectory = GlobalInfo.mailboxOutboxActiveFolder;

        /// <summary>
        /// Non-null while the initialization thread runs, which keeps InitializeDFT from starting a
        /// second one; the thread clears it when it finishes.
        /// </summary>
        private Thread transferThread = null;

        // Private constructor that prevents instantiation
        private FileTransfer()
        {
        }

        // expose the singleton
        public static FileTransfer ThisTransfer
        {
            get
            {
                return (fileTransfer);
            }
        }
        
        /// <summary>
        /// will be triggered when ever a part is sent.
        /// </summary>
        /// <param name="sender"></param>
        private void OnPartSent(FileSenderService sender, FrameFilePart part,
                                string destination, List<int> deliveredOffset)
        {
            // calculate percent complete
            double numberOfParts =
            Math.Ceiling((Convert.ToDouble(part.FileSize) /
            Convert.ToDouble(GlobalInfo.appConfig.FilePartSize)));
            Math.Floor(deliveredOffset.Count / numberOfParts * 100);

            // Each sent part produces one status carrying the transfer id, file name, destination,
            // total size and configured part size.
            FrameFileSentStatus ffss =
            new FrameFileSentStatus(part.TransferId, part.FileName, destination,
            part.FileSize, GlobalInfo.appConfig.FilePartSize, "File Part Sent");

            reporter.ReportFileStatus(ffss);

            // Posts the DFT status update message to the main form after every part.
            Program.theMainForm.SendMessage(GlobalInfo.fieldComputer, (uint)GlobalInfo.fastPkg.MSG_UPDATE_DFT_STATUS, "");
        }

        /// <summary>
        /// this function is called as soon as a part of a file is received.  It logs a FrameFileReceived message,
        /// generates a DFT frame message.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="part"></param>
        private void OnPartReceived(FileListenerService sender, FrameFilePart part, string replyTo)
        {
            // log that a file part has been received
            FrameFileReceivedStatus fFRS =
            new FrameFileReceivedStatus(part.TransferId, part.FileName,
            replyTo, part.FileSize, GlobalInfo.appConfig.FilePartSize, "File Part Received");

            reporter.ReportFileStatus(fFRS);

            //inform the user UI that the percentage has changed
            Program.theMainForm.SendMessage(GlobalInfo.fieldComputer, (uint)GlobalInfo.fastPkg.MSG_UPDATE_DFT_STATUS, "");
        }

        /// <summary>
        /// this function is as soon as a file gets sent.  it adds the file to the history
        /// and deletes it from the active outbox.
        /// </summary>
        /// <param name="transferId"></param>
        /// <param name="fileName"></param>
        /// <param name="destination"></param>
        /// <param name="fileSize"></param>
        private void OnFileSent(FileSenderService sender, Guid transferId,
                                string fileName, string destination, long fileSize)
        {
            // Published before any file work, so the completion status goes out even if the
            // history or delete steps below fail.
            FrameFileSentCompletedStatus frameFileSentCompletedStatus =
            new FrameFileSentCompletedStatus(transferId, fileName,
            destination, fileSize, "File Sent Complete");

            reporter.ReportFileStatus(frameFileSentCompletedStatus);

            // The sent file is expected in the active outbox because CheckOutbox moves every file
            // there before queuing it; only its name comes from the callback.
            string source = Path.Combine(activeOutDirectory, fileName);
            try
            {
                // log the file transfer to history log
                log.Write(MessageHeader.TRANSFER, "Name [" + fileName + "]");
                log.Write(MessageHeader.TRANSFER, "ID [" + transferId + "]");
                log.Write(MessageHeader.TRANSFER, "To [" + destination + "]");
                log.Write(MessageHeader.TRANSFER, "Size [" + fileSize + "]");

                // History is written before the delete because AddFileToHistory reads the file's
                // length and may unpack it; once the file is gone, reading its length would throw.
                AddFileToHistory(source, GlobalInfo.TRANSFER_DIRECTION.UPLOAD);
                File.Delete(source);

                // A leftover marker named after the file plus an .uploadStatus suffix, such as
                // report.zip.uploadStatus in the mailbox temp folder, is removed once the upload
                // completes.
                string uploadStatusCheckFile = string.Format(@"{0}\{1}.uploadStatus", GlobalInfo.mailboxTempFolder, fileName);

                if (File.Exists(uploadStatusCheckFile))
                {
                    File.Delete(uploadStatusCheckFile);
                }
            }
            catch (IOException e)
            {
                // Only IOException is caught; any other exception leaves the handler after the
                // finally block has run.
                log.Write(MessageHeader.ERROR, e.Message);
            }

            finally
            {
                // Runs on every path, so the main form refreshes its folder and status views even
                // when the file steps failed.
                Program.theMainForm.SendMessage(GlobalInfo.fieldComputer, (uint)GlobalInfo.fastPkg.MSG_UPDATE_DFT_IN_OUT_FOLDERS, "");
                Program.theMainForm.SendMessage(GlobalInfo.fieldComputer, (uint)GlobalInfo.fastPkg.MSG_UPDATE_DFT_IN_OUT_STATUS, "");
            }
        }

        /// <summary>
        /// this function is called as soon as a file is received.
        /// DFT client logs a file received completed message, moves the file from the
        /// temp received directory to the client folder.
        /// </summary>
        /// <param name="transferId"></param>
        /// <param name="fileName"></param>
        /// <param name="tempFilePath"></param>
        /// <param name="replyTo"></param>
        /// <param name="fileSize"></param>
        private void OnFileReceived(FileListenerService sender, Guid transferId, string fileName,
                                    string tempFilePath, string replyTo, long fileSize)
        {
            FrameFileReceivedCompletedStatus frameFileReceivedCompletedStatus =
            new FrameFileReceivedCompletedStatus(transferId, fileName,
            replyTo, fileSize, "File Received Complete");

            reporter.ReportFileStatus(frameFileReceivedCompletedStatus);

            // GetFileName drops any folder part of the incoming name, so the file always lands
            // directly in the inbox. For example, "a\b\data.zip" becomes data.zip under
            // inDirectory.
            string destination = Path.Combine(inDirectory, Path.GetFileName(fileName));

            try
            {
                log.Write(MessageHeader.TRANSFER, "Name [" + fileName + "]");
                log.Write(MessageHeader.TRANSFER, "ID [" + transferId + "]");
                log.Write(MessageHeader.TRANSFER, "From [" + replyTo + "]");
                log.Write(MessageHeader.TRANSFER, "Size [" + fileSize + "]");
                log.Write(MessageHeader.TRANSFER, "Path [" + tempFilePath + "]");

                // File.Move throws when the target exists, so an older inbox file with the same
                // name is deleted and replaced.
                if (File.Exists(destination))
                {
                    File.Delete(destination);
                }
                File.Move(tempFilePath, destination);

                // A features.ini file is moved on into the Wireless folder and gets no history
                // record. The handler posts its own pair of messages and returns early.
                if (MoveFeaturesFile(destination))
                {
                    Program.theMainForm.SendMessage(GlobalInfo.fieldComputer, (uint)GlobalInfo.fastPkg.MSG_UPDATE_DFT_IN_OUT_FOLDERS, "");
                    Program.theMainForm.SendMessage(GlobalInfo.fieldComputer, GlobalInfo.WM_MACHINE_IS_REGISTERED_TM_FCA, "");
                    return;
                }

                // Only files that stay in the inbox are recorded as downloads and announced
                // through three main-form messages, one of them addressed to PackageManager.
                AddFileToHistory(destination, GlobalInfo.TRANSFER_DIRECTION.DOWNLOAD);
                Program.theMainForm.SendMessage(GlobalInfo.WP_PACKAGE_MANAGER, GlobalInfo.WM_RECEIVE_INBOX_TM_PM, "");
                Program.theMainForm.SendMessage(GlobalInfo.fieldComputer, GlobalInfo.WM_RECEIVE_INBOX_TM_FCA, "");
                Program.theMainForm.SendMessage(GlobalInfo.fieldComputer, (uint)GlobalInfo.fastPkg.MSG_UPDATE_DFT_IN_OUT_FOLDERS, "");
            }
            catch (IOException e)
            {
                log.Write(MessageHeader.ERROR, e.Message);
                // The folder view is refreshed even after a failed move.
                Program.theMainForm.SendMessage(GlobalInfo.fieldComputer, (uint)GlobalInfo.fastPkg.MSG_UPDATE_DFT_IN_OUT_FOLDERS, "");
            }
        }

        //This function will get called when the MQ Client connects to the server
        private void OnListenerConnect(FileListenerService sender)
        {
            // The listener and the sender share this one flag, so it follows whichever connection
            // changed last. A sender disconnect clears it even while the listener stays connected.
            reporter.ApplicationConnected = true;
            log.Write(MessageHeader.STATUS, "File listener established connection with broker");
        }

        //This function will get called when the MQ Client disconnects from the server
        private void OnListenerDisconnect(FileListenerService sender)
        {
            reporter.ApplicationConnected = false;
            log.Write(MessageHeader.STATUS, "File listener disconnect from broker");
        }

        //This function will get called when the MQ Client connects to the server
        private void OnSenderConnect(FileSenderService sender)
        {
            reporter.ApplicationConnected = true;
            log.Write(MessageHeader.STATUS, "File sender established connection with broker");
        }

        //This function will get called when the MQ Client disconnects from the server
        private void OnSenderDisconnect(FileSenderService sender)
        {
            reporter.ApplicationConnected = false;
            log.Write(MessageHeader.STATUS, "File sender disconnect from broker");
        }

        //This function will get called when the MQ Client detects a connection error
        private void OnSenderConnectionError(AutoConnection sender)
        {
            log.Write(MessageHeader.ERROR, "File sender connection error");
            // Any connection error restarts all three existing services, not only the one that
            // failed, and recreates none of them.
            ResetTransfer();
            Program.theMainForm.SendMessage(GlobalInfo.fieldComputer, (uint)GlobalInfo.fastPkg.MSG_UPDATE_DFT_SENDER_STATUS, "");
        }

        //This function will get called when the MQ Client detects a connection error
        private void OnListenerConnectionError(AutoConnection sender)
        {
            log.Write(MessageHeader.ERROR, "File listener connection error");
            ResetTransfer();
            Program.theMainForm.SendMessage(GlobalInfo.fieldComputer, (uint)GlobalInfo.fastPkg.MSG_UPDATE_DFT_RECEIVER_STATUS, "");
        }

        //This function will get called when the MQ Client detects a connection error
        private void OnReporterConnectionError(AutoConnection sender)
        {
            log.Write(MessageHeader.ERROR, "Reporter connection error");
            // Unlike the sender and listener error handlers, this one posts no message to the main
            // form.
            ResetTransfer();
        }

        /// <summary>
        /// This method applies an App.Config update received by the
        /// transport manager.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="appConfigUpdate"></param>
        private void OnConfigReceived(FileListenerService sender,
                                       Dictionary<string, string> appConfigUpdate)
        {
            // update the app config
            ConfigParser.UpdateAppConfig(appConfigUpdate);
            // pass on the update to both the sender and listener
            fileSender.ReConfigure(appConfigUpdate);
            // The global configuration is updated first, then the same dictionary is handed to the
            // sender and the listener in that order.
            fileListener.ReConfigure(appConfigUpdate);

            log.Write(MessageHeader.STATUS, "Config File Recieved");
        }

        /// <summary>
        /// add file to history list
        /// </summary>
        /// <param name="filePath"></param>
        private void AddFileToHistory(string filePath, GlobalInfo.TRANSFER_DIRECTION direction)
        {
            // Length is read only after the package check below, so the file must still exist at
            // that point.
            FileInfo fileInfo = new FileInfo(filePath);
            // The setting is compared as the exact lowercase string "true"; in that mode a copy of
            // every file goes to the mailbox temp folder first.
            if (GlobalInfo.appConfig.DebugMode == "true")
            {
                SaveFile(filePath);
            }
            //add file to history
            string tmp = GetPackageType(filePath);
            // GetPackageType returns an empty string for non-zip files and for zips whose utility
            // run left no manifest, so only recognised packages enter the history.
            if (tmp != ""){
                log.Write(MessageHeader.STATUS, "Adding to history, name [" + fileInfo.Name + "]");
                log.Write(MessageHeader.STATUS, "Adding to history, size [" + GetFileSize(filePath) + "]");
                // The history file is initialised, appended to and saved for each record; the
                // direction is stored in lower case, such as "upload" or "download".
                TransferHistoryXML.InitTxRecvHistoryFile();
                TransferHistoryXML.AddFileToList(fileInfo.Name,
                                                    GlobalInfo.GetLocalTime(),
                                                    fileInfo.Length.ToString(),
                                                    GetPackageType(filePath),
                                                    direction.ToString().ToLower());
                TransferHistoryXML.SaveTxRecvHistoryFile();
            }
        }

        /// <summary>
        /// get package type by using PackageUtility.exe.
        /// </summary>
        /// <param name="packageName"></param>
        /// <returns></returns>
        private string GetPackageType(string packageName)
        {
            string packageType = "";
            
            // The match is a case-insensitive search anywhere in the path, so "DATA.ZIP" and
            // "a.zip.bak" both count as packages.
            int pos = packageName.IndexOf(".zip", StringComparison.OrdinalIgnoreCase);
            if (pos >= 0)
            {
                // The temp folder is created on demand here and removed recursively after the
                // utility has run.
                if (!Directory.Exists(GlobalInfo.wirelessTempFolder))
                {
                    Directory.CreateDirectory(GlobalInfo.wirelessTempFolder);
                }
                string options = "-manifest -overwrite=always -r -received";
                // Both paths are quoted so that spaces survive, giving arguments shaped like
                // -manifest -overwrite=always -r -received "<package>" "<temp folder>".
                string param = options + " \"" + packageName + "\" \"" + GlobalInfo.wirelessTempFolder + "\"";
                string file = GlobalInfo.wirelessFolder + @"\PackageUtility.exe";

                ProcessStartInfo psi = new ProcessStartInfo(file, param);
                Process p = Process.Start(psi);
                //hide the process 
                ShowWindow(p.MainWindowHandle, 0);
                // Waits at most 200,000 ms (200 seconds). HasExited is checked afterwards, so a
                // utility that is still running yields no package type.
                p.WaitForExit(200000);
                if (p.HasExited && File.Exists(GlobalInfo.wirelessTempFolder + @"\manifest.txt"))
                {
                    try
                    {
                        PeltaDex.Core.ProgramServices.KeyValueFile Manifest = new PeltaDex.Core.ProgramServices.KeyValueFile(GlobalInfo.wirelessTempFolder + @"\manifest.txt");
                        // A missing key falls back to "unknown", so any readable manifest gives a
                        // non-empty type and the file enters the history.
                        packageType = Manifest.GetString("PackageType", "unknown");
                        File.Delete(GlobalInfo.wirelessTempFolder + @"\manifest.txt");
                    }
                    catch (IOException e)
                    {
                        log.Write(MessageHeader.ERROR, e.Message);
                    }
                }
                // A utility still running after the wait is stopped, so it holds no file in the
                // temp folder.
                if (!p.HasExited)
                {
                    p.Kill();
                }
                p.Close();
                // Deleted whether or not a manifest was read, so no extracted content is left for
                // the next package.
                Directory.Delete(GlobalInfo.wirelessTempFolder, true);
            }
            return packageType;
        }

        /// <summary>
        /// This function can be used to move features.ini to Wireless folder
        /// since features.ini does not get updated from the VSM web page. TM
        /// will have to update it for the user.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private bool MoveFeaturesFile(string filePath)
        {
            // The match is case-sensitive and may fall anywhere in the path, so "Features.ini" is
            // not diverted.
            if (filePath.IndexOf("features.ini") >= 0)
            {
                int platform = GlobalInfo.GetPlatformID();
                string newPath =
                GlobalInfo.FileTransferFolder[platform] + @"\Wireless\" + Path.GetFileName(filePath);
                // Copying with overwrite and then deleting replaces any existing file in the
                // Wireless folder, where File.Move would throw instead.
                File.Copy(filePath, newPath, true);
                File.Delete(filePath);
                // True tells OnFileReceived the file has left the inbox and must not be added to
                // the history.
                return true;
            }
            return false;
        }

        /// <summary>
        /// save file to output folder
        /// </summary>
        /// <param name="filePath"></param>
        private void SaveFile(string filePath)
        {
            // Only the file name is kept, and the overwrite flag replaces an earlier copy with the
            // same name.
            string newName = string.Format(@"{0}\{1}", GlobalInfo.mailboxTempFolder,
                                            Path.GetFileName(filePath));
            File.Copy(filePath, newName, true);
        }

        /// <summary>
        /// get file size from a given file path
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private string GetFileSize(string filePath)
        {
            FileInfo fileInfo = new FileInfo(filePath);
            float size = fileInfo.Length;
            string result = string.Empty;
            // Thresholds are strict, so any file up to 1024 bytes shows "1 KB". KB uses integer
            // division, so 1536 bytes gives "1 KB". MB and GB keep one decimal, so 5,242,880 bytes
            // gives "5.0 MB".
            if (fileInfo.Length > GlobalInfo.GIGABYTE)
            {
                result = string.Format("{0:F1} GB", size / GlobalInfo.GIGABYTE);
            }
            else if (fileInfo.Length > GlobalInfo.MEGABYTE)
            {
                result = string.Format("{0:F1} MB", size / GlobalInfo.MEGABYTE);
            }
            else if (fileInfo.Length > GlobalInfo.KILOBYTE)
            {
                result = string.Format("{0} KB", fileInfo.Length / GlobalInfo.KILOBYTE);
            }
            else
            {
                result = "1 KB";
            }
            return result;
        }

        /// <summary>
        /// This function creates the Reporter Service
        /// </summary>
        private ReporterService CreateReporterService()
        {
            log.Write(MessageHeader.TEST, "CreateReporterService()");
            // The reporter publishes to the monitoring exchange rather than the transfer exchange,
            // and it only calls back on connection errors.
            ReporterService reporter = ReporterServiceFactory.Create(
            GlobalInfo.appConfig.BrokerHostName,
            GlobalInfo.appConfig.BrokerUsername,
            GlobalInfo.appConfig.BrokerPassword,
            GlobalInfo.appConfig.BrokerHostPort,
            GlobalInfo.appConfig.BrokerVirtualHost,
            GlobalInfo.appConfig.MonitoringExchange,
            GlobalInfo.appConfig.DeviceID,
            GlobalInfo.appConfig.MaxConnectionAttempts,
            GlobalInfo.appConfig.ReconnectDelay,
            OnReporterConnectionError);
            return (reporter);
        }

        /// <summary>
        /// This function creates the FileSender Service
        /// </summary>
        private FileSenderService CreateFileSenderService()
        {
            log.Write(MessageHeader.TEST, "CreateFileSenderService()");
            // The part size passed here is the same configured value the part statuses carry. The
            // completion, part, connect, disconnect and error callbacks are bound to this
            // instance's handlers.
            FileSenderService fileSender = FileSenderServiceFactory.Create(
            GlobalInfo.appConfig.BrokerHostName,
            GlobalInfo.appConfig.BrokerUsername,
            GlobalInfo.appConfig.BrokerPassword,
            GlobalInfo.appConfig.BrokerHostPort,
            GlobalInfo.appConfig.BrokerVirtualHost,
            GlobalInfo.appConfig.ExchangeName,
            GlobalInfo.appConfig.DeviceID,
            GlobalInfo.appConfig.FilePartSize,
            GlobalInfo.mailboxTempFolder,
            GlobalInfo.appConfig.MaxConnectionAttempts,
            GlobalInfo.appConfig.ReconnectDelay,
            OnFileSent,
            OnPartSent,
            OnSenderConnect,
            OnSenderDisconnect,
            OnSenderConnectionError);
            return (fileSender);
        }

        /// <summary>
        /// This function Creats the FileListener Service
        /// </summary>
        private FileListenerService CreateFileListenerService()
        {
            log.Write(MessageHeader.TEST, "CreateFileListenerService()");
            // Unlike the sender, the listener takes the message check interval and an extra
            // callback for configuration updates.
            FileListenerService fileListener = FileListenerServiceFactory.Create(
            GlobalInfo.appConfig.BrokerHostName,
            GlobalInfo.appConfig.BrokerUsername,
            GlobalInfo.appConfig.BrokerPassword,
            GlobalInfo.appConfig.BrokerHostPort,
            GlobalInfo.appConfig.BrokerVirtualHost,
            GlobalInfo.appConfig.ExchangeName,
            GlobalInfo.appConfig.DeviceID,
            GlobalInfo.mailboxTempFolder,
            GlobalInfo.appConfig.MessageCheckInterval,
            GlobalInfo.appConfig.MaxConnectionAttempts,
            GlobalInfo.appConfig.ReconnectDelay,
            OnFileReceived,
            OnPartReceived,
            OnListenerConnect,
            OnListenerDisconnect,
            OnListenerConnectionError,
            OnConfigReceived);
            return (fileListener);
        }

        public void InitializeDFT()
        {
            // Both checks are needed: initiated blocks a restart after a finished initialization,
            // and transferThread blocks one while an initialization is still running.
            if ((initiated == false) && (transferThread == null))
            {
                transferThread = new Thread(InitializeDFTThread);
                transferThread.Name = "InitializeDFTThread";
                // A background thread does not keep the process alive at exit.
                transferThread.IsBackground = true;
                transferThread.Start();
            }
        }

        private void InitializeDFTThread()
        {
            //start reporting service
            log.Write(MessageHeader.TEST, "InitializeDFTThread - Enter");
            log.Write(MessageHeader.TEST, "InitializeDFTThread() - BrokerHostName: " + GlobalInfo.appConfig.BrokerHostName.ToString());
            log.Write(MessageHeader.TEST, "InitializeDFTThread() - BrokerUsername: " + GlobalInfo.appConfig.BrokerUsername.ToString());
            // The password is masked so it never reaches the log.
            log.Write(MessageHeader.TEST, "InitializeDFTThread() - BrokerPassword: ********");
            log.Write(MessageHeader.TEST, "InitializeDFTThread() - BrokerHostPort: " + GlobalInfo.appConfig.BrokerHostPort.ToString());
            log.Write(MessageHeader.TEST, "InitializeDFTThread() - BrokerVirtualHost: " + GlobalInfo.appConfig.BrokerVirtualHost.ToString());
            log.Write(MessageHeader.TEST, "InitializeDFTThread() - ExchangeName: " + GlobalInfo.appConfig.ExchangeName.ToString());
            log.Write(MessageHeader.TEST, "InitializeDFTThread() - DeviceID: " + GlobalInfo.appConfig.DeviceID.ToString());
            log.Write(MessageHeader.TEST, "InitializeDFTThread() - mailboxTempFolder: " + GlobalInfo.mailboxTempFolder.ToString());
            log.Write(MessageHeader.TEST, "InitializeDFTThread() - MessageCheckInterval: " + GlobalInfo.appConfig.MessageCheckInterval.ToString());
            log.Write(MessageHeader.TEST, "InitializeDFTThread() - MaxConnectionAttempts: " + GlobalInfo.appConfig.MaxConnectionAttempts.ToString());
            log.Write(MessageHeader.TEST, "InitializeDFTThread() - ReconnectDelay: " + GlobalInfo.appConfig.ReconnectDelay.ToString());

            //create and start file reporting service
            log.Write(MessageHeader.STATUS, "create file reporting service");
            // Services still present, because StopTransfer has not run, are reused rather than
            // rebuilt.
            if (reporter == null)
            {
                reporter = CreateReporterService();
            }

            log.Write(MessageHeader.STATUS, "start file reporting service"); 
            // Started before the other two because their callbacks report through it.
            reporter.StartReporting();

            //create and start sender service
            log.Write(MessageHeader.STATUS, "create file sender service"); 
            if (fileSender == null)
            {
                fileSender = CreateFileSenderService();
            }
            log.Write(MessageHeader.TEST, "CreateFileSenderService() complete");

            log.Write(MessageHeader.STATUS, "create file listener service"); 
            //create and start listern service
            if (fileListener == null)
            {
                fileListener = CreateFileListenerService();
            }
            log.Write(MessageHeader.TEST, "CreateFileListenerService() complete");

            //start listenerIS
            log.Write(MessageHeader.STATUS, "start listening service");
            fileListener.StartListening();
            log.Write(MessageHeader.TEST, "fileListener.StartListening() complete");

            //start sender
            log.Write(MessageHeader.STATUS, "start sender service"); 
            fileSender.StartSending();
            log.Write(MessageHeader.TEST, "fileSender.StartSending() complete");

            // Set before the two calls below, which both return early while it is false.
            initiated = true;
           
            //resume sending all files in activeOutBox
            log.Write(MessageHeader.TEST, "InitializeDFTThread - resume transfer");
            // CheckOutbox moves new files into the same active folder, so running it first would
            // make this resume pass send those files a second time.
            ResumeTransfer();

            // send all files in the outbox
            log.Write(MessageHeader.TEST, "InitializeDFTThread - check outbox");
            CheckOutbox();

            // Cleared when the thread finishes, so a later InitializeDFT after StopTransfer can
            // start a new thread.
            transferThread = null;
            log.Write(MessageHeader.TEST, "InitializeDFTThread - Exit");
        }

        /// <summary>
        /// This starts sending the file again in active box.
        /// This can be used to resume sending files after network disconnected
        /// </summary>
        public void ResumeTransfer()
        {
            if ((fileSender == null) || !initiated)
            {
                log.Write(MessageHeader.ERROR, "File service is not initiate, file transfer cannot continue");
                return;
            }
            // Every file still in the active outbox is treated as interrupted and handed to
            // ResumeSend with the configured destinations.
            string[] fileList = Directory.GetFiles(activeOutDirectory);
            foreach(string filePath in fileList){
                log.Write(MessageHeader.STATUS, "Resume sending, name [" + Path.GetFileName(filePath) + "]");
                log.Write(MessageHeader.STATUS, "Resume sending, size [" + GetFileSize(filePath) + "]");
                fileSender.ResumeSend(filePath, GlobalInfo.appConfig.Destinations);
            }
        }

        /// <summary>
        /// This function stops DFT communication with the server
        /// The file sender service is set to NULL so next time InitializeDFT 
        /// will re-create it.
        /// </summary>
        public void StopTransfer()
        {
            log.Write(MessageHeader.STATUS, "Stop file sender service");
            if (fileSender != null)
            {
                // Each service is stopped and then dropped, so the next InitializeDFTThread builds
                // fresh ones from the current configuration.
                fileSender.StopSending();
                fileSender = null;
            }

            log.Write(MessageHeader.STATUS, "Stop file listener service");
            if (fileListener != null)
            {
                fileListener.StopListening();
                fileListener = null;
            }

            log.Write(MessageHeader.STATUS, "Stop file reporter service");
            if (reporter != null)
            {
                reporter.StopReporting();
                reporter = null;
            }

            // From here on ResumeTransfer and CheckOutbox do nothing until InitializeDFT runs
            // again.
            initiated = false;
        }

        /// <summary>
        /// This function will restart the client if the connection is disconnected.
        /// </summary>
        public void ResetTransfer()
        {
            // Restarts only the services that exist. It creates none and leaves initiated
            // unchanged, so after StopTransfer it does nothing.
            if (fileSender != null)
            {
                log.Write(MessageHeader.STATUS, "Restart file sender service");
                fileSender.StartSending();
            }

            if (fileListener != null)
            {
                log.Write(MessageHeader.STATUS, "Restart file listener service");
                fileListener.StartListening();
            }

            if (reporter != null)
            {
                log.Write(MessageHeader.STATUS, "Restart reporter service");
                reporter.StartReporting();
            }
        }

        /// <summary>
        /// This function moves the files in outbox to the active outbox and sends them.
        /// </summary>
        public void CheckOutbox()
        {
            // The lock serialises concurrent calls, so two callers can't move and queue the same
            // outbox file.
            lock (this)
            {
                if ((fileSender == null) || !initiated)
                {
                    log.Write(MessageHeader.ERROR, "File service is not initiated, file transfer cannot continue");
                    return;
                }
                string[] fileList = Directory.GetFiles(outDirectory);

                foreach (string filePath in fileList)
                {
                    log.Write(MessageHeader.STATUS, "Sending file, name [" + Path.GetFileName(filePath) + "]");
                    log.Write(MessageHeader.STATUS, "Sending file, size [" + GetFileSize(filePath) + "]");
                    
                    //pull out one file at a time and move it to active outbox
                    string movedFile = Path.Combine(activeOutDirectory, Path.GetFileName(filePath));
                    try
                    {
                        // File.Move throws if the target exists, so a same-named file already in
                        // the active outbox is deleted first.
                        if (File.Exists(movedFile))
                        {
                            File.Delete(movedFile);
                        }

                        File.Move(filePath, movedFile);
                    }
                    catch (IOException e)
                    {
                        log.Write(MessageHeader.ERROR, e.Message);
                        log.Write(MessageHeader.ERROR, "file path [" + Path.GetFileName(filePath) + "]");
                        // A file that fails to move is not queued; it stays in the outbox and is
                        // tried again on the next call.
                        continue;
                    }
                    // Files are queued from the active outbox, where OnFileSent later deletes them
                    // and where ResumeTransfer finds them after a restart.
                    fileSender.QueueFileForSend(movedFile, GlobalInfo.appConfig.Destinations);
                    
                }

            }
        }

        /// <summary>
        /// This function hides the process from user
        /// </summary>
        [DllImport("coredll.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    }

}
