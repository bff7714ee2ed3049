using System;

namespace SlingShot.HighAvailabilityMessaging.Services.Monitor
{
    public class DeviceConnectionInfo
    {
        private string m_deviceName;


        /// <summary>
        /// This class's initial value is DateTime.MinValue;
        /// </summary>
        private DateTime m_lastUpdatedTime;


        /// <summary>
        /// gets device name
        /// </summary>
        public string DeviceName
        {
            get { return m_deviceName; }
            internal set { m_deviceName = value; }
        }

        /// <summary>
        /// gets device's last notification time at central
        /// </summary>
        public DateTime LastUpdatedTime
        {
            get { return m_lastUpdatedTime; }
            internal set { m_lastUpdatedTime = value; }
        }

    }
}
