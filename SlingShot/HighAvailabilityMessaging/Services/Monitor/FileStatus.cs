namespace SlingShot.HighAvailabilityMessaging.Services.Monitor
{
    /// <summary>
    /// Transfer Status. <br />
    /// <code>
    /// Sending: device is sending frame to central <br />
    /// SendingAndReceiving: device is downloading file from central and also sending file  <br />
    /// Sent: device has sent file to central <br />
    /// SentAndReceiving: device is downloading and has sent files to central <br />
    /// Completed: device's all request have been completed <br />
    /// </code>
    /// </summary>
    public enum FileStatus
    {
        /// <summary>
        /// device is sending file to central
        /// </summary>
        Sending,



        /// <summary>
        /// device is downloading file from central and also sending file
        /// </summary>
        SendingAndReceiving,



        /// <summary>
        /// device has sent file to central
        /// </summary>
        Sent,



        /// <summary>
        /// device is downloading and has sent files to central
        /// </summary>
        SentAndReceiving,



        /// <summary>
        /// device's all request have been completed
        /// </summary>
        Completed
    }
}
