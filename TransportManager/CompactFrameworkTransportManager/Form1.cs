/*
 * Runs the transport manager as a normally hidden form that relays messages between the field
 * computer console and the package manager over three named point-to-point queues. The constructor
 * creates the queues and loads configuration. If a device id is already stored, it announces
 * registration, starts file transfer and enables the periodic status-text request. Incoming queue
 * events are marshalled onto the UI thread, and there each message number is dispatched to
 * logging, outbox transfer, registration, a registration check or shutdown. Log text is buffered
 * through DisplayMessage and drained by a 250 ms timer that is enabled only in debug mode; debug
 * mode also stops the window from hiding itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.MessagingCE;
using MessagingTypes;
using System.Threading;

using GalviVia;
using MessageQueueCustomMessage;
using RegistrationManager;

namespace CompactFrameworkTransportManager
{
  static class Program
  {
    /// <summary>
    /// Set by the Form1 constructor after the queues are created, which gives static access to the
    /// running form.
    /// </summary>
    public static Form1 theMainForm = null;
    [MTAThread]
    static void Main()
    {
      Application.Run(new Form1());
    }
  }

  public class Form1 : Form
  {
    private System.ComponentModel.IContainer components = null;
    private System.Windows.Forms.Button btnClose;
    private System.Windows.Forms.Timer statusTimer;
    private System.Windows.Forms.Button btnClear;
    private System.Windows.Forms.ListBox txtDisplay;
    private System.Windows.Forms.Button btnScroll;
    private System.Windows.Forms.Button btnInspect;
    private System.Windows.Forms.Button btnOutbox;
    private System.Windows.Forms.Button btnStatus;
    private System.Windows.Forms.Button btnReset;
    private System.Windows.Forms.Timer messageTimer;

    private WirelessDNS myWirelessDNS;
    private P2PMessageQueue _tmToFieldComputerQue;
    private P2PMessageQueue _tmToPackageManagerQue;
    /// <summary>
    /// This is the read end of the queue that both the console and the package manager write into.
    /// The two queues above are write ends, one for each receiver.
    /// </summary>
    private P2PMessageQueue _incomingMessageQueue;

    private TMLog log = TMLog.Logger;
    // When set messages are scrolled to the bottom of the log window
    static bool scroll = true;

    #region Test
    private delegate void SetAutoCallback();
    #endregion

    // Callback for Message log display
    private delegate void DisplayMessageDelegate(string input);

    // Used to marshal updates to the UI thread.
    private delegate void UserInterfaceThreadDelegate();


     private RegistrationManager.DeviceRegistrator myDeviceRegistrator;

    #region Windows Form Designer generated code

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      this.btnClose = new System.Windows.Forms.Button();
      this.statusTimer = new System.Windows.Forms.Timer();
      this.btnClear = new System.Windows.Forms.Button();
      this.txtDisplay = new System.Windows.Forms.ListBox();
      this.btnScroll = new System.Windows.Forms.Button();
      this.btnInspect = new System.Windows.Forms.Button();
      this.btnOutbox = new System.Windows.Forms.Button();
      this.btnStatus = new System.Windows.Forms.Button();
      this.btnReset = new System.Windows.Forms.Button();
      this.messageTimer = new System.Windows.Forms.Timer();
      this.SuspendLayout();
      // 
      // btnClose
      // 
      this.btnClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.btnClose.Location = new System.Drawing.Point(487, 338);
      this.btnClose.Name = "btnClose";
      this.btnClose.Size = new System.Drawing.Size(69, 47);
      this.btnClose.TabIndex = 13;
      this.btnClose.Text = "Close";
      this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
      // 
      // statusTimer
      // 
      this.statusTimer.Tick += new System.EventHandler(this.statusTimer_Tick);
      // 
      // btnClear
      // 
      this.btnClear.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.btnClear.Location = new System.Drawing.Point(412, 338);
      this.btnClear.Name = "btnClear";
      this.btnClear.Size = new System.Drawing.Size(69, 47);
      this.btnClear.TabIndex = 12;
      this.btnClear.Text = "Clear";
      this.btnClear.Click += new System.EventHandler(this.btnClear_Click);
      // 
      // txtDisplay
      // 
      this.txtDisplay.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                  | System.Windows.Forms.AnchorStyles.Left)
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.txtDisplay.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
      this.txtDisplay.Location = new System.Drawing.Point(14, 15);
      this.txtDisplay.Name = "txtDisplay";
      this.txtDisplay.Size = new System.Drawing.Size(542, 314);
      this.txtDisplay.TabIndex = 14;
      this.txtDisplay.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtDisplay_KeyPress);
      // 
      // btnScroll
      // 
      this.btnScroll.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.btnScroll.Location = new System.Drawing.Point(263, 338);
      this.btnScroll.Name = "btnScroll";
      this.btnScroll.Size = new System.Drawing.Size(69, 47);
      this.btnScroll.TabIndex = 15;
      this.btnScroll.Text = "Scroll ON";
      this.btnScroll.Click += new System.EventHandler(this.btnScroll_Click);
      // 
      // btnInspect
      // 
      this.btnInspect.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.btnInspect.Location = new System.Drawing.Point(337, 338);
      this.btnInspect.Name = "btnInspect";
      this.btnInspect.Size = new System.Drawing.Size(69, 47);
      this.btnInspect.TabIndex = 16;
      this.btnInspect.Text = "Inspect";
      this.btnInspect.Click += new System.EventHandler(this.btnInspect_Click);
      // 
      // btnOutbox
      // 
      this.btnOutbox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
      this.btnOutbox.Location = new System.Drawing.Point(15, 338);
      this.btnOutbox.Name = "btnOutbox";
      this.btnOutbox.Size = new System.Drawing.Size(69, 47);
      this.btnOutbox.TabIndex = 17;
      this.btnOutbox.Text = "Send";
      this.btnOutbox.Click += new System.EventHandler(this.btnOutbox_Click);
      // 
      // btnStatus
      // 
      this.btnStatus.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
      this.btnStatus.Location = new System.Drawing.Point(90, 338);
      this.btnStatus.Name = "btnStatus";
      this.btnStatus.Size = new System.Drawing.Size(72, 47);
      this.btnStatus.TabIndex = 18;
      this.btnStatus.Text = "Status";
      this.btnStatus.Click += new System.EventHandler(this.btnStatus_Click);
      // 
      // btnReset
      // 
      this.btnReset.Location = new System.Drawing.Point(168, 338);
      this.btnReset.Name = "btnReset";
      this.btnReset.Size = new System.Drawing.Size(72, 47);
      this.btnReset.TabIndex = 19;
      this.btnReset.Text = "Reset";
      this.btnReset.Click += new System.EventHandler(this.btnReset_Click);
      // 
      // messageTimer
      // 
      this.messageTimer.Interval = 250;
      this.messageTimer.Tick += new System.EventHandler(this.messageTimer_Tick);
      // 
      // Form1
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
      this.AutoScroll = true;
      this.ClientSize = new System.Drawing.Size(572, 395);
      this.Controls.Add(this.btnReset);
      this.Controls.Add(this.btnStatus);
      this.Controls.Add(this.btnOutbox);
      this.Controls.Add(this.btnInspect);
      this.Controls.Add(this.btnScroll);
      this.Controls.Add(this.txtDisplay);
      this.Controls.Add(this.btnClear);
      this.Controls.Add(this.btnClose);
      this.Visible = false;
      this.Name = "Form1";
      this.Text = "TransportManager";
      this.GotFocus += new System.EventHandler(this.OnFocus);
      this.Shown += new System.EventHandler(this.OnFocus);
      this.Closing += new System.ComponentModel.CancelEventHandler(this.Form1_Closing);
      this.ResumeLayout(false);
    }

    #endregion

    #region Constructor
    public Form1()
    {
        InitializeComponent();
        CreateQueues();
        Program.theMainForm = this;

        // The configuration values read below come from GlobalInfo.appConfig, which is first used
        // after this call.
        RabbitMQClient.ConfigParser.Create();
        myWirelessDNS = new WirelessDNS();
        myDeviceRegistrator = new RegistrationManager.DeviceRegistrator();

        log.Write(MessageHeader.MESSAGE, "    Platform:" + GlobalInfo.fieldComputer);
        // The comparison is exact and case-sensitive, so only the string "true" turns debug mode
        // on. "True" or a missing value leaves the message timer off and the window hidden.
        if (GlobalInfo.appConfig.DebugMode == "true")
        {
             GlobalInfo.debugMode = true;
            messageTimer.Enabled = true;
        }
        else
        {
             GlobalInfo.debugMode = false;
            messageTimer.Enabled = false;
        }
        
        // Timer intervals are in milliseconds. A non-numeric value makes Convert.ToInt32 throw a
        // FormatException out of the constructor.
        statusTimer.Interval = Convert.ToInt32(GlobalInfo.appConfig.StatusFilePollInterval);
		
        log.Write(MessageHeader.MESSAGE, "Device ID: " + GlobalInfo.appConfig.DeviceID);
        // A non-empty stored device id other than the ERROR marker of a failed registration counts
        // as registered. The steps below are the same ones GetRegistration takes after a
        // successful registration: the console is told first, then transfer is initialized, then
        // status text is requested and the status timer starts.
        if (GlobalInfo.appConfig.DeviceID != null && GlobalInfo.appConfig.DeviceID != "" && GlobalInfo.appConfig.DeviceID != "ERROR")
        {
            log.Write(MessageHeader.MESSAGE, "Message Sent: WM_MACHINE_IS_REGISTERED_TM_FCA");
            SendMessage(GlobalInfo.fieldComputer, (uint)msgTMtoFC.Registered, "");
            RabbitMQClient.FileTransfer.ThisTransfer.InitializeDFT();
            log.Write(MessageHeader.TRACE, "Sending WM_CREATE_STATUS_TEXT");
            SendMessage(GlobalInfo.fieldComputer, (uint)msgTMtoFC.Status_Create, "");
            statusTimer.Enabled = true;
        }
      }
    #endregion 
      #region Closing Method

      /// <summary>
      /// Called when the form is closing
      /// </summary>
      private void Form1_Closing(object sender, CancelEventArgs e)
      {
        // File transfer is stopped before the queues are closed, and each queue is closed only if
        // it was created.
        RabbitMQClient.FileTransfer.ThisTransfer.StopTransfer();
        if (_tmToFieldComputerQue != null)
          _tmToFieldComputerQue.Close();
        if (_tmToPackageManagerQue != null)
          _tmToPackageManagerQue.Close();
        if (_incomingMessageQueue != null)
          _incomingMessageQueue.Close();
        log.Write(MessageHeader.MESSAGE, "Transport Manager Closing...");
      }
      /// <summary>
      /// Formats the current UTC time as month/day/year with 24-hour hours:minutes:seconds, each
      /// field zero-padded.
      /// </summary>
      public static string GetUTCTime()
      {
          DateTime utc = System.DateTime.UtcNow;
        return String.Format("{0:MM/dd/yyyy HH:mm:ss}", utc);
      }
      #endregion

      #region Methods

      /// <summary>
      /// Create the P2PMessageQueues used to communicate with
      /// FieldComputer and PackageManager
      /// </summary>
      private void CreateQueues()
      {
        bool queExists;
        // Opened for reading, with up to 10 pending messages of at most 1024 bytes each, which is
        // the size CustomMessage always produces. The out flag is not checked.
        _incomingMessageQueue = new System.MessagingCE.P2PMessageQueue(true, GlobalInfo.TM_READQUE_NAME, GlobalInfo.MAX_QUE_BUFFER_SIZE, GlobalInfo.MAX_QUE_MSGS,out queExists);
        _incomingMessageQueue.DataOnQueueChanged +=
            new EventHandler(IncomingMessageQueue_DataOnQueueChanged);

        // These are write-only ends. Their names must match the queues the console and the package
        // manager open for reading, or SendMessage finds no readers.
        _tmToFieldComputerQue = new System.MessagingCE.P2PMessageQueue(false, GlobalInfo.FC_READQUE_NAME, GlobalInfo.MAX_QUE_BUFFER_SIZE, GlobalInfo.MAX_QUE_MSGS, out queExists);
        _tmToPackageManagerQue = new System.MessagingCE.P2PMessageQueue(false, GlobalInfo.PM_READQUE_NAME, GlobalInfo.MAX_QUE_BUFFER_SIZE, GlobalInfo.MAX_QUE_MSGS, out queExists);
      }

      /// <summary>
      /// Called when the incominq message queue has a message.  It marshalls the call
      /// to ReadMessageQueue() so that it is executed on the same thread as the GUI
      /// </summary>
      private void IncomingMessageQueue_DataOnQueueChanged(object sender, EventArgs e)
      {
        try
        {
          // The queue event can arrive off the UI thread. Invoke waits until ReadMessageQueue has
          // run on the form's thread, and the surrounding try logs any exception raised here.
          if (this.InvokeRequired)
          {
            this.Invoke(new UserInterfaceThreadDelegate(ReadMessageQueue));
            return;
          }
          ReadMessageQueue();
        }
        catch (Exception err)
        {
          log.Write(MessageHeader.ERROR, "IncomingMessageQueue_DataOnQueueChanged() " + err.ToString());
        }
      }

      /// <summary>
      /// Called be IncomingMessageQueue_DataOnQueueChanged() to read the incoming
      /// message queue and respond.
      /// </summary>
      private void ReadMessageQueue()
      { 
        if (_incomingMessageQueue == null)
        { 
          log.Write(MessageHeader.MESSAGE, "Incoming Message Queue = null");
          return;
        }
        if (_incomingMessageQueue.Handle == IntPtr.Zero)
        { 
          log.Write(MessageHeader.MESSAGE, "Incoming Message Queue Handle = null");
          return;
        }

        CustomMessage receivedMessage;
        ReadWriteResult rwr;
        try
        {
           receivedMessage = new CustomMessage();
           // A zero timeout returns at once. One message is taken per event, and an empty queue
           // yields Timeout instead of blocking the UI thread.
           rwr = _incomingMessageQueue.Receive(receivedMessage, 0);
        }
        catch (Exception ex)
        {
          log.Write(MessageHeader.ERROR, "ReadMessageQueue() " + ex.ToString());
          return;
        }
       
        // Only Success is processed. Every other result is logged and nothing further is done.
        switch (rwr)
        {
          case ReadWriteResult.Success:
            ProcessIncomingMessage(receivedMessage);
            break;
          case ReadWriteResult.BufferOverflow:
              log.Write(MessageHeader.MESSAGE, "ReadMessageQueue = Queue Buffer Failed:");
            break;
          case ReadWriteResult.Disconnected:
              log.Write(MessageHeader.MESSAGE, "ReadMessageQueue ReadWriteResult = Queue Disconnected:");
            break;
          case ReadWriteResult.InvalidHandle:
              log.Write(MessageHeader.MESSAGE, "ReadMessageQueue ReadWriteResult = InvalidHandle");
            break;
          case ReadWriteResult.MemoryOverflow:
              log.Write(MessageHeader.MESSAGE, "ReadMessageQueue ReadWriteResult = OutOfMemory:");
            break;
          case ReadWriteResult.Timeout:
              log.Write(MessageHeader.MESSAGE, "ReadMessageQueue ReadWriteResult = Timeout:");
            break;
          default:
              log.Write(MessageHeader.MESSAGE, "ReadMessageQueue - ReadWriteResult Came Back Unknown");
              break;
              }
            }

      /// <summary>
      /// Process incoming messages.  This the the response portion
      /// of the request/response model that is implemented here.
      /// </summary>
      public bool ProcessIncomingMessage(CustomMessage incomingMessage)
      {
        // Refreshes MessageNumber and Message from the received payload before the switch reads
        // them.
        incomingMessage.DeSerialize();
        string msg;
        // Numbers with no matching case fall to default and are ignored, and the method returns
        // true in every case.
        switch ((msgFCtoTM)incomingMessage.MessageNumber)
        { 
          case msgFCtoTM.FCA_Heartbeat:
            msg = String.Format("Received Message {0}: {1}", incomingMessage.MessageNumber, incomingMessage.Message);
            log.Write(MessageHeader.MESSAGE, msg);
            break;
          case msgFCtoTM.FCA_Ethernet_InUse:
            msg = String.Format("Message from Field Computer Console {0}: Ethernet in use",
              incomingMessage.MessageNumber);
            log.Write(MessageHeader.MESSAGE, msg);
            break;
          case msgFCtoTM.FCA_Ethernet_IsFree:
            msg = String.Format("Message from Field Computer Console {0}: Ethernet free",
              incomingMessage.MessageNumber);
            log.Write(MessageHeader.MESSAGE, msg);
            break;

          case msgFCtoTM.OutboxFiles:
            msg = String.Format("Message from Field Computer Console {0}: Transfer Files Now",
              incomingMessage.MessageNumber);
            log.Write(MessageHeader.MESSAGE, msg);
            // If transfer has not been initialized yet, this message initializes it and skips the
            // outbox check on this pass. Later OutboxFiles messages check the outbox.
            if (RabbitMQClient.FileTransfer.ThisTransfer.initiated == false)
            {
                RabbitMQClient.FileTransfer.ThisTransfer.InitializeDFT();
                break;
            }
            RabbitMQClient.FileTransfer.ThisTransfer.CheckOutbox();
            break;
          case msgFCtoTM.USER_REGISTRATION_REQUEST:
            msg = String.Format("Message from Field Computer Console {0}: Register Field Computer Now",
              incomingMessage.MessageNumber);
            log.Write(MessageHeader.MESSAGE, msg);
            // Registration runs synchronously on the UI thread, and the sleep after it blocks that
            // thread for another half second before the next message can be handled.
            GetRegistration();
            System.Threading.Thread.Sleep(GlobalInfo.HALF_SECOND);
            break;
          case msgFCtoTM.FCA_RequestRegistrationStatus:
            msg = String.Format("Message from Field Computer Console {0}: Registration Status Request",
              incomingMessage.MessageNumber);
            log.Write(MessageHeader.MESSAGE, msg);
            CheckRegistration();
            break;
          case msgFCtoTM.Shutdown:
            log.Write(MessageHeader.MESSAGE, "Message Rcvd: WM_STATUS_SHUTDOWN_FCA_ALL");
            // Closing the form raises Closing, so Form1_Closing stops transfer and closes the
            // queues.
            this.Close();
            break;

          default:
            break;
        }
        return true;
      }

      /// <summary>
      /// Sends message to a one of the two recipients, FieldComputer or PackageManager.
      /// </summary>
      public void SendMessage(
        string receiver, uint msgNumber, string msgString)
      {
        P2PMessageQueue que;
        
        // Receivers are matched by exact, case-sensitive name. GlobalInfo.fieldComputer selects
        // the console queue, and GlobalInfo.WP_PACKAGE_MANAGER selects the package manager queue.
        if (String.Compare(GlobalInfo.fieldComputer, receiver) == 0)
          que = _tmToFieldComputerQue;
        else if (String.Compare(GlobalInfo.WP_PACKAGE_MANAGER, receiver) == 0)
          que = _tmToPackageManagerQue;
        else
        {  
          log.Write(MessageHeader.MESSAGE, "No such receiver.");
          return;
        }
        if (que == null)
        { 
          log.Write(MessageHeader.MESSAGE, "Queue is NULL");
          return;
        }
        // When nobody is reading the queue, the message is dropped after a log entry; it is not
        // kept for a later reader.
        if (que.CurrentReaders == 0)
        { 
          log.Write(MessageHeader.MESSAGE, "Queue has no readers");
          return;
        }
        try 
        {
          CustomMessage customMessage = new CustomMessage();
          customMessage.MessageNumber = msgNumber;
          customMessage.Message = msgString;
          // Serialize fills the base payload that Send transmits. The send uses a zero timeout,
          // and failures are logged, not thrown.
          customMessage.Serialize();
          que.Send(customMessage, 0);
        }
        catch (Exception ex)
        {
          log.Write(MessageHeader.ERROR, "SendMessage() " + ex.ToString());
        }
      }
     
      
      public void GetRegistration()
      {
        // The console is told registration is in progress, and transfer is stopped before the web
        // request. Transfer is restarted only if registration succeeds.
        log.Write(MessageHeader.MESSAGE, "Sending Message: WM_TRANSFER_IN_PROGRESS_TM_FCA");
        SendMessage(GlobalInfo.fieldComputer, (uint)msgTMtoFC.RegisterInProgress, "");
        RabbitMQClient.FileTransfer.ThisTransfer.StopTransfer();

        log.Write(MessageHeader.MESSAGE, "Entered GetRegistration()");

        string deviceId = GlobalInfo.appConfig.DeviceID;
        string registrationCode;
        string vpnPassword;

        log.Write(MessageHeader.MESSAGE, "Getting registration information...");
        // Returns null on success. On failure deviceId keeps the configured value and the code is
        // empty, and those are the values the two status lines below then log.
        Exception ex = myDeviceRegistrator.GetRegistrationId(ref deviceId, out registrationCode, out vpnPassword);
        log.Write(MessageHeader.STATUS, "Device ID [" + deviceId + "]");
        log.Write(MessageHeader.STATUS, "Registration Code [" + registrationCode + "]");        
        if (ex == null)
        {   
          GlobalInfo.appConfig.DeviceID = deviceId;
          GlobalInfo.appConfig.RegistrationID = registrationCode;
          log.Write(MessageHeader.MESSAGE, "Sending Message: WM_REGISTER_COMPLETE_TM_FCA");
          SendMessage(GlobalInfo.fieldComputer, (uint)msgTMtoFC.RegisterComplete, "");
          RabbitMQClient.FileTransfer.ThisTransfer.InitializeDFT();
          log.Write(MessageHeader.TRACE, "Sending WM_CREATE_STATUS_TEXT");
          SendMessage(GlobalInfo.fieldComputer, (uint)msgTMtoFC.Status_Create, "");
          statusTimer.Enabled = true;
        }
        else
        {
          GlobalInfo.appConfig.DeviceID = "ERROR";
          GlobalInfo.appConfig.RegistrationID = "ERROR";
          string errorMessage = ex.Message;
          log.Write(MessageHeader.ERROR, "ERROR: " + errorMessage);
          log.Write(MessageHeader.MESSAGE, "Sending Message: WM_REGISTER_FAILED_TM_FCA");
          SendMessage(GlobalInfo.fieldComputer, (uint)msgTMtoFC.RegisterFailed, "");
        }
        // TransferComplete is sent last on both paths, closing the RegisterInProgress message sent
        // at the start.
        log.Write(MessageHeader.MESSAGE, "Sending Message: WM_TRANSFER_COMPLETE_TM_FCA");
        SendMessage(GlobalInfo.fieldComputer, (uint)msgTMtoFC.TransferComplete, "");
      }
      /// <summary>
      /// Called to check to see if the field computer has already
      /// been registered, and if it has, respond with a registered message.
      /// Otherwise only a log entry is written.
      /// </summary>
      public void CheckRegistration()
      {
        // This is the same test the constructor uses to decide that the device is registered.
        if (GlobalInfo.appConfig.DeviceID != null && GlobalInfo.appConfig.DeviceID != "" && GlobalInfo.appConfig.DeviceID != "ERROR")
        { 
          log.Write(MessageHeader.MESSAGE, "Sending Message: WM_MACHINE_IS_REGISTERED_TM_FCA"); 
          SendMessage(GlobalInfo.fieldComputer, (uint)msgTMtoFC.Registered, "");
        }
        else
        {
            log.Write(MessageHeader.MESSAGE, "Machine is not registered");
        }
      }

      #endregion

      #region GUI interaction methods

      // --------------------------------------------------------
      // Functions used to safely update the display, called
      // from within delegates executed on the form's message
      // loop thread.
      //

      List<string> messageList = new List<string>();
      /// <summary>
      /// queues msg for the message log display
      /// </summary>
      public void DisplayMessage(string input)
      {
          // Callers may be on any thread, so the list is locked here and in messageTimer_Tick,
          // which is the only place that empties it.
          lock (messageList)
          {
              messageList.Add(input);
          }
      }


      //Hide the window when it is shown or gets focus unless in debug mode
      private void OnFocus(object sender, EventArgs e)
        {
            // Outside debug mode the window hides as soon as it gets focus, and DoEvents then
            // processes the pending window messages.
            if (GlobalInfo.debugMode == false)
            {
                this.Hide();
                Application.DoEvents();
            }
        }   
        // --------------------------------------------------------
        // Simple log functions called from the GUI's buttons
        //
        /// <summary>
        /// Toggles between scrolling and not scrollong log messages.
        /// </summary>
        private void btnScroll_Click(object sender, EventArgs e)
        {
          scroll = !scroll;
          if (scroll)
            btnScroll.Text = "Scroll ON";
          else
            btnScroll.Text = "Scroll OFF";
        }

       /// <summary>
        /// Clears information messages from display window
        /// </summary>
        private void btnClear_Click(object sender,EventArgs e)
        {
          txtDisplay.Items.Clear();
        }

      /// <summary>
      /// Shuts down Transport Manager.
      /// </summary>
      private void btnClose_Click(object sender,EventArgs e)
      {
        this.Close();
      }

      /// <summary>
      /// Requests creation of the status text at each tick of the timer.
      /// </summary>
      private void statusTimer_Tick(object sender, EventArgs e)
      {
        log.Write(MessageHeader.TRACE, "Sending WM_CREATE_STATUS_TEXT");
        SendMessage(GlobalInfo.fieldComputer, (uint)msgTMtoFC.Status_Create, "");
      }

      /// <summary>
      /// Handles the Enter key press event to show a message box
      /// with the selected message text in case it was too long.
      /// </summary>
      private void txtDisplay_KeyPress(object sender, KeyPressEventArgs e)
      {
        // Enter shows the full text of the selected line, which may be too long for the list
        // width. The key is marked handled only when a line is selected.
        if (e.KeyChar == Convert.ToChar(Keys.Return) &&
          this.txtDisplay.SelectedItem != null)
        {
          MessageBox.Show((string)this.txtDisplay.SelectedItem);
          e.Handled = true;
        }
      }

      private void btnInspect_Click(object sender, EventArgs e)
      {
        if (this.txtDisplay.SelectedItem != null)
          MessageBox.Show((string)this.txtDisplay.SelectedItem);
      }

      private void btnOutbox_Click(object sender, EventArgs e)
      {
          log.Write(MessageHeader.TRACE, "Checking outbox");
          // Checks the outbox directly, without the initialization check that the OutboxFiles
          // message performs.
          RabbitMQClient.FileTransfer.ThisTransfer.CheckOutbox();
      }

      private void btnStatus_Click(object sender, EventArgs e)
      {
          log.Write(MessageHeader.TRACE, "Sending WM_CREATE_STATUS_TEXT");
          SendMessage(GlobalInfo.fieldComputer, (uint)msgTMtoFC.Status_Create, "");
      }

      private void btnReset_Click(object sender, EventArgs e)
      {
          RabbitMQClient.FileTransfer.ThisTransfer.ResetTransfer();
      }

      private void messageTimer_Tick(object sender, EventArgs e)
      {
          lock (messageList)
          {
              // The form is shown whenever new lines arrive, so in debug mode the first log entry
              // brings up the hidden window.
              if (messageList.Count > 0)
              {
                  this.Show();
                  txtDisplay.BeginUpdate();
                  foreach (string msg in messageList)
                  {
                      // Each line is stamped with the local time when the timer adds it, not the
                      // time DisplayMessage was called.
                      txtDisplay.Items.Add(GlobalInfo.GetLocalTime() + ": " + msg);
                  }
                  messageList.Clear();

                  // Keeps at most 1024 lines by dropping the oldest. For example, with 1020 lines
                  // and 10 new ones, the first 6 are removed.
                  while (txtDisplay.Items.Count > 1024)
                      txtDisplay.Items.RemoveAt(0);
                  // With scroll on, selecting the last line brings it into view.
                  if (scroll)
                      txtDisplay.SelectedIndex = txtDisplay.Items.Count - 1;
                  txtDisplay.EndUpdate();
              }
          }
      }


      #endregion

  }
}
