/*
 * Keeps a table of named wireless service addresses, each with a status, stored as XML in a
 * Wireless subfolder of the platform's file transfer folder. Building an instance first writes the
 * built-in defaults to that file if it is missing. It then always loads the table from the file,
 * so any edits made to the file win over the defaults. Entries land in a static array shared by
 * all instances, and each later read overwrites its slots in place.
 */
using System;
using System.IO;
using System.Xml;
using System.Windows.Forms;
using GalviVia;

namespace CompactFrameworkTransportManager
{
    class WirelessDNS
    {
        /// <summary>
        /// Defines a list of site IndexID
        /// </summary>
        public enum siteIndex
        {
            /// <summary>
            /// Values count from 0 in the same order as siteName, siteAddress and siteStatus. A
            /// value cast to int therefore indexes those arrays, and also siteList once that list
            /// has been read from a file written by CreateXMLFile.
            /// </summary>
            WIRELESS_VPN_SERVER = 0,
            WIRELESS_REMOTE_SERVICE,
            WIRELESS_FILE_TRANSFER,
            WIRELESS_SYSTEM_STATUS,
            WIRELESS_ICMP_STATUS,
            WIRELESS_ZEDX_HOME,
            WIRELESS_SMARTFARM_HOME,
            WIRELESS_SITE_INFO,
            WIRELESS_GOOGLE_HOME,
            WIRELESS_DURABLE_FILE_TRANSFER,
        };

        public string wirelessDNSXMLpath;

        /// <summary>
        /// Static, so every instance shares one table; it is allocated with siteCount slots on
        /// first use and never resized.
        /// </summary>
        public static WirelessDNSName[] siteList;

        /// <summary>
        /// siteName, siteAddress and siteStatus are parallel: entry i of each one makes up the i-th
        /// site element that CreateXMLFile writes.
        /// </summary>
        public string[] siteName = { "WIRELESS_VPN_SERVER",
                                      "WIRELESS_REMOTE_SERVICE",
                                      "WIRELESS_FILE_TRANSFER",
                                      "WIRELESS_SYSTEM_STATUS",
                                      "WIRELESS_ICMP_STATUS",
                                      "WIRELESS_ZEDX_HOME",
                                      "WIRELESS_SMARTFARM_HOME",
                                      "WIRELESS_SITE_INFO",
                                      "WIRELESS_GOOGLE_HOME",
                                      "WIRELESS_DURABLE_FILE_TRANSFER"
                                    };
        /// <summary>
        /// Define a list of web sites being used.
        /// 
        /// Notes: for p00001 address, it should always be pointing to "http://p00001.fieldhub.example" and it can never be changed.
        /// This way, we can get the status of the wireless connection even we can not get the remote status from the web.
        /// </summary>
        public string[] siteAddress = { "http://p00001.fieldhub.example",
                                      "http://p00002.fieldhub.example",
                                      "http://p00003.fieldhub.example",
                                      "http://p00004.fieldhub.example",
                                      "http://p00005.fieldhub.example",
                                      "http://p00011.fieldhub.example",
                                      "http://p00011.fieldhub.example",
                                      "http://p00004.fieldhub.example/default.aspx?deviceID=",
                                      "www.google.com",
                                      "p00006.fieldhub.example"
                                    };
        /// <summary>
        /// Default status per site; these values only reach the table through the file written when
        /// none exists.
        /// </summary>
        public string[] siteStatus = { "T","T","T","T","T","T","T","T","T","T"};

        /// <summary>
        /// site count
        /// </summary>
        public int siteCount = 10;

        /// <summary>
        /// Constructor
        /// </summary>
        public WirelessDNS()
        {
            // try to find wirelessDNS.xml file, if it does not exist, then create it.
            
            int platform = GlobalInfo.GetPlatformID();

            // The platform ID picks the base folder; this path is fixed here and used by both the
            // create and the read step.
            wirelessDNSXMLpath = GlobalInfo.FileTransferFolder[platform] +
                                 @"\Wireless\WirelessDNS.xml";


            if (File.Exists(wirelessDNSXMLpath))
            {
                ReadXMLFile();
            }
            else
            {
                // A missing file is written from the defaults and then read back, so in both
                // branches siteList is filled from file content.
                CreateXMLFile();
                ReadXMLFile();
            }
        }

