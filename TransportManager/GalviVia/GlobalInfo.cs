/*
 * Shared constants and static paths for the transport manager. GetPlatformID finds the platform by
 * checking for each platform's program file, and its index picks the matching entry from the
 * parallel folder, process and drive arrays. The mailbox, package and wireless folders, and the
 * config, settings and history file paths, are all built from the chosen transfer folder when the
 * type is initialised. The running ConfigParser and a debug flag are also kept here.
 */
namespace GalviVia {
    using CompactFrameworkTransportManager.RabbitMQClient;
    using System.IO;
    using System;
    using PeltaDex.Core.ProgramServices;

    class GlobalInfo {
        public const string WP_TRANSPORT_MANAGER = "TransportManager";
        public const string WP_PACKAGE_MANAGER = "PackageManager";
        public const string WP_REGISTRATION_MANAGER = "RegistrationManager";

        #region
        public const UInt32 WM_ETHERNET_FREE_FCA_TM = 0xAD00;
        public const UInt32 WM_ETHERNET_USED_FCA_TM = 0xAD01;
        public const UInt32 WM_TRANSFER_NOW_FCA_TM = 0xAD09;
        public const UInt32 WM_REGISTER_NOW_FCA_TM = 0xAD0A;
        public const UInt32 WM_REG_STATUS_FCA_TM = 0xAD0C;
        public const UInt32 WM_RECEIVE_INBOX_TM_PM = 0xDE02; //PACKAGE MANAGER
        public const UInt32 WM_CREATE_STATUS_TEXT_TM_FCA = 0xDA01;
        public const UInt32 WM_RECEIVE_INBOX_TM_FCA = 0xDA02;
        public const UInt32 WM_REGISTER_COMPLETE_TM_FCA = 0xDA0B;
        public const UInt32 WM_REGISTER_FAILED_TM_FCA = 0xDA1B;
        public const UInt32 WM_TRANSFER_IN_PROGRESS_TM_FCA = 0xDA1C;
        public const UInt32 WM_TRANSFER_COMPLETE_TM_FCA = 0xDA0C;
        public const UInt32 WM_MACHINE_IS_REGISTERED_TM_FCA = 0xDA0D;
        public const UInt32 WM_UPLOAD_COMPLETED_TM_FCA = 0xDA0E;
        public const UInt32 WM_UPLOAD_FAILED_TM_FCA = 0xDA0F;
        public const UInt32 WM_DOWNLOAD_FAILED_TM_FCA = 0xDA10;
        public const UInt32 WM_STATUS_NEEDDISKSPACE_PM_FCA = 0xEA10;
        public const UInt32 WM_STATUS_PACKAGEERROR_PM_FCA = 0xEA11;
        public const UInt32 WM_STATUS_ERROR_PM_FCA = 0xEAFF;
        public const UInt32 WM_STATUS_VRAPACKAGEREADY_PM_FCA = 0xEA01;
        public const UInt32 WM_STATUS_INSTALLPACKAGEREADY_PM_FCA = 0xEA02;
        public const UInt32 WM_STATUS_SHUTDOWN_FCA_ALL = 0xAF00;
        public const Int32 MAX_QUE_MSGS = 10;
        public const Int32 MAX_QUE_BUFFER_SIZE = 1024;
        #endregion


        public const Int32 MS_PER_SECOND = 1000;
        public const Int32 MS_PER_MINUTE = 60 * MS_PER_SECOND;
        public const Int32 ONE_HOUR = 3600000;
        public const Int32 ONE_SECOND = 1000;
        public const Int32 HALF_SECOND = 500;
        /// <summary>
        /// 1024 * 1024 * 1024 = 1073741824, which still fits in Int32; the next larger multiple of
        /// 1024 would not.
        /// </summary>
        public const Int32 GIGABYTE = 1024 * 1024 * 1024;
        public const Int32 MEGABYTE = 1024 * 1024;
        public const Int32 KILOBYTE = 1024;
        public const Int32 WEAK_SIGNAL = -120;  // (-120 dB to -60 dB --> Little Or No Signal, Poor Signal)--BAD
        public const Int32 MIN_SIGNAL = -110;    // (-110 dB to -100 dB --> Much Signal, Good Signal) = OK
        public const Int32 MAX_SIGNAL = -30;    // (-50 dB to -30 dB --> Strong Signal, Excellent Signal) = GOOD

        public const Int32 BAD_SIGNAL = -130;  // For initialization formatting, or bad signal indication.


        public const string PM_READQUE_NAME = "TmFcToPmQueue";
        public const string TM_READQUE_NAME = "PmFcToTmQueue";
        public const string FC_READQUE_NAME = "TmPmToFcQueue";

