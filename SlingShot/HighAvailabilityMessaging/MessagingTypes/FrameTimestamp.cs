/*
 * Frame stamped with the local clock time at construction; the public setter lets that time be
 * replaced afterwards.
 */
using System;

namespace SlingShot.HighAvailabilityMessaging.MessagingTypes
{
    [Serializable]
    public class FrameTimestamp : Frame
    {
        public FrameTimestamp()
        {
            TimeStamp = DateTime.Now;
            Type = FrameType.TimeStamp;
        }

        public override string ToString()
        {
            return string.Format("Frame.Timestamp: {0}", TimeStamp);
        }

        public DateTime TimeStamp { get; set; }
    }
}
