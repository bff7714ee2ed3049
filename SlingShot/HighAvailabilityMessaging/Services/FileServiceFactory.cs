/*
 * Builds a FileTransferService from a listener and a sender that already exist, and logs the call.
 * No broker setup happens here; both parts must be created and configured beforehand.
 */
using log4net;

namespace SlingShot.HighAvailabilityMessaging.Services
{
    public static class FileServiceFactory
    {
        private static readonly ILog LOG =
               LogManager.GetLogger("FileTransferService");

        public static FileTransferService Create(FileListenerService fileListener, FileSenderService fileSender)
        {
            FunctionLogger.Log(LOG, "FileTransferService.Create", fileListener, fileSender);

            return new FileTransferService(fileListener, fileSender);
        }

    }
}
