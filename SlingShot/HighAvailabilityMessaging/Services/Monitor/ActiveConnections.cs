using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using log4net;
using SlingShot.HighAvailabilityMessaging.MessagingTypes;
namespace SlingShot.HighAvailabilityMessaging.Services.Monitor
{
    /// <summary>
    /// Tracks known devices by name, with the time each was last seen. Lookups and insertions are
    /// made under a lock on the dictionary. Timestamp refreshes also lock the single entry being
    /// changed.
    /// </summary>
    public class ActiveConnections
    {
        private Dictionary<string, DeviceConnectionInfo> m_ActiveConnections;

        public ActiveConnections()
        {
            m_ActiveConnections = new Dictionary<string, DeviceConnectionInfo>();
        }

        /// <summary>
        /// Registers a device the first time its name appears, stamped with the current time. A
        /// known device is left untouched, so its timestamp is not refreshed. A null or empty name
        /// is ignored.
        /// </summary>
        internal void CheckConnectionStatus(string deviceName)
        {
            if (string.IsNullOrEmpty(deviceName))
                return;

            DeviceConnectionInfo deviceInfo = null;
            lock (m_ActiveConnections)
            {
                if (!m_ActiveConnections.TryGetValue(deviceName, out deviceInfo))
                {
                    deviceInfo = new DeviceConnectionInfo();
                    deviceInfo.DeviceName = deviceName;
                    deviceInfo.LastUpdatedTime = DateTime.Now;

                    m_ActiveConnections[deviceName] = deviceInfo;
                }
            }
        }

        /// <summary>
        /// Only the presence of a heartbeat status matters; its content is never read. An unknown
        /// device gets a new entry stamped now. A known device has LastUpdatedTime reset to now.
        /// </summary>
        public void UpdateStatus(FrameHeartBeatStatus status, string deviceName)
        {
            if (status == null || string.IsNullOrEmpty(deviceName))
                return;

            DeviceConnectionInfo deviceInfo = null;
            lock (m_ActiveConnections)
            {
                if (!m_ActiveConnections.TryGetValue(deviceName, out deviceInfo))
                {
                    deviceInfo = new DeviceConnectionInfo();
                    deviceInfo.DeviceName = deviceName;
                    deviceInfo.LastUpdatedTime = DateTime.Now;

                    m_ActiveConnections[deviceName] = deviceInfo;
                }
                else
                {
                    // The entry is shared with callers of GetConnections, so its own lock is
                    // taken as well.
                    lock (deviceInfo)
                    {
                        deviceInfo.LastUpdatedTime = DateTime.Now;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the stored entries themselves, not copies, so later timestamp updates show up
        /// through the returned array. An empty dictionary gives a zero-length array.
        /// </summary>
        public DeviceConnectionInfo[] GetConnections()
        {
            // The array is sized again under the lock, as a device may have been added meanwhile.
            DeviceConnectionInfo[] activeConnections = new DeviceConnectionInfo[m_ActiveConnections.Count];
            if (m_ActiveConnections.Count > 0)
            {
                int index = 0;
                lock (m_ActiveConnections)
                {
                    activeConnections = new DeviceConnectionInfo[m_ActiveConnections.Count];
                    index = 0;
                    foreach (DeviceConnectionInfo connectionInfo in m_ActiveConnections.Values)
                    {
                        activeConnections[index] = connectionInfo;
                        index++;
                    }
                }
            }
            return activeConnections;
        }
    }
}
