/*
 * Wraps another frame so it can be sent back, and logs its own type followed by the wrapped
 * frame's text.
 */
using System;

namespace SlingShot.HighAvailabilityMessaging.MessagingTypes
{
    [Serializable]
    public class FrameEcho : Frame
    {
        public FrameEcho()
        {
        }

        public FrameEcho(Frame echoedFrame)
        {
            Type = FrameType.Echo;
            // Stores the reference it is given, so later changes to that frame show through the
            // echo.
            EchoedFrame = echoedFrame;
        }

        public override string ToString()
        {
            return string.Format("FrameType: {0}, EchoedFrame: {1}", Type.ToString(),
                EchoedFrame.ToString());
        }

        public Frame EchoedFrame { get; private set; }
    }
}
