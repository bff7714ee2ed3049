/*
 * Keeps the most recent file transfers newest first in one static array shared by all instances,
 * and mirrors it to an XML history file. The first InitTxRecvHistoryFile call constructs the
 * single instance, which either reads the existing file into the array or writes an empty file and
 * creates the array. AddFileToList changes only the array, so SaveTxRecvHistoryFile must be called
 * afterwards to persist it. The array must already exist before AddFileToList runs, which takes
 * either construction or a save first.
 */
namespace CompactFrameworkTransportManager {
    using System.IO;
    using System.Xml;
    using System.Text;
    using GalviVia;

    /// <summary>
    /// One history entry; every field holds the text written to and read from the XML file.
    /// </summary>
    class TransferedFile {
        public string fileName;
        public string date;
        public string fileSize;
        public string fileType;
        public string transferDirection;
    }

    class TransferHistoryXML {

        /// <summary>
        /// The single instance handed out by InitTxRecvHistoryFile.
        /// </summary>
        private static TransferHistoryXML txRcvHistoryFile = null;
        private static TransferedFile[] fileList = null;
        /// <summary>
        /// Capacity of the list; once it is full, adding an entry drops the oldest one.
        /// </summary>
        private static int maxFiles = 25;
       

        public TransferHistoryXML() {
            // A missing file is created empty straight away, so later reads find well-formed XML.
            if (File.Exists(GlobalInfo.fileTransferHistoryXmlFile)) {
                ReadXMLFileList();
            } else {
                SaveTxRecvHistoryFile();
            }
        }

        public static TransferHistoryXML InitTxRecvHistoryFile() {
            if (txRcvHistoryFile == null) {
                txRcvHistoryFile = new TransferHistoryXML();
            }
            return txRcvHistoryFile;
        }


        /// <summary>
        /// Rewrites the whole file in Unicode on every call, writing entries from index 0 up to the
        /// first null slot, so the file order matches the array order with the newest first.
        /// </summary>
        public static void SaveTxRecvHistoryFile() {
            if (fileList == null) {
                fileList = new TransferedFile[maxFiles];
            }

            XmlTextWriter writer = new XmlTextWriter(new StreamWriter(GlobalInfo.fileTransferHistoryXmlFile, false, Encoding.Unicode));
            try {
                writer.Formatting = Formatting.Indented;
                writer.WriteStartElement("fileTransferHistory");

                if (fileList != null && fileList.Length > 0) {
                    for (int i = 0; i < fileList.Length && fileList[i] != null; i++) {

                        writer.WriteStartElement("file");
                        writer.WriteElementString("name", fileList[i].fileName);
                        writer.WriteElementString("date", fileList[i].date);
                        writer.WriteElementString("fileSize", fileList[i].fileSize);
                        writer.WriteElementString("fileType", fileList[i].fileType);
                        writer.WriteElementString("transferDirection", fileList[i].transferDirection);
                        writer.WriteEndElement();
                    }
                }

                writer.WriteEndElement();
                writer.Flush();
            } finally {
                // Closed even when a write fails, so the file is not left locked for later saves.
                writer.Close();
            }
        }



        /// <summary>
        /// Keeps the list newest first by finding the first empty slot i, copying entries down by
        /// one from the end, then overwriting slot 0. With three entries, i is 3: a new object is
        /// made at index 3, entries 2, 1 and 0 move to 3, 2 and 1, and the new data goes into 0.
        /// With all 25 slots full, i is 25: nothing is created, entries 23 down to 0 move down, and
        /// the old entry at 24 is overwritten.
        /// </summary>
        public static void AddFileToList(string _fileName, string _date, string _fileSize, string _fileType, string _transferDirection) {

            //find array of null, add to end, else add to beginning of array shifting rest down
            int i = 0;
            for (; i < fileList.Length; i++) {
                if (fileList[i] == null) {
                    break;
                }
            }

            for (int j = (i - 1); j >= 0; j--) {
                // A new object is needed only for the first empty slot; every other target already
                // holds an object whose fields are overwritten.
                if (j == (i - 1) && i < maxFiles) {
                    fileList[j + 1] = new TransferedFile();
                }
                // Copying starts below the last slot, since the entry there has nowhere to move.
                if (j < (maxFiles - 1)) {
                    fileList[j + 1].fileName = fileList[j].fileName;
                    fileList[j + 1].date = fileList[j].date;
                    fileList[j + 1].fileSize = fileList[j].fileSize;
                    fileList[j + 1].fileType = fileList[j].fileType;
                    fileList[j + 1].transferDirection = fileList[j].transferDirection;
                }
            }


            // This is true only for an empty list, where the shifting loop never ran.
            if (fileList[0] == null) {
                fileList[0] = new TransferedFile();
            }

            fileList[0].fileName = _fileName;
            fileList[0].date = _date;
            fileList[0].fileSize = _fileSize;
            fileList[0].fileType = _fileType;
            fileList[0].transferDirection = _transferDirection;
        }



