/*
 * Liveness signal with no payload; its constructor sets the type, and its log text is just that
 * type.
 */
using System;

namespace SlingShot.HighAvailabilityMessaging.MessagingTypes
{
    [Serializable]
    public class FrameHeartBeatStatus : Frame
    {
        public FrameHeartBeatStatus()
        {
            Type = FrameType.HeartBeatStatus;
        }

        public override string ToString()
        {
            return string.Format("FrameType: {0}", Type.ToString());
        }
    }
}
