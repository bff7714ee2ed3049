/*
 * Tags each kind of frame. Unknown is value 0, the default for any frame whose constructor never
 * sets Type.
 */
namespace SlingShot.HighAvailabilityMessaging.MessagingTypes
{
    public enum FrameType
    {
        Unknown,
        TimeStamp,
        Echo,
        FileAvailable,
        FileSent,
        FilePart,
        FileStatus,
        FileSentStatus,
        FileReceivedStatus,
        FileSentCompletedStatus,
        FileReceivedCompletedStatus,
        HeartBeatStatus,
        Config
    }
}
