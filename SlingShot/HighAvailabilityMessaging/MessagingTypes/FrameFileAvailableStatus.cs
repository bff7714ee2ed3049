/*
 * Notice that a file is ready, naming its technical key, file name, path and the device it is
 * meant for. Every field is fixed once the constructor has run, since all setters are private.
 */
namespace SlingShot.HighAvailabilityMessaging.MessagingTypes
{
    [System.Serializable]
    public class FrameFileAvailableStatus : Frame
    {
        public FrameFileAvailableStatus()
        {
        }

        public FrameFileAvailableStatus(long technicalKey, string fileName, string filePath, string destinationDevice)
        {
            Type = FrameType.FileAvailable;
            TechnicalKey = technicalKey;
            FileName = fileName;
            FilePath = filePath;
            DestinationDevice = destinationDevice;
        }

        public long TechnicalKey { get; private set; }
        public string FileName { get; private set; }
        public string FilePath { get; private set; }
        public string DestinationDevice { get; private set; }
    }
}
