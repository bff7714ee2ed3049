/*
 * Puts one facade over a file listener and a file sender. Start and stop are applied to both
 * parts, while every send, resume and configuration request is logged and passed unchanged to the
 * sender. In both StartTransferring and StopTransferring the sender is handled first and the
 * listener second. If the first call throws, the second is never made; the exception is logged and
 * rethrown. This class does no checking of paths, destination lists or configuration itself.
 */
using System;
using System.Collections.Generic;
using log4net;

namespace SlingShot.HighAvailabilityMessaging.Services
{
    public class FileTransferService
    {
        private static readonly ILog LOG =
               LogManager.GetLogger("FileTransferService");

        private FileListenerService fileListener;

        private FileSenderService fileSender;

        public FileTransferService(FileListenerService fileListener, FileSenderService fileSender)
        {
            FunctionLogger.Log(LOG, "FileTransferService.ctor", fileListener, fileSender);
            SetRequiredMembers(fileListener, fileSender);   
        }

        public FileListenerService FileListener
        {
            get { return fileListener; }
        }

        public FileSenderService FileSender
        {
            get { return fileSender; }
        }

        private void SetRequiredMembers(FileListenerService fileListener, FileSenderService fileSender)
        {
            this.fileListener = fileListener;
            this.fileSender = fileSender;
        }

        /// <summary>
        /// If StartSending throws, the listener is never started, and the exception still reaches
        /// the caller.
        /// </summary>
        public void StartTransferring()
        {
            FunctionLogger.Log(LOG, "FileTransferService.StartTransfering");

            try
            {
                fileSender.StartSending();
                fileListener.StartListening();
            }
            catch (Exception e)
            {
                LOG.Error("An unhandled exception occured while begining to transfer", e);
                throw;
            }
        }

        /// <summary>
        /// If StopSending throws, StopListening is skipped and the listener keeps running.
        /// </summary>
        public void StopTransferring()
        {
            FunctionLogger.Log(LOG, "FileTransferService.StopTransferring");
            
            try
            {
                fileSender.StopSending();
                fileListener.StopListening();
            }
            catch (Exception e)
            {
                LOG.Error("An unhandled exception occured while stopping the listener and receiver", e);
                throw;
            }
        }

        /// <summary>
        /// No destinations are given, so the sender's own default applies.
        /// </summary>
        public void SendFile(string filePath)
        {
            FunctionLogger.Log(LOG, "FileTransferService.SendFile", filePath);

            fileSender.QueueFileForSend(filePath);
        }

        /// <summary>
        /// The destination list goes to the sender exactly as given; an empty or null list is not
        /// checked here.
        /// </summary>
        public void SendFile(string filePath, List<string> destinations)
        {
            FunctionLogger.Log(LOG, "FileTransferService.SendFile", filePath, destinations);

            fileSender.QueueFileForSend(filePath, destinations);
        }

        /// <summary>
        /// fileName is passed on with the path; how the sender uses it is decided there.
        /// </summary>
        public void SendFile(string filePath, List<string> destinations, string fileName)
        {
            FunctionLogger.Log(LOG, "FileTransferService.SendFile", filePath, destinations, fileName);
            fileSender.QueueFileForSend(filePath, destinations, fileName);
        }

        /// <summary>
        /// The resume overloads mirror the SendFile overloads but call the sender's ResumeSend.
        /// </summary>
        public void ResumeSend(string filePath)
        {
            FunctionLogger.Log(LOG, "FileTransferService.ResumeSend", filePath);

            fileSender.ResumeSend(filePath);
        }

        public void ResumeSend(string filePath, List<string> destinations)
        {
            FunctionLogger.Log(LOG, "FileTransferService.ResumeSend", filePath, destinations);

            fileSender.ResumeSend(filePath, destinations);
        }

        public void ResumeSend(string filePath, List<string> destinations, string fileName)
        {
            FunctionLogger.Log(LOG, "FileTransferService.ResumeSend", filePath, destinations, fileName);

            fileSender.ResumeSend(filePath, destinations, fileName);
        }

        /// <summary>
        /// The dictionary is handed over as is, not copied; later changes by the caller may be seen
        /// by the sender.
        /// </summary>
        public void SendConfig(Dictionary<string, string> config)
        {
            FunctionLogger.Log(LOG, "FileTransferService.SendConfig", config);
            fileSender.SendConfig(config);
        }

        public void SendConfig(Dictionary<string,string> config, List<string> destinations)
        {
            FunctionLogger.Log(LOG, "FileTransferService.SendConfig", config);
            fileSender.SendConfig(config, destinations);
        }
    }
}
