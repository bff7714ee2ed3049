/*
 * Carries configuration settings as string key and value pairs. The dictionary passed in is stored
 * by reference, so changes made by either holder are shared.
 */
using System.Collections.Generic;

namespace SlingShot.HighAvailabilityMessaging.MessagingTypes
{
    [System.Serializable]
    public class FrameConfig : Frame
    {
        private Dictionary<string, string> config;

        public FrameConfig()
        {
        }

        public FrameConfig(Dictionary<string, string> config)
        {
            Type = FrameType.Config;
            this.config = config;
        }

        public override string ToString()
        {
            return string.Format("Frame.Type: {0}, Config: {1}", Type.ToString(), Config);
        }

        /// <summary>
        /// The setter allows the whole settings map to be replaced after construction, including
        /// with null.
        /// </summary>
        public Dictionary<string, string> Config
        {
            get { return config; }
            set { config = value; }
        }
    }
}