        /// <summary>
        /// Returns the shared array itself, trailing null slots included, so callers see later
        /// changes and should stop reading at the first null.
        /// </summary>
        public TransferedFile[] GetFileList() {
            return fileList;
        }

        private void ReadXMLFileList() {
            XmlTextReader reader = null;
            if (fileList == null) {
                fileList = new TransferedFile[maxFiles];
            }
            try {
                reader = new XmlTextReader(GlobalInfo.fileTransferHistoryXmlFile);
                reader.XmlResolver = null;
            } catch (FileNotFoundException) {
                reader = null;
                return;  //file was never created, do nothing
            }


            try {
                // MoveToContent throws on contents that are not XML, such as an empty file, and
                // the list is then left as it is.
                reader.MoveToContent();
            } catch {
                reader.Close();
                reader = null;
                return; //archive file does not contain valid xml contents. exit.
            }

            int vipFileIndex = -1;
            try {
                while (reader.Read()) {
                    System.Xml.XmlNodeType nType = reader.NodeType;
                    if (nType == System.Xml.XmlNodeType.Element) {
                        if (reader.Name == "file") {
                            vipFileIndex++; //increment the index of the file attributes
                            fileList[vipFileIndex] = new TransferedFile();
                        }
                        if (reader.Name == "name") {
                            fileList[vipFileIndex].fileName = ReadNodeValue(reader, reader.Name);
                        }
                        else if (reader.Name == "date") {
                            fileList[vipFileIndex].date = ReadNodeValue(reader, reader.Name);
                        }
                        else if (reader.Name == "fileSize") {
                            fileList[vipFileIndex].fileSize = ReadNodeValue(reader, reader.Name);
                        }
                        else if (reader.Name == "fileType") {
                            fileList[vipFileIndex].fileType = ReadNodeValue(reader, reader.Name);
                        }
                        else if (reader.Name == "transferDirection") {
                            fileList[vipFileIndex].transferDirection = ReadNodeValue(reader, reader.Name);
                        }
                    }
                }
            } catch (XmlException) {
                // A file cut short or broken after the root keeps the entries read before the
                // fault; the next save writes the list out whole again.
            }

            //Close the reader.
            reader.Close();
            reader = null;
        }

        /// <summary>
        /// Reads forward from a start tag to its matching end tag and returns the last text seen:
        /// for &lt;date&gt;x&lt;/date&gt; it returns "x". Any other node type in between, such as a
        /// comment, sets the result to null until more text follows. An empty element, such as the
        /// &lt;fileType /&gt; written for an empty field, has no end tag and gives an empty string.
        /// </summary>
        private string ReadNodeValue(XmlTextReader reader, string tag) {
            string inValue = string.Empty;
            if (reader.IsEmptyElement)
                return inValue;
            while (reader.Read()) {
                switch (reader.NodeType) {
                    case System.Xml.XmlNodeType.Text:
                        inValue = reader.Value;
                        break;
                    case System.Xml.XmlNodeType.EndElement:
                        if (tag == reader.Name)
                            return inValue;
                        break;
                    default:
                        inValue = null;
                        break;
                }
            }
            return inValue;
        }

    }
}
