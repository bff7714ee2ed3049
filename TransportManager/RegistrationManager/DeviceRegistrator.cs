/*
 * Registers the device with a web server: it fetches a text page for the current device id and
 * splits the reply into a registration key, a device id and a VPN password.
 * GetRegistrationIdThrows makes the request and parses the reply, and it sends any failure through
 * Catch_Exception so that a server's error body becomes the exception message. GetRegistrationId
 * wraps it and returns the exception instead of throwing it. The server base address is held in
 * _sBase and is replaced only by SetBaseThrows, and only after the new address answers with the
 * expected header.
 */
using System;
using System.Windows.Forms;

namespace RegistrationManager
{
    public class DeviceRegistrator
    {
        /// <summary>
        /// This is the shared TMLog instance, the same logger the form writes to.
        /// </summary>
        private CompactFrameworkTransportManager.TMLog log =
            CompactFrameworkTransportManager.TMLog.Logger;

        public string Base
        {
            get { return _sBase; }
        }

        /// <summary>
        /// Retrieves the registration id from the registration web page.
        /// </summary>
        /// <param name="deviceId">the device id sent with the request; replaced by the returned device id</param>
        /// <returns>null on success, otherwise the exception that occurred</returns>
        public Exception GetRegistrationId(ref string deviceId, out string registrationKey, out string vpnPassword)
        {
			// Preset these to empty in case something goes wrong
			registrationKey = "";
        	vpnPassword = "";
			
			Exception ex = null;
            
            // On failure the out values stay empty and deviceId keeps the value passed in. On
            // success all three are overwritten from the server's reply.
            try
            {
                RegDevPair kvp=GetRegistrationIdThrows(deviceId);
                deviceId=kvp.DeviceId;
                registrationKey=kvp.RegistrationKey;
                vpnPassword=kvp.RegistrationPassword;
            }
            catch (Exception e)
            {
                ex = e;
            }
            return ex;
        }

        /// <summary>
        /// Change the URI base used to retrieve the registration (query will be made via _sBase + getregistration.aspx?dv=...).
        /// If baseStr is null, the current base is checked again.
        /// 
        /// Throws an exception if URI is bad or not confirmed
        /// </summary>
        public void SetBaseThrows(string baseStr)
        {
            // A null argument tests the current base again and leaves it unchanged if the test
            // passes.
            if (baseStr == null)
            {
                baseStr = _sBase;
            }
           

            System.Net.WebResponse wrep = null;

            try
            {
                string uri = baseStr + "/";
                System.Net.WebRequest wreq = System.Net.WebRequest.Create(uri);
                wrep = wreq.GetResponse();
                // The server is accepted only if the response carries an X-Sellelin-Server header. A
                // missing header throws, and _sBase keeps its old value because the assignment
                // comes after the check.
                string test = wrep.Headers.Get("X-Sellelin-Server");
                if (test == null)
                    throw new Exception("Bad URI");
                _sBase = baseStr;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (wrep != null)
                    wrep.Close();
            }
        }