        /// <summary>
        /// The values index the platform arrays below, and NONE is 3, the fourth entry, used when
        /// no platform program is found.
        /// </summary>
        public enum PLATFORMID {
            VIPER_PRO = 0, //OFFICIAL
            ENVIZIO_PRO = 1, //OFFICIAL
            CRUIZER = 2, //OFFICIAL
            NONE = 3, //THIS NEEDS TO BE THE LAST ENUMERATION, NULL
        }

        /// <summary>
        /// File transfer updates sent to the console; numbers of the console range that no other
        /// message uses.
        /// </summary>
        public enum fastPkg : uint {
            MSG_UPDATE_DFT_STATUS = 0xDA03,
            MSG_UPDATE_DFT_IN_OUT_FOLDERS = 0xDA04,
            MSG_UPDATE_DFT_IN_OUT_STATUS = 0xDA05,
            MSG_UPDATE_DFT_SENDER_STATUS = 0xDA06,
            MSG_UPDATE_DFT_RECEIVER_STATUS = 0xDA07,
        }

        public enum TRANSFER_DIRECTION {
            UPLOAD = 0, //SENT
            DOWNLOAD = 1, //RECEIVED
        }

        public static bool debugMode = false;
        /// <summary>
        /// Set by the ConfigParser constructor; null until one has been built.
        /// </summary>
        public static ConfigParser appConfig = null;
        /// <summary>
        /// PlatformFolder, FileTransferFolder, PlatformProcess and PlatformThumbDrive are parallel
        /// arrays indexed by PLATFORMID, so each needs four entries in the same order.
        /// </summary>
        public static string[] PlatformFolder = new string[] { @"D:\Viper\Bin", @"\Storage Card\ePro",
			@"\hard disk\miniz", @"c:\temp" };
        public static string[] FileTransferFolder = new string[] { @"D:\Viper", @"\Storage Card\ePro\File Transfer",
			@"\hard disk", @"c:\temp" };
        public static string[] PlatformProcess = new string[] { "zulu.exe", "eProCE.exe", "miniz.exe", "miniz.exe" };
        public static string[] PlatformThumbDrive = new string[] { @"D:\", @"hard disk", @"usb hard disk", "none" };
        /// <summary>
        /// Static fields initialise in textual order, so the arrays above must stay declared before
        /// any field that calls GetPlatformID; each such call checks the file system again.
        /// </summary>
        public static string mailboxFolder = FileTransferFolder[GetPlatformID()] + @"\MailBox";
        public static string mailboxOutboxFolder = mailboxFolder + @"\Outbox";
        public static string mailboxInboxFolder = mailboxFolder + @"\Inbox";
        public static string mailboxOutboxActiveFolder = mailboxFolder + @"\Outbox\Active";
        public static string mailboxTempFolder = mailboxFolder + @"\Temp";
        public static string packageDir = FileTransferFolder[GetPlatformID()] + @"\package";
        public static string wirelessFolder = FileTransferFolder[GetPlatformID()] + @"\Wireless";
        /// <summary>
        /// When no platform is found the index is 3, and this path becomes
        /// c:\temp\Wireless\TransportManager.exe.config.
        /// </summary>
        public static string appConfigFile = wirelessFolder + @"\TransportManager.exe.config"; // constant for now
        public static string settingsXmlFile = wirelessFolder + @"\settings.xml";
        public static string fileTransferHistoryXmlFile = wirelessFolder + @"\fileTransferHistory.xml";
        public static string wirelessTempFolder = wirelessFolder + @"\Temp2";
        public static string fieldComputer = GlobalInfo.PlatformProcess[GetPlatformID()];

        /// <summary>
        /// Checks the first three platforms in order and returns the first whose program file
        /// exists in its folder; otherwise it returns NONE (3), which selects the last entry of
        /// each array.
        /// </summary>
        public static int GetPlatformID() {
            for (int i = 0; i < 3; i++) {
                if (System.IO.File.Exists(PlatformFolder[i] + @"\" + PlatformProcess[i])) {
                    return i;
                }
            }
            return (int)PLATFORMID.NONE;
        }

        public static string GetBaseURL() {
            string file = FileTransferFolder[GetPlatformID()] + @"\SERVER.txt";
            if (File.Exists(file)) {
                StreamReader r = new StreamReader(file);
                r.Close();

            }
            return null;
        }

        /// <summary>
        /// Formats the time as month/day/year with a 24-hour clock; the "/" in the format is
        /// replaced by the current culture's date separator.
        /// </summary>
        public static string GetLocalTime() {
            return string.Format("{0:MM/dd/yyyy HH:mm:ss}", System.DateTime.Now);
        }
    }
}
