/*
 * Funnels all log text through one shared instance. Each message is prefixed with its header name
 * and written to the log4net logger named "TransportManager", at a level chosen by the header, and
 * in debug mode it is also shown on the main form.
 */
using System;
using System.Windows.Forms;

using log4net;

using GalviVia;

namespace CompactFrameworkTransportManager
{
    public sealed class TMLog
    {
        private static readonly TMLog logger = new TMLog();

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger("TransportManager");

        static private object locker = new object();

        private TMLog()
        {
        }
        
        // expose the singleton
        public static TMLog Logger
        {
            get
            {
                return (logger);
            }
        }

        public void Write(MessageHeader type, string message)
        {
            string outString = String.Format("{0}: {1}", type.ToString(), message);
            // The shared static lock lets only one thread write at a time.
            lock (locker)
            {
                // ERROR maps to error; MESSAGE, MODEM, STATUS and TRANSFER map to info; TEST,
                // TRACE and any other header map to debug. The text is logged as it is, braces
                // included, not as a format.
                switch(type){
                    case MessageHeader.ERROR: log.Error(outString); break;
                    case MessageHeader.MESSAGE: log.Info(outString); break;
                    case MessageHeader.MODEM: log.Info(outString); break;
                    case MessageHeader.STATUS: log.Info(outString); break;
                    case MessageHeader.TEST: log.Debug(outString); break;
                    case MessageHeader.TRACE: log.Debug(outString); break;
                    case MessageHeader.TRANSFER: log.Info(outString); break;
                    default: log.Debug(outString); break;
                }
            }
            // Displayed outside the lock, and only when DebugMode is exactly "true".
            if (GlobalInfo.appConfig.DebugMode == "true")
            {
                Program.theMainForm.DisplayMessage(outString);
            }
        }
    }
}
