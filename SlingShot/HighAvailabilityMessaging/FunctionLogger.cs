/*
 * Numbers each argument into a buffer, then writes the function name and buffer as one log4net
 * debug line.
 */
using System;
using System.Text;
using log4net;

namespace SlingShot.HighAvailabilityMessaging
{
    public static class FunctionLogger
    {
        public static void Log(ILog logger, string function, params object[] objects){
            var sb = new StringBuilder();
            var i = 1;
            try{
                foreach(object obj in objects){
                    // A null argument throws here, so the catch drops the whole line.
                    sb.Append(String.Format(" | Arg{0}: {1}", i, obj.ToString()));
                    i++;
                }
                logger.DebugFormat("Function: {0}{1}", function, sb.ToString());
            }
            catch(Exception) { }
        }
    }
}
