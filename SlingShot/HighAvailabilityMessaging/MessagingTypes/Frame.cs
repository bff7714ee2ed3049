/*
 * Base of all frames, carrying the Type tag that derived constructors set; left unset, it reads
 * FrameType.Unknown.
 */
using System;

namespace SlingShot.HighAvailabilityMessaging.MessagingTypes
{
    [Serializable]
    public class Frame
    {
        public FrameType Type;

        public override string ToString()
        {
            return "Frame Base Class!";
        }
    }
}
