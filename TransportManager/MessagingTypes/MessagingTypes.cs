/*
 * Message numbers exchanged with the field computer console over the point-to-point queues; the
 * values are the message constants of GlobalInfo.
 */
namespace MessagingTypes {
    using GalviVia;

    /// <summary>
    /// Messages the field computer console sends to the transport manager.
    /// </summary>
    public enum msgFCtoTM : uint {
        FCA_Ethernet_IsFree = GlobalInfo.WM_ETHERNET_FREE_FCA_TM,
        FCA_Ethernet_InUse = GlobalInfo.WM_ETHERNET_USED_FCA_TM,
        OutboxFiles = GlobalInfo.WM_TRANSFER_NOW_FCA_TM,
        USER_REGISTRATION_REQUEST = GlobalInfo.WM_REGISTER_NOW_FCA_TM,
        /// <summary>
        /// No GlobalInfo constant exists for the heartbeat; this is an unused number of the range.
        /// </summary>
        FCA_Heartbeat = 0xAD0B,
        FCA_RequestRegistrationStatus = GlobalInfo.WM_REG_STATUS_FCA_TM,
        Shutdown = GlobalInfo.WM_STATUS_SHUTDOWN_FCA_ALL,
    }

    /// <summary>
    /// Messages the transport manager sends to the field computer console.
    /// </summary>
    public enum msgTMtoFC : uint {
        Status_Create = GlobalInfo.WM_CREATE_STATUS_TEXT_TM_FCA,
        RegisterInProgress = GlobalInfo.WM_TRANSFER_IN_PROGRESS_TM_FCA,
        RegisterComplete = GlobalInfo.WM_REGISTER_COMPLETE_TM_FCA,
        RegisterFailed = GlobalInfo.WM_REGISTER_FAILED_TM_FCA,
        TransferComplete = GlobalInfo.WM_TRANSFER_COMPLETE_TM_FCA,
        Registered = GlobalInfo.WM_MACHINE_IS_REGISTERED_TM_FCA,
    }
}