        /// <summary>
        /// As GetRegistrationId, except throws an exception on error
        /// </summary>
        public RegDevPair GetRegistrationIdThrows(string deviceId)
        {
            System.Net.WebResponse wrep = null;
            System.IO.StreamReader sr = null;
            string sData = null;

            try
            {
                // Base is joined to the page name without adding a slash, and deviceId is inserted
                // as given. For base B and id D the request is B + "getregistration.aspx?dv=" + D.
                string uri = String.Format("{0}getregistration.aspx?dv={1}", Base, deviceId);
                log.Write(CompactFrameworkTransportManager.MessageHeader.MESSAGE, "LOG: uri is," + uri);
                System.Net.WebRequest wreq = System.Net.WebRequest.Create(uri);
                wrep = wreq.GetResponse();

                sr = new System.IO.StreamReader(wrep.GetResponseStream());
                sData = sr.ReadToEnd();
            }
            catch (Exception e)
            {
                log.Write(CompactFrameworkTransportManager.MessageHeader.ERROR, "Exception caught GetRegistrationIdThrows:," + e.Message);
                // Catch_Exception always throws, so on a request failure control never reaches the
                // parsing below. The finally block still closes the reader and the response first.
                Catch_Exception(e);
            }
            finally
            {
                if (sr != null)
                    sr.Close();
                if (wrep != null)
                    wrep.Close();
            }

            if (sData == null)
            {
                log.Write(CompactFrameworkTransportManager.MessageHeader.ERROR, "Nothing was read GetRegistrationIdThrows");
                return null;
            }

            log.Write(CompactFrameworkTransportManager.MessageHeader.MESSAGE, "Response data received (" + sData.Length + " chars)\n");
            string eol = "\r\n";
            string[] tokens = CompactFrameworkHelperFunctions.CF_HelperFunctions.CF_SplitString(sData, eol, true);
            // The reply must have at least three CRLF-separated parts, in this order: registration
            // key, new device id, VPN password. Anything after the third part is ignored, and
            // fewer than three parts throws.
            if (3 > tokens.Length)
            {
                log.Write(CompactFrameworkTransportManager.MessageHeader.ERROR,"Bad registration: did not obtain all data");
                throw new Exception("Bad registration: did not obtain all data");
            }

            string registrationKey = tokens[0];
            string newDeviceId = tokens[1];
            string vpnPassword = tokens[2];
            
            // Only a placeholder for the VPN password is written to the log.
            log.Write(CompactFrameworkTransportManager.MessageHeader.MESSAGE, "Returning Reg Code="+ registrationKey +
                    ", Device Id="+ newDeviceId+", VPN Password=(hidden)");

            return new RegDevPair(registrationKey, newDeviceId, vpnPassword);
        }

        /// <summary>
        /// Analyze the exception, re-throwing it if it was locally generated.
        /// If network, read the error message from the source and throw it.
        /// </summary>
        protected void Catch_Exception(Exception inEx)
        {
            System.Net.WebResponse wrep = null;
            System.IO.StreamReader sr = null;

            // Exceptions that are not WebExceptions, and WebExceptions that carry no response, are
            // rethrown unchanged.
            if (!(inEx is System.Net.WebException))
                throw inEx;

            System.Net.WebException webEx = (System.Net.WebException)inEx;

            if (webEx.Response == null)
                throw inEx;

            try
            {
                wrep = webEx.Response;
                sr = new System.IO.StreamReader(wrep.GetResponseStream());
                string s = sr.ReadToEnd();
                // The server's response body becomes the message of a new plain Exception, which
                // GetRegistration later logs. The catch rethrows it out of this method after the
                // finally block closes the response and the reader.
                throw new Exception(s);
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (wrep != null)
                    wrep.Close();
                if (sr != null)
                    sr.Close();
            }
        }

        /// <summary>
        /// The default base is the address of the third entry in WirelessDNS.siteList. It is read
        /// when a registrator is constructed, so that list needs at least three entries by then.
        /// </summary>
        private string _sBase = CompactFrameworkTransportManager.WirelessDNS.siteList[(int)CompactFrameworkTransportManager.WirelessDNS.siteIndex.WIRELESS_FILE_TRANSFER].address;
    }

    /// <summary>
    /// Holds the three values parsed from a registration reply. They are set only by the
    /// constructor, which takes them in the order the reply lists them.
    /// </summary>
    public class RegDevPair
    {
        public string RegistrationKey
        {
            get { return _sRegistration; }
        }
        public string DeviceId
        {
            get { return _sDevice; }
        }
        public string RegistrationPassword
        {
            get { return _sPassword; }
        }

        public RegDevPair(string registrationKey, string deviceId, string vpnPassword)
        {
            _sRegistration = registrationKey;
            _sDevice = deviceId;
            _sPassword = vpnPassword;
        }
        private string _sRegistration;
        private string _sDevice;
        private string _sPassword;
    }
}
