/*
 * Holds the transport settings in one in-memory dictionary built from two XML files. The first
 * source is the "add" entries of the application config file. The second is the device-id and
 * registration-id elements of a separate settings file, which win over config entries with the
 * same key. Constructing the parser registers it as GlobalInfo.appConfig, loads both files and
 * writes them straight back, so the IDs end up only in the settings file and every other key only
 * in appSettings. Typed properties read through GetConfigValue, and some of them turn a missing
 * key into a default; writes go through SetConfigValue, which saves both files at once.
 */
namespace CompactFrameworkTransportManager.RabbitMQClient
{
    using System;
    using System.IO;
    using System.Xml;
    using System.Collections.Generic;
    using PeltaDex.Core.ProgramServices;
    using System.Reflection;
    using GalviVia;

    public class ConfigParser
    {
        /// <summary>
        /// This is the single source for every property read and for SaveConfig; the files are read
        /// again only when a new parser is constructed.
        /// </summary>
        private Dictionary<string, string> configStore;

        /// <summary>
        /// Builds a parser only for its side effects: the constructor stores the instance in
        /// GlobalInfo.appConfig, which is how other code reaches it.
        /// </summary>
        public static void Create()
        {
            new ConfigParser();
        }

        private TMLog log = TMLog.Logger;
        public ConfigParser()
        {
            // The instance is registered before loading, so GlobalInfo.appConfig is set even when
            // loading logs an error and the store is left partly filled.
            GlobalInfo.appConfig = this;
            configStore = LoadConfig();
            // Saving right after loading moves any IDs found in the application config file into
            // the settings file and rebuilds appSettings from the merged store.
            SaveConfig();
        }

        public string ExchangeName
        {
            get { return GetConfigValue("ExchangeName"); }
        }

        public string BrokerHostName
        {
            get
            {
                // The host comes from the WirelessDNS site list rather than from the stored keys,
                // so no config entry changes it.
                return WirelessDNS.siteList[(int) WirelessDNS.siteIndex.WIRELESS_DURABLE_FILE_TRANSFER].address;
            }
        }

        public int BrokerHostPort
        {
            // A missing key throws ConfigKeyNotFound, and a value that is present but not numeric
            // throws from Convert.ToInt32; the same holds for the other integer properties that
            // have no fallback.
            get { return Convert.ToInt32(GetConfigValue("BrokerHostPort")); }
        }

        public string BrokerUsername
        {
            get { return GetConfigValue("BrokerUsername"); }
        }

        public string BrokerPassword
        {
            get { return GetConfigValue("BrokerPassword"); }
        }

        public int FilePartSize
        {
            get { return Convert.ToInt32(GetConfigValue("FilePartSize")); }
        }

        public List<string> Destinations
        {
            get
            {
                string dest = GetConfigValue("Destinations");
                // The value is split on commas with no trimming and no removal of empty parts: "a,
                // b" gives "a" and " b", and an empty value gives a list with one empty string.
                return new List<string>(dest.Split(','));
            }
        }

        public int MaxConnectionAttempts
        {
            get { return Convert.ToInt32(GetConfigValue("MaxConnectionAttempts")); }
        }

        public int ReconnectDelay
        {
            get { return Convert.ToInt32(GetConfigValue("ReconnectDelay")); }
        }

        public string MonitoringExchange
        {
            get { return GetConfigValue("MonitoringExchange"); }
        }

        public int MessageCheckInterval
        {
            get
            {
                try
                {
                    // Only a missing key falls back to zero; a value that is present but not a
                    // number still throws from Convert.ToInt32.
                    return Convert.ToInt32(GetConfigValue("MessageCheckInterval"));
                }
                catch (ConfigKeyNotFound)
                {
                    return 0; // Return zero and TM will determine this number based on the amount of bytes
                }
            }
        }

        public string BrokerVirtualHost
        {
            get
            {
                try
                {
                    return GetConfigValue("BrokerVirtualHost");
                }
                catch (ConfigKeyNotFound)
                {
                    return "/"; // Attempt to default to using the root virtual host with it's not specified.
                }
            }
        }

        public string DebugMode
        {
            get
            {
                try
                {
                    return GetConfigValue("DebugMode");
                }
                catch (ConfigKeyNotFound)
                {
                    return "false";
                }

            }
        }

