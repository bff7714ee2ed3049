/*
 * Exposes typed getters over a string key/value settings map. Each getter looks its key up through
 * GetConfigValue, which turns a missing key into a ConfigKeyNotFound that names the key. Nothing
 * is cached: every property reads whatever dictionary is held at that moment, so a map swapped in
 * by UpdateConfig takes effect on the next access. Numeric settings are parsed on every read, so a
 * bad value fails where it is used, not at construction.
 */
using System;
using System.Collections.Generic;

namespace SlingShot.HighAvailabilityMessaging.Utilities
{
    /// <summary>
    /// Thrown by GetConfigValue in place of KeyNotFoundException, so callers see which required key
    /// is absent.
    /// </summary>
    public class ConfigKeyNotFound : Exception
    {
        public ConfigKeyNotFound() { }
        public ConfigKeyNotFound(string message)
            : base(message) { }
    }

    public class ConfigParser
    {
        /// <summary>
        /// Holds the caller's dictionary itself, not a copy, so later edits the caller makes to it
        /// are seen here.
        /// </summary>
        Dictionary<string, string> config;

        public ConfigParser(Dictionary<string, string> config)
        {
            UpdateConfig(config);
        }

        public string DropBoxDirectory
        {
            get
            {
                return GetConfigValue("DropBoxDir");
            }
        }

        public string ExchangeName
        {
            get
            {
                return GetConfigValue("ExchangeName");
            }
        }

        public string DeviceName
        {
            get
            {
                return GetConfigValue("DeviceName");
            }
        }

        public string BrokerHostName
        {
            get
            {
                return GetConfigValue("BrokerHostName");
            }
        }

        public int BrokerHostPort
        {
            get
            {
                // Convert.ToInt32 returns 0 for a null value and throws FormatException or
                // OverflowException for text that is not a 32-bit integer. For example, "5672"
                // gives 5672 and "abc" throws.
                return Convert.ToInt32(GetConfigValue("BrokerHostPort"));
            }
        }

        public string BrokerUsername
        {
            get
            {
                return GetConfigValue("BrokerUsername");
            }
        }

        public string BrokerPassword
        {
            get
            {
                return GetConfigValue("BrokerPassword");
            }
        }

        public int FilePartSize
        {
            get
            {
                return Convert.ToInt32(GetConfigValue("FilePartSize"));
            }
        }

        public List<string> Destinations
        {
            get
            {
                string destinations = GetConfigValue("Destinations");
                // Splits on commas only, without trimming or dropping empty entries: "a,b" gives
                // ["a","b"], "a, b" gives ["a"," b"], and an empty value gives a list holding one
                // empty string.
                return new List<string>(destinations.Split(','));
            }
        }

        public int MaxConnectionAttempts
        {
            get
            {
                return Convert.ToInt32(GetConfigValue("MaxConnectionAttempts"));
            }
        }

        public int ReconnectDelay
        {
            get
            {
                return Convert.ToInt32(GetConfigValue("ReconnectDelay"));
            }
        }

        public string MonitoringExchange
        {
            get
            {
                return GetConfigValue("MonitoringExchange");
            }
        }

        public int MessageCheckInterval
        {
            get
            {
                try
                {
                    return Convert.ToInt32(GetConfigValue("MessageCheckInterval"));
                }
                catch (ConfigKeyNotFound)
                {
                    // Only a missing key falls back to 0; a value that is present but not numeric
                    // still throws FormatException.
                    return 0;
                }
            }
        }

        public void UpdateConfig(Dictionary<string, string> newConfig)
        {
            // Replaces the whole map. A null map makes every later lookup throw
            // NullReferenceException instead of ConfigKeyNotFound.
            config = newConfig;
        }

        public string GetConfigValue(string keyName)
        {
            try
            {
                // A null keyName makes the indexer throw ArgumentNullException, which the catch
                // below does not turn into ConfigKeyNotFound.
                return config[keyName];
            }
            catch (KeyNotFoundException)
            {
                const string errorFormat = "Missing a required config key. [Name: {0}]";
                throw new ConfigKeyNotFound(String.Format(errorFormat, keyName));
            }
        }
    }
}