        /// <summary>
        /// Create WirelessDNS.xml file
        /// </summary>
        private void CreateXMLFile()
        {
            XmlTextWriter wirelessDNSxml;
            if (siteList == null)
                siteList = new WirelessDNSName[siteCount];

            // Opening with append set to false truncates any existing file, so the defaults
            // replace its whole content.
            wirelessDNSxml = new XmlTextWriter(new StreamWriter(wirelessDNSXMLpath, false));

            wirelessDNSxml.Formatting = Formatting.Indented;
            wirelessDNSxml.WriteStartElement("WirelessDNSNames");

            for (int i = 0; i < siteCount; i++)
            {
                wirelessDNSxml.WriteStartElement("site");
                wirelessDNSxml.WriteElementString("name", siteName[i]);
                wirelessDNSxml.WriteElementString("address", siteAddress[i]);
                wirelessDNSxml.WriteElementString("status", siteStatus[i]);
                wirelessDNSxml.WriteEndElement();
            }

            wirelessDNSxml.WriteEndElement();
            // The writer is flushed and closed so the file is complete and released before the
            // constructor opens it again for reading.
            wirelessDNSxml.Flush();
            wirelessDNSxml.Close();
        }

        /// <summary>
        /// Read WirelessDNS.xml file
        /// </summary>
        private void ReadXMLFile()
        {
            XmlTextReader reader = null;
            XmlNodeType nodeType;
            
            // Starts at -1 so the first site element moves it to slot 0; each following name,
            // address or status element fills the most recent site.
            int siteID = -1;
            //if the wirelessDNSsiteList is null, create WirelessDNS.xml first.
            if (siteList == null)
                siteList = new WirelessDNSName[siteCount];

            reader = new XmlTextReader(wirelessDNSXMLpath);
            // A null resolver keeps the reader from fetching any external resource the file refers
            // to.
            reader.XmlResolver = null;

            try
            {
                // MoveToContent skips the declaration and whitespace to reach the root. If it
                // throws on content it can't parse, the reader is closed and the table is left as
                // it was, which is all null slots on a first read.
                reader.MoveToContent();
            }
            catch (System.Exception)
            {
                reader.Close();
                reader = null;
                return;
            }

            // The reader is closed even when content that is not well-formed stops the read.
            try
            {
                while (reader.Read())
                {
                    nodeType = reader.NodeType;

                    if (nodeType == XmlNodeType.Element)
                    {
                        if (reader.Name == "site")
                        {
                            siteID++;
                            // A fresh entry replaces whatever the slot held, so a reread refills the
                            // shared table in document order.
                            siteList[siteID] = new WirelessDNSName();
                        }

                        if (reader.Name == "name")
                        {
                            // ReadNodeValue reads through the element's end tag, so the outer loop
                            // resumes after that element.
                            siteList[siteID].name = ReadNodeValue(reader, reader.Name);
                        }
                        else if (reader.Name == "address")
                        {
                            siteList[siteID].address = ReadNodeValue(reader, reader.Name);
                        }
                        else if (reader.Name == "status")
                        {
                            siteList[siteID].status = ReadNodeValue(reader, reader.Name);
                        }
                    }
                }
            }
            finally
            {
                reader.Close();
            }
            reader = null;
        }

        private string ReadNodeValue(XmlTextReader reader, string tag)
        {
            // Text nodes set the result, and any other node type resets it to null. The end tag
            // with the same name returns what is held, so <address>x</address> gives "x". If the
            // input ends first, the last held value is returned.
            string retVal = string.Empty;

            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Text:
                        retVal = reader.Value; break;
                    case XmlNodeType.EndElement:
                        if (tag == reader.Name)
                            return retVal;
                        break;
                    default:
                        retVal = null; break;
                }
            }
            return retVal;
        }

        
    }
    /// <summary>
    /// data structure
    /// </summary>
    class WirelessDNSName {
        /// <summary>
        /// Each field stays null when its child element is absent from the site element.
        /// </summary>
        public string name;
        public string address;
        public string status;
    }

}
