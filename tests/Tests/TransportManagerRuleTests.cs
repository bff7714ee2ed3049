/*
 * Runs parts of the transport manager in this process: config parsing and saving, WirelessDNS
 * defaults, the custom message byte layout, string and manifest helpers, transfer history, and
 * private FileTransfer methods. The constructor builds a TransportManagerRun layout without
 * starting it and makes its folder the current directory. Relative names such as
 * "c:\temp\Wireless\settings.xml" then resolve to files inside that folder. The current directory
 * is process-wide, so sharing the TransportManager collection keeps these tests from running in
 * parallel with the transfer tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using CompactFrameworkTransportManager;
using CompactFrameworkTransportManager.RabbitMQClient;
using GalviVia;
using MessageQueueCustomMessage;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The rules the transport manager's jobs rest on, run in this process with its working folder
    /// as the current folder, where each Windows path is one literal name.
    /// </summary>
    [Collection("TransportManager")]
    public class TransportManagerRuleTests : IDisposable
    {
        const string Wireless = TransportManagerRun.Wireless;
        /// <summary>
        /// Current folder before the switch; Dispose restores it.
        /// </summary>
        private readonly string previous = Directory.GetCurrentDirectory();
        /// <summary>
        /// Registration port 1 and no device id, so the layout writes no settings.xml.
        /// </summary>
        private readonly TransportManagerRun layout = new TransportManagerRun(1);

        public TransportManagerRuleTests()
        {
            Directory.SetCurrentDirectory(layout.Folder);
            // Built after the folder switch, so it works on the layout's WirelessDNS.xml.
            new WirelessDNS();
        }

        public void Dispose()
        {
            // A KeyValueFile saves itself to its (relative) file when collected: let those made
            // here write in this folder, not in the one the tests started in.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Directory.SetCurrentDirectory(previous);
        }

        /// <summary>
        /// Invokes a non-public instance method of FileTransfer on the shared
        /// FileTransfer.ThisTransfer by name and casts the result. An unknown name makes GetMethod
        /// return null and the call throw; exceptions from the method arrive wrapped in
        /// TargetInvocationException.
        /// </summary>
        static T Call<T>(string method, params object[] arguments)
        {
            return (T)typeof(FileTransfer).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(FileTransfer.ThisTransfer, arguments);
        }

        [Fact]
        public void ConfigIsLoadedFromBothFilesAndSavedSplit()
        {
            // An add element of another kind, before appSettings, is passed over.
            string config = File.ReadAllText(Wireless + "TransportManager.exe.config")
                .Replace("<add key=\"MessageCheckInterval\" value=\"1000\" />", "<add key=\"device-id\" value=\"OLD\" />")
                .Replace("<appSettings>", "<system.diagnostics><trace><listeners><add name=\"console\" /></listeners></trace></system.diagnostics><appSettings>");
            File.WriteAllText(Wireless + "TransportManager.exe.config", config);
            File.WriteAllText(Wireless + "settings.xml", "<settings><device-id>NEW</device-id></settings>");

            ConfigParser.Create();
            Assert.Equal("NEW", GlobalInfo.appConfig.DeviceID);
            Assert.Equal("", GlobalInfo.appConfig.RegistrationID);
            Assert.Equal(0, GlobalInfo.appConfig.MessageCheckInterval);
            Assert.Equal(new List<string> { layout.Central }, GlobalInfo.appConfig.Destinations);
            Assert.Equal("localhost", GlobalInfo.appConfig.BrokerHostName);
            // After loading, the device-id entry must be gone from the exe config; it belongs only
            // in settings.xml.
            Assert.DoesNotContain("device-id", File.ReadAllText(Wireless + "TransportManager.exe.config"));
            Assert.Throws<ConfigKeyNotFound>(() => GlobalInfo.appConfig.GetConfigValue("Missing"));

            // Setting RegistrationID saves settings.xml at once, keeping device-id beside it and
            // writing nothing to the exe config.
            GlobalInfo.appConfig.RegistrationID = "R1";
            string settings = File.ReadAllText(Wireless + "settings.xml");
            Assert.Contains("<device-id>NEW</device-id>", settings);
            Assert.Contains("<registration-id>R1</registration-id>", settings);
            Assert.DoesNotContain("registration-id", File.ReadAllText(Wireless + "TransportManager.exe.config"));

            // An update sent over the broker changes only keys the file already has.
            ConfigParser.UpdateAppConfig(new Dictionary<string, string> { { "ReconnectDelay", "42" }, { "Unknown", "1" } });
            string updated = File.ReadAllText(Wireless + "TransportManager.exe.config");
            Assert.Contains("key=\"ReconnectDelay\" value=\"42\"", updated);
            Assert.DoesNotContain("Unknown", updated);
        }

        [Fact]
        public void WirelessDnsWritesItsDefaultsWhenTheFileIsMissing()
        {
            File.Delete(Wireless + "WirelessDNS.xml");
            new WirelessDNS();
            Assert.True(File.Exists(Wireless + "WirelessDNS.xml"));
            // The site list is indexed by the siteIndex enum or directly; index 2 is the
            // registration entry, the same slot the layout points at its port.
            Assert.Equal("p00006.fieldhub.example", WirelessDNS.siteList[(int)WirelessDNS.siteIndex.WIRELESS_DURABLE_FILE_TRANSFER].address);
            Assert.Equal("http://p00003.fieldhub.example", WirelessDNS.siteList[2].address);
            Assert.Equal("WIRELESS_GOOGLE_HOME", WirelessDNS.siteList[8].name);
        }

        [Fact]
        public void CustomMessageHoldsTheNumberThenTheText()
        {
            CustomMessage message = new CustomMessage();
            message.MessageNumber = 0xDA0D;
            message.Message = "AB";
            message.Serialize();
            byte[] bytes = ((System.MessagingCE.Message)message).MessageBytes;
            // The serialized buffer is always 1024 bytes; the number sits in the first four bytes,
            // low byte first (0xDA0D gives 0D DA 00 00), followed by the ASCII text and a zero.
            Assert.Equal(1024, bytes.Length);
            Assert.Equal(new byte[] { 0x0D, 0xDA, 0, 0, 0x41, 0x42, 0 }, new ArraySegment<byte>(bytes, 0, 7));

            CustomMessage received = new CustomMessage();
            received.MessageBytes = bytes;
            received.DeSerialize();
            Assert.Equal(0xDA0Du, received.MessageNumber);
            // The text read back keeps the buffer's trailing zeros, hence TrimEnd.
            Assert.Equal("AB", received.Message.TrimEnd('\0'));
        }

        [Fact]
        public void RegistrationRepliesAndManifestsAreParsed()
        {
            // With true, empty pieces are dropped: "key\r\nD1\r\n\r\npw\r\n" gives three items.
            // With false they are kept, so "key\r\n\r\npw" gives key, "", pw.
            Assert.Equal(new[] { "key", "D1", "pw" }, CompactFrameworkHelperFunctions.CF_HelperFunctions.CF_SplitString("key\r\nD1\r\n\r\npw\r\n", "\r\n", true));
            Assert.Equal(new[] { "key", "", "pw" }, CompactFrameworkHelperFunctions.CF_HelperFunctions.CF_SplitString("key\r\n\r\npw", "\r\n", false));
            File.WriteAllText("manifest.txt", "PackageType=Prescription\nVersion=3\n");
            PeltaDex.Core.ProgramServices.KeyValueFile manifest = new PeltaDex.Core.ProgramServices.KeyValueFile("manifest.txt");
            Assert.Equal("Prescription", manifest.GetString("PackageType", "unknown"));
            Assert.Equal(3, manifest.GetInt("Version", 0));
            Assert.Equal("unknown", manifest.GetString("Missing", "unknown"));
            Assert.True(manifest.SaveAs("manifest-copy.txt"));
            Assert.Contains("PackageType=Prescription", File.ReadAllText("manifest-copy.txt"));
        }

        [Fact]
        public void HistoryKeepsTheNewestTwentyFiveFirst()
        {
            ConfigParser.Create();
            TransferHistoryXML.InitTxRecvHistoryFile();
            // Twenty-six adds against a limit of 25, newest first: f26 down to f2 stay and f1 is
            // dropped.
            for (int i = 1; i <= 26; i++)
                TransferHistoryXML.AddFileToList("f" + i + ".zip", "date", "1", "type", "upload");
            TransferHistoryXML.SaveTxRecvHistoryFile();
            string history = File.ReadAllText(Wireless + "fileTransferHistory.xml");
            Assert.Equal(25, history.Split(new[] { "<file>" }, StringSplitOptions.None).Length - 1);
            Assert.True(history.IndexOf("f26.zip") < history.IndexOf("f25.zip"));
            Assert.Contains("f2.zip", history);
            Assert.DoesNotContain("f1.zip", history);

            // An empty field is written as an empty element, and the entries after it read back.
            TransferHistoryXML.AddFileToList("plain", "date", "1", "", "download");
            TransferHistoryXML.SaveTxRecvHistoryFile();
            TransferHistoryXML.AddFileToList("unsaved.zip", "date", "1", "type", "upload");
            // GetFileList reads the saved file, so the unsaved entry is absent. Adding "plain"
            // pushed f2 out, leaving plain, f26 … f3, so index 24 is f3.
            TransferedFile[] read = new TransferHistoryXML().GetFileList();
            Assert.Equal("", read[0].fileType);
            Assert.Equal("download", read[0].transferDirection);
            Assert.Equal("f26.zip", read[1].fileName);
            Assert.Equal("f3.zip", read[24].fileName);
        }

        [Fact]
        public void FileSizesPackagesAndTheFeaturesFile()
        {
            ConfigParser.Create();
            // Sizes under 1 MB show whole KB, so 1536 gives "1 KB"; 5 × 1048576 gives "5.0 MB"
            // with the current culture's decimal separator.
            foreach (var size in new[] { Tuple.Create(1024, "1 KB"), Tuple.Create(1536, "1 KB"), Tuple.Create(4096, "4 KB"), Tuple.Create(5 * 1048576, "5.0 MB") })
            {
                File.WriteAllBytes("sized.bin", new byte[size.Item1]);
                Assert.Equal(size.Item2.Replace(".", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator), Call<string>("GetFileSize", "sized.bin"));
            }

            foreach (var manifest in new[] { Tuple.Create(true, "Prescription"), Tuple.Create(false, "") })
            {
                // The reader of an earlier manifest writes it back when collected, under Mono as a
                // literal file here; collecting now leaves it to the utility, which removes it first.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                File.Delete("package.zip");
                using (ZipArchive zip = ZipFile.Open("package.zip", ZipArchiveMode.Create))
                {
                    if (manifest.Item1)
                        using (StreamWriter writer = new StreamWriter(zip.CreateEntry("manifest.txt").Open()))
                            writer.Write("PackageType=Prescription\n");
                    zip.CreateEntry("data.txt");
                }
                Assert.Equal(manifest.Item2, Call<string>("GetPackageType", "package.zip"));
                // After reading a manifest, the utility's temporary folder must be removed again.
                Assert.False(Directory.Exists(GlobalInfo.wirelessTempFolder));
            }
            // A file that is not a zip has no package type, so the result is "".
            Assert.Equal("", Call<string>("GetPackageType", "notes.txt"));

            string inbox = Path.Combine(GlobalInfo.mailboxInboxFolder, "features.ini");
            File.WriteAllText(inbox, "feature=2");
            Assert.True(Call<bool>("MoveFeaturesFile", inbox));
            Assert.False(File.Exists(inbox));
            Assert.Equal("feature=2", File.ReadAllText(Wireless + "features.ini"));
            // Only the exact name features.ini is moved; a name that differs only in case returns
            // false.
            Assert.False(Call<bool>("MoveFeaturesFile", Path.Combine(GlobalInfo.mailboxInboxFolder, "Features.ini")));
        }
    }
}