        public string DeviceID
        {
            get
            {
                try
                {
                    // A device with no stored ID reads as an empty string instead of throwing.
                    return GetConfigValue("device-id");
                }
                catch (ConfigKeyNotFound)
                {
                    return "";
                }
            }
            set
            {
                // Setting an ID saves at once, rewriting both the application config file and the
                // settings file.
                SetConfigValue("device-id", value);
            }
        }

        public string RegistrationID
        {
            get
            {
                try
                {
                    return GetConfigValue("registration-id");
                }
                catch (ConfigKeyNotFound)
                {
                    return "";
                }
            }
            set
            {
                SetConfigValue("registration-id", value);
            }

        }

        public string StatusFilePollInterval
        {
            get
            {
                try
                {
                    return GetConfigValue("StatusFilePollInterval");
                }
                catch(ConfigKeyNotFound)
                {
                    // The value is returned as text, like the stored setting, so the caller does
                    // the conversion.
                    return "300000"; //Default to once per 5 minutes = 300000ms
                }
            }
        }

        // Reads the main configuration file and also from the settings file (not committed to SVN) and returns
        // the combined keyset.
        private Dictionary<string, string> LoadConfig()
        {
            // Any exception below is logged and the entries read so far are returned. A missing
            // settings file still leaves every appSettings key loaded, but a failure in the first
            // file means the settings file is never read.
            Dictionary<string, string> config = new Dictionary<string, string>();
            XmlTextReader reader = null;
            try
            {
                // log4net takes its own configuration from the same file, so logging is set up
                // before anything later in this method can be logged.
                log4net.Config.XmlConfigurator.Configure(new FileInfo(GlobalInfo.appConfigFile));
                
                // First Open the Transport Manager File to read the Settings
                reader = new XmlTextReader(GlobalInfo.appConfigFile);
                // A null XmlResolver stops the reader from resolving external resources such as
                // DTDs while reading.
                reader.XmlResolver = null;
                while (reader.Read())
                {
                    // Every element named "add" with a key anywhere in the file is taken, not only
                    // those inside appSettings; when a key repeats, the last value read wins. An
                    // "add" of another kind, or an end tag, holds no key and is passed over.
                    if (reader.Name == "add" && reader.GetAttribute("key") != null)
                    {
                        if (config.ContainsKey(reader.GetAttribute("key")))
                        {
                            config[reader.GetAttribute("key")] = reader.GetAttribute("value");
                        }
                        else
                        {
                            config.Add(reader.GetAttribute("key"), reader.GetAttribute("value"));
                        }
                    }
                }
                reader.Close();

                // Then Open the Settings File to read the Device & Registration IDs.  
                //  TM will overwrite the TM config file when it receives that information, so it needs to be stored in a 
                //      seperate file that won't get committed to TFS or it would get erasesd.  
                reader = new XmlTextReader(GlobalInfo.settingsXmlFile);
                reader.XmlResolver = null;
                // This remembers the most recent start tag so the next text node can be matched to
                // it: for <device-id>abc</device-id> the element sets lastNode and the text "abc"
                // is stored under "device-id".
                string lastNode = "";
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        lastNode = reader.Name;
                    }
                    else if (reader.NodeType == XmlNodeType.Text)
                    {
                        if (lastNode == "device-id" || lastNode == "registration-id")
                        {
                            // These entries overwrite same-named keys read from the application
                            // config file, so the settings file takes priority.
                            if (config.ContainsKey(lastNode))
                            {
                                config[lastNode] = reader.Value;
                            }
                            else
                            {
                                config.Add(lastNode, reader.Value);
                            }
                        }
                    }
                }
                reader.Close();
            }
            catch (System.Exception e)
            {
                log.Write(MessageHeader.ERROR, e.Message);
            }
            finally
            {
                // Closes whichever file was being read when an exception stopped the read.
                if (reader != null) reader.Close();
            }
            return config;
        }

        // This function splits the device & registration IDs into a seperate xml file that is wiped out everytime a patch is receieved
        // this keeps those IDs from being stomped out when binaries get updated.
        private void SaveConfig()
        {
            try
            {
                // The whole application config file is loaded, so sections other than appSettings
                // survive when it is saved back.
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(GlobalInfo.appConfigFile);
                XmlNode root = doc.DocumentElement;
                XmlNode configNode = null;
                // Only direct children of the root are searched and the first appSettings found is
                // used; one is created and appended if none exists.
                foreach (XmlNode cNode in root.ChildNodes)
                {
                    if (cNode.Name == "appSettings")
                    {
                        configNode = cNode;
                        break;
                    }
                }
                if (configNode == null)
                {
                    configNode = doc.CreateElement("appSettings");
                    root.AppendChild(configNode);
                }

                // Clearing the section and rebuilding it from configStore makes appSettings match
                // the store exactly, with no stale or duplicated add entries.
                configNode.RemoveAll();
                // ****************************************************
                // To keep the Device & Registration IDs from being wiped out (because of patching), 
                //  store them in a seperate xml file
                Dictionary<string, string> settings_processed = new Dictionary<string, string>();
                foreach (var entry in configStore)
                {
                    // The two ID keys are held back from appSettings and collected for the
                    // settings file instead.
                    if (entry.Key == "device-id" || entry.Key == "registration-id")
                    {
                        settings_processed.Add(entry.Key, entry.Value);
                    }
                    else
                    {
                        XmlNode node = doc.CreateElement("add");
                        XmlAttribute key = doc.CreateAttribute("key");
                        XmlAttribute value = doc.CreateAttribute("value");
                        key.Value = entry.Key;
                        value.Value = entry.Value;
                        node.Attributes.Append(key);
                        node.Attributes.Append(value);
                        configNode.AppendChild(node);
                    }
                }

                doc.Save(GlobalInfo.appConfigFile);
                // Just DELETE it and rewrite it each time since the amount of info in it will be so small
                if (File.Exists(GlobalInfo.settingsXmlFile))
                {
                    File.Delete(GlobalInfo.settingsXmlFile);
                }
                // The settings file is written in ASCII as a <settings> root holding one element
                // per ID, which is the shape LoadConfig reads back.
                XmlTextWriter writer = new XmlTextWriter(GlobalInfo.settingsXmlFile, System.Text.Encoding.ASCII);
                writer.Formatting = Formatting.Indented;
                writer.WriteStartElement("settings");
                foreach (var entry in settings_processed)
                {
                    writer.WriteStartElement(entry.Key);
                    writer.WriteString(entry.Value);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                writer.Flush();
                writer.Close();
                // ****************************************************
  
            }
            catch (System.Exception e)
            {
                log.Write(MessageHeader.ERROR, e.ToString());
            }
        }


        /// <summary>
        /// Any lookup failure, including a null key, is rethrown as ConfigKeyNotFound with the key
        /// name in the message, so callers need to catch only that one type.
        /// </summary>
        public string GetConfigValue(string keyName)
        {
            try
            {
                return configStore[keyName];
            }
            catch
            {
                throw new ConfigKeyNotFound(String.Format("Missing a required config key. [Name: {0}]", keyName));
            }
        }

        /// <summary>
        /// The key is added or replaced and then both files are saved, so every call costs a full
        /// rewrite of the application config file and the settings file.
        /// </summary>
        public void SetConfigValue(string keyName, string value)
        {
            if (configStore.ContainsKey(keyName))
            {
                configStore[keyName] = value;
            }
            else
            {
                configStore.Add(keyName, value);
            }
            SaveConfig();
        }

        /// <summary>
        /// Edits the application config file directly and leaves every parser's in-memory store
        /// unchanged. Only add elements whose key is already in the file get a new value, and keys
        /// that exist only in the dictionary are not added. A later SetConfigValue on an existing
        /// parser rebuilds appSettings from that parser's own store.
        /// </summary>
        public static void UpdateAppConfig(Dictionary<string, string> config)
        {
            XmlDocument xdoc = new XmlDocument();
            xdoc.XmlResolver = null;
            xdoc.Load(GlobalInfo.appConfigFile);

            XmlNodeList nlist = xdoc.GetElementsByTagName("appSettings");
            foreach (XmlNode cNode in nlist)
            {
                foreach (XmlNode innerNode in cNode.ChildNodes)
                {
                    // Requiring the exact XmlElement type skips comments and whitespace nodes
                    // inside appSettings.
                    if (innerNode.GetType() == typeof(XmlElement))
                    {
                        XmlElement element = innerNode as XmlElement;
                        if (config.ContainsKey(element.GetAttribute("key")))
                        {
                            element.SetAttribute("value", config[element.GetAttribute("key")]);
                        }
                    }
                }
            }
            xdoc.Save(GlobalInfo.appConfigFile);
        }      
    }
}
