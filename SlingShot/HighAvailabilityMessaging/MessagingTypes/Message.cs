/*
 * Envelope pairing a frame with a routing hint, either a destination name or an immediate flag.
 * Each constructor sets at most one of them, so a message never carries both.
 */
namespace SlingShot.HighAvailabilityMessaging.MessagingTypes
{
    public class Message
    {
        private readonly Frame frame;
        private readonly string destination;
        private readonly bool immediate;

        public Message(Frame frame)
        {
            this.frame = frame;
            // Null is already the field's default, and here it means that no destination was
            // given.
            destination = null;
        }

        public Message(Frame frame, string destination)
        {
            this.frame = frame;
            this.destination = destination;
        }

        /// <summary>
        /// Leaves destination null, so ToString prints an empty destination for these messages.
        /// </summary>
        public Message(Frame frame, bool immediate)
        {
            this.frame = frame;
            this.immediate = immediate;
        }

        public Frame Frame
        {
            get { return frame; }
        }

        public string Destination
        {
            get { return destination; }
        }

        public bool Immediate
        {
            get { return immediate; }
        }

        public override string ToString()
        {
            // Immediate is not part of the log text.
            return string.Format("Frame: {0}, Destination: {1}", frame, destination);
        }
    }
}
