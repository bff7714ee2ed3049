/*
 * Shows CAN bus traffic that the server collects and sends frames the user enters. A 250 ms
 * updateTimer locks Program.theServer.canStringList and moves its strings into listBoxCAN through
 * the match, ignore and data filters from the options control, then empties the shared list. While
 * the control is hidden, the tick only trims that list to its newest 1000 strings. Send parses the
 * hex fields into msgAddress and msgBody, then either writes once or starts sendTimer, which
 * writes those same fields on every tick until Send is pressed again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using Raven.Controls;

namespace eProComm
{
    public class CANControl : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// When true, the tick still empties the shared list without adding rows, so messages that
        /// arrive while paused are dropped, not held back.
        /// </summary>
        bool paused;
        bool scroll = true;
        /// <summary>
        /// Only changes the list height: at 260 the list ends above the address, message and repeat
        /// row, and at 340 it reaches over that row.
        /// </summary>
        bool message;
        /// <summary>
        /// True while sendTimer is repeating; the three inputs stay disabled then, so msgAddress
        /// and msgBody cannot change between repeats.
        /// </summary>
        bool sending;
        /// <summary>
        /// Limit on the shared list, applied only while the control is hidden.
        /// </summary>
        const int MAX_CAN_BUFFER_ITEMS = 1000;
        /// <summary>
        /// Always eight bytes, most significant first, reused by every send.
        /// </summary>
        byte[] msgBody = new byte[8];

        uint msgAddress;

        /// <summary>
        /// Limit on displayed rows; the oldest rows are removed first.
        /// </summary>
        const int MAX_CAN_LIST_ITEMS = 1000;

        public CANControl()
        {
            InitializeComponent();
        }

        protected override void Dispose( bool disposing )
        {
            if( disposing && (components != null) )
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        public ListBox listBoxCAN;
        private System.Windows.Forms.Timer updateTimer;
        private ButtonEx btnPlayPause;
        private ButtonEx btnScroll;
        private ButtonEx btnClear;
        private ButtonEx btnMessage;
        public ButtonEx btnSend;
        public TextBox txtAddress;
        public TextBox txtMessage;
        public TextBox txtRepeat;
        private IContainer components;
        private System.Windows.Forms.Timer sendTimer;
        public ButtonEx labelAddress;
        public ButtonEx labelMessage;
        public ButtonEx labelRepeat;

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.listBoxCAN = new System.Windows.Forms.ListBox();
            this.updateTimer = new System.Windows.Forms.Timer(this.components);
            this.txtAddress = new System.Windows.Forms.TextBox();
            this.txtMessage = new System.Windows.Forms.TextBox();
            this.txtRepeat = new System.Windows.Forms.TextBox();
            this.sendTimer = new System.Windows.Forms.Timer(this.components);
            this.btnMessage = new Raven.Controls.ButtonEx();
            this.btnClear = new Raven.Controls.ButtonEx();
            this.btnScroll = new Raven.Controls.ButtonEx();
            this.btnPlayPause = new Raven.Controls.ButtonEx();
            this.btnSend = new Raven.Controls.ButtonEx();
            this.labelRepeat = new Raven.Controls.ButtonEx();
            this.labelMessage = new Raven.Controls.ButtonEx();
            this.labelAddress = new Raven.Controls.ButtonEx();
            this.SuspendLayout();
            // 
            // listBoxCAN
            // 
            this.listBoxCAN.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.listBoxCAN.BackColor = System.Drawing.SystemColors.Window;
            this.listBoxCAN.Font = new System.Drawing.Font("Arial", 10F);
            this.listBoxCAN.Location = new System.Drawing.Point(0, 0);
            this.listBoxCAN.Name = "listBoxCAN";
            this.listBoxCAN.Size = new System.Drawing.Size(640, 347);
            this.listBoxCAN.TabIndex = 4;
            // 
            // updateTimer
            // 
            this.updateTimer.Enabled = true;
            this.updateTimer.Interval = 250;
            this.updateTimer.Tick += new System.EventHandler(this.updateTimer_Tick);
            // 
            // txtAddress
            // 
            this.txtAddress.Font = new System.Drawing.Font("Arial", 20F);
            this.txtAddress.Location = new System.Drawing.Point(3, 293);
            this.txtAddress.MaxLength = 8;
            this.txtAddress.Name = "txtAddress";
            this.txtAddress.Size = new System.Drawing.Size(133, 37);
            this.txtAddress.TabIndex = 10;
            this.txtAddress.GotFocus += new System.EventHandler(this.txtBox_GotFocus);
            // 
            // txtMessage
            // 
            this.txtMessage.Font = new System.Drawing.Font("Arial", 20F);
            this.txtMessage.Location = new System.Drawing.Point(142, 293);
            this.txtMessage.MaxLength = 16;
            this.txtMessage.Name = "txtMessage";
            this.txtMessage.Size = new System.Drawing.Size(266, 37);
            this.txtMessage.TabIndex = 8;
            this.txtMessage.GotFocus += new System.EventHandler(this.txtBox_GotFocus);
            // 
            // txtRepeat
            // 
            this.txtRepeat.Font = new System.Drawing.Font("Arial", 20F);
            this.txtRepeat.Location = new System.Drawing.Point(414, 293);
            this.txtRepeat.MaxLength = 5;
            this.txtRepeat.Name = "txtRepeat";
            this.txtRepeat.Size = new System.Drawing.Size(115, 37);
            this.txtRepeat.TabIndex = 7;
            this.txtRepeat.GotFocus += new System.EventHandler(this.txtBox_GotFocus);
            // 
            // sendTimer
            // 
            this.sendTimer.Tick += new System.EventHandler(this.sendTimer_Tick);
            // 
            // btnMessage
            // 
            this.btnMessage.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(128)))), ((int)(((byte)(192)))), ((int)(((byte)(255)))));
            this.btnMessage.BkgndImage = null;
            this.btnMessage.BorderColor = System.Drawing.Color.Black;
            this.btnMessage.BorderSize = ((uint)(1u));
            this.btnMessage.Font = new System.Drawing.Font("Arial", 16F);
            this.btnMessage.ForeColor = System.Drawing.Color.Black;
            this.btnMessage.HighlightOnClick = true;
            this.btnMessage.IconImage = null;
            this.btnMessage.Location = new System.Drawing.Point(372, 347);
            this.btnMessage.Name = "btnMessage";
            this.btnMessage.PressedImage = null;
            this.btnMessage.Size = new System.Drawing.Size(122, 64);
            this.btnMessage.TabIndex = 0;
            this.btnMessage.Text = "Show MSG";
            this.btnMessage.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.btnMessage.MouseUp += new System.Windows.Forms.MouseEventHandler(this.btnMessage_MouseUp);
            // 
            // btnClear
            // 
            this.btnClear.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(128)))), ((int)(((byte)(192)))), ((int)(((byte)(255)))));
            this.btnClear.BkgndImage = null;
            this.btnClear.BorderColor = System.Drawing.Color.Black;
            this.btnClear.BorderSize = ((uint)(1u));
            this.btnClear.Font = new System.Drawing.Font("Arial", 16F);
            this.btnClear.ForeColor = System.Drawing.Color.Black;
            this.btnClear.HighlightOnClick = true;
            this.btnClear.IconImage = null;
            this.btnClear.Location = new System.Drawing.Point(249, 347);
            this.btnClear.Name = "btnClear";
            this.btnClear.PressedImage = null;
            this.btnClear.Size = new System.Drawing.Size(122, 64);
            this.btnClear.TabIndex = 1;
            this.btnClear.Text = "Clear";
            this.btnClear.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.btnClear.MouseUp += new System.Windows.Forms.MouseEventHandler(this.btnClear_MouseUp);
            // 
            // btnScroll
            // 
            this.btnScroll.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(128)))), ((int)(((byte)(192)))), ((int)(((byte)(255)))));
            this.btnScroll.BkgndImage = null;
            this.btnScroll.BorderColor = System.Drawing.Color.Black;
            this.btnScroll.BorderSize = ((uint)(1u));
            this.btnScroll.Font = new System.Drawing.Font("Arial", 16F);
            this.btnScroll.ForeColor = System.Drawing.Color.Black;
            this.btnScroll.HighlightOnClick = true;
            this.btnScroll.IconImage = null;
            this.btnScroll.Location = new System.Drawing.Point(126, 347);
            this.btnScroll.Name = "btnScroll";
            this.btnScroll.PressedImage = null;
            this.btnScroll.Size = new System.Drawing.Size(122, 64);
            this.btnScroll.TabIndex = 2;
            this.btnScroll.Text = "Scroll ON";
            this.btnScroll.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.btnScroll.MouseUp += new System.Windows.Forms.MouseEventHandler(this.btnScroll_MouseUp);
            // 
            // btnPlayPause
            // 
            this.btnPlayPause.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(128)))), ((int)(((byte)(192)))), ((int)(((byte)(255)))));
            this.btnPlayPause.BkgndImage = null;
            this.btnPlayPause.BorderColor = System.Drawing.Color.Black;
            this.btnPlayPause.BorderSize = ((uint)(1u));
            this.btnPlayPause.Font = new System.Drawing.Font("Arial", 16F);
            this.btnPlayPause.ForeColor = System.Drawing.Color.Black;
            this.btnPlayPause.HighlightOnClick = true;
            this.btnPlayPause.IconImage = null;
            this.btnPlayPause.Location = new System.Drawing.Point(3, 347);
            this.btnPlayPause.Name = "btnPlayPause";
            this.btnPlayPause.PressedImage = null;
            this.btnPlayPause.Size = new System.Drawing.Size(122, 64);
            this.btnPlayPause.TabIndex = 3;
            this.btnPlayPause.Text = "Pause";
            this.btnPlayPause.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.btnPlayPause.MouseUp += new System.Windows.Forms.MouseEventHandler(this.btnPlayPause_MouseUp);
            // 
            // btnSend
            // 
            this.btnSend.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(128)))), ((int)(((byte)(192)))), ((int)(((byte)(255)))));
            this.btnSend.BkgndImage = null;
            this.btnSend.BorderColor = System.Drawing.Color.Black;
            this.btnSend.BorderSize = ((uint)(1u));
            this.btnSend.Font = new System.Drawing.Font("Arial", 16F);
            this.btnSend.ForeColor = System.Drawing.Color.Black;
            this.btnSend.HighlightOnClick = true;
            this.btnSend.IconImage = null;
            this.btnSend.Location = new System.Drawing.Point(535, 293);
            this.btnSend.Name = "btnSend";
            this.btnSend.PressedImage = null;
            this.btnSend.Size = new System.Drawing.Size(102, 39);
            this.btnSend.TabIndex = 9;
            this.btnSend.Text = "Send";
            this.btnSend.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.btnSend.MouseUp += new System.Windows.Forms.MouseEventHandler(this.btnSend_MouseUp);
            // 
            // labelRepeat
            // 
            this.labelRepeat.BackColor = System.Drawing.Color.Black;
            this.labelRepeat.BkgndImage = null;
            this.labelRepeat.BorderColor = System.Drawing.Color.Black;
            this.labelRepeat.BorderSize = ((uint)(0u));
            this.labelRepeat.Font = new System.Drawing.Font("Arial", 16F);
            this.labelRepeat.ForeColor = System.Drawing.Color.White;
            this.labelRepeat.HighlightOnClick = false;
            this.labelRepeat.IconImage = null;
            this.labelRepeat.Location = new System.Drawing.Point(414, 263);
            this.labelRepeat.Name = "labelRepeat";
            this.labelRepeat.PressedImage = null;
            this.labelRepeat.Size = new System.Drawing.Size(133, 26);
            this.labelRepeat.TabIndex = 14;
            this.labelRepeat.Text = "Repeat (ms)";
            this.labelRepeat.TextAlign = System.Windows.Forms.HorizontalAlignment.Left;
            // 
            // labelMessage
            // 
            this.labelMessage.BackColor = System.Drawing.Color.Black;
            this.labelMessage.BkgndImage = null;
            this.labelMessage.BorderColor = System.Drawing.Color.Black;
            this.labelMessage.BorderSize = ((uint)(0u));
            this.labelMessage.Font = new System.Drawing.Font("Arial", 16F);
            this.labelMessage.ForeColor = System.Drawing.Color.White;
            this.labelMessage.HighlightOnClick = false;
            this.labelMessage.IconImage = null;
            this.labelMessage.Location = new System.Drawing.Point(142, 263);
            this.labelMessage.Name = "labelMessage";
            this.labelMessage.PressedImage = null;
            this.labelMessage.Size = new System.Drawing.Size(266, 26);
            this.labelMessage.TabIndex = 13;
            this.labelMessage.Text = "Message";
            this.labelMessage.TextAlign = System.Windows.Forms.HorizontalAlignment.Left;
            // 
            // labelAddress
            // 
            this.labelAddress.BackColor = System.Drawing.Color.Black;
            this.labelAddress.BkgndImage = null;
            this.labelAddress.BorderColor = System.Drawing.Color.Black;
            this.labelAddress.BorderSize = ((uint)(0u));
            this.labelAddress.Font = new System.Drawing.Font("Arial", 16F);
            this.labelAddress.ForeColor = System.Drawing.Color.White;
            this.labelAddress.HighlightOnClick = false;
            this.labelAddress.IconImage = null;
            this.labelAddress.Location = new System.Drawing.Point(3, 263);
            this.labelAddress.Name = "labelAddress";
            this.labelAddress.PressedImage = null;
            this.labelAddress.Size = new System.Drawing.Size(133, 26);
            this.labelAddress.TabIndex = 12;
            this.labelAddress.Text = "Address";
            this.labelAddress.TextAlign = System.Windows.Forms.HorizontalAlignment.Left;
            // 
            // CANControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.Color.Black;
            this.Controls.Add(this.btnMessage);
            this.Controls.Add(this.btnClear);
            this.Controls.Add(this.btnScroll);
            this.Controls.Add(this.btnPlayPause);
            this.Controls.Add(this.listBoxCAN);
            this.Controls.Add(this.txtRepeat);
            this.Controls.Add(this.txtMessage);
            this.Controls.Add(this.btnSend);
            this.Controls.Add(this.txtAddress);
            this.Controls.Add(this.labelRepeat);
            this.Controls.Add(this.labelMessage);
            this.Controls.Add(this.labelAddress);
            this.Name = "CANControl";
            this.Size = new System.Drawing.Size(640, 416);
            this.ResumeLayout(false);

        }

        private void btnPlayPause_MouseUp(object sender, MouseEventArgs e)
        {
            paused = !paused;

            if (paused)
            btnPlayPause.Text = "Play";
            else btnPlayPause.Text = "Pause";
        }

        private void btnScroll_MouseUp(object sender, MouseEventArgs e)
        {
            scroll = !scroll;

            if (scroll)
                btnScroll.Text = "Scroll ON";
            else btnScroll.Text = "Scroll OFF";
        }

        /// <summary>
        /// Removes only the displayed rows; the shared list is emptied by the timer tick.
        /// </summary>
        private void btnClear_MouseUp(object sender, MouseEventArgs e)
        {
            listBoxCAN.Items.Clear();
        }

        private void btnMessage_MouseUp(object sender, MouseEventArgs e)
        {
            message = !message;

            if (message)
            {
                btnMessage.Text = "Hide MSG";
                listBoxCAN.Height = 260;
            }
            else
            {
                btnMessage.Text = "Show MSG";
                listBoxCAN.Height = 340;
            }
        }

        /// <summary>
        /// The same button starts a send and stops a repeating one, depending on sending.
        /// </summary>
        private void btnSend_MouseUp(object sender, MouseEventArgs e)
        {
            if (sending)
            {
                sending = false;
                sendTimer.Enabled = false;
                txtAddress.Enabled = true;
                txtMessage.Enabled = true;
                txtRepeat.Enabled = true;
                btnSend.Text = "Send";
            }
            else
            {
                // Any parse failure is swallowed, so nothing is sent and the button stays in its
                // Send state.
                try
                {
                    // Empty fields fall back to zero: no repeat means one send, no address means
                    // 0, and no message means eight zero bytes.
                    int repeatRate = 0;
                    msgAddress = 0;
                    ulong messageLower = 0;

                    if (txtRepeat.Text != "")
                    {
                        repeatRate = int.Parse(txtRepeat.Text);
                    }

                    if (txtAddress.Text != "")
                    {
                        msgAddress = uint.Parse(txtAddress.Text, System.Globalization.NumberStyles.HexNumber);
                    }

                    if (txtMessage.Text != "")
                    {
                        // Up to 16 hex digits fit in the ulong; shorter input is right-aligned,
                        // e.g. "1234" gives bytes 00 00 00 00 00 00 12 34.
                        messageLower = ulong.Parse(txtMessage.Text, System.Globalization.NumberStyles.HexNumber);
                    }

                    msgBody[0] = (byte)((messageLower & 0xff00000000000000) >> 56);
                    msgBody[1] = (byte)((messageLower & 0x00ff000000000000) >> 48);
                    msgBody[2] = (byte)((messageLower & 0x0000ff0000000000) >> 40);
                    msgBody[3] = (byte)((messageLower & 0x000000ff00000000) >> 32);
                    msgBody[4] = (byte)((messageLower & 0x00000000ff000000) >> 24);
                    msgBody[5] = (byte)((messageLower & 0x0000000000ff0000) >> 16);
                    msgBody[6] = (byte)((messageLower & 0x000000000000ff00) >> 8);
                    msgBody[7] = (byte)((messageLower & 0x00000000000000ff));

                    // Zero or an empty repeat sends a single frame; a positive value starts
                    // repeating.
                    if (repeatRate > 0)
                    {
                        sending = true;
                        txtAddress.Enabled = false;
                        txtMessage.Enabled = false;
                        txtRepeat.Enabled = false;
                        btnSend.Text = "Stop";
                        // Interval in milliseconds, e.g. 100 sends every 100 ms; the first frame
                        // goes out on the first tick, not at the press.
                        sendTimer.Interval = repeatRate;
                        sendTimer.Enabled = true;
                    }
                    else
                    {
                        Program.theServer.WriteCanMessage(msgAddress, msgBody);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Opens the hex keypad for whichever text box was tapped.
        /// </summary>
        private void txtBox_GotFocus(object sender, EventArgs e)
        {
            labelAddress.Focus();       // remove tab focus from the textbox that was highlighted
            HexPad vKeyboard = new HexPad((TextBox)sender);
            //can't have alpha characters for the numeric portion of the messages
            if (sender == txtRepeat)
                vKeyboard.AllowAlpha = false;
            // Modal, so this handler returns only after the keypad closes.
            vKeyboard.ShowDialog();
            vKeyboard.Dispose();
        }

        private void updateTimer_Tick( object sender, EventArgs e )
        {
            try
            {
                List<String> theList;
                // The monitor is held on the list object for the whole tick; theList keeps the
                // exact object that the finally block releases.
                Monitor.Enter( theList = Program.theServer.canStringList );  // enter critical section

                try
                {
                    if( this.Visible == false )
                    {
                        // Keeps the newest strings, e.g. a count of 1250 removes the first 250.
                        if( Program.theServer.canStringList.Count > MAX_CAN_BUFFER_ITEMS )
                        {
                            Program.theServer.canStringList.RemoveRange( 0, Program.theServer.canStringList.Count - MAX_CAN_BUFFER_ITEMS );
                        }
                    }
                    else
                    {
                        // Nothing is displayed while paused or when the list is empty, but the
                        // Clear below still runs.
                        if( paused == false && Program.theServer.canStringList.Count > 0 )
                        {
                            // Append CAN message print
                            listBoxCAN.BeginUpdate(); 
                            bool scrollListBox = false;
                            OptionsControl options = Program.theMainForm.mainControl.optionsControl;
                           
                            // add any new entries to the list box
                            //Print all messages in stringlist
                            foreach( String s in Program.theServer.canStringList )
                            {
                                bool display = true;
                                // After the "RX " or "TX " prefix, the eight characters from index 3
                                // are taken as the ID and the text from index 12 on, without the spaces
                                // between its bytes, as the data (as typed on the hex keypad); both
                                // sides are uppercased, so matching ignores case.
                                string idString = s.Substring( 3, 8 ).ToUpper(); //id portion of the string
                                string dataString = s.Substring( 12 ).Replace( " ", "" ).ToUpper(); //data portion of the string

                                // see if we need to filter the message and id

                                // see if we need to filter the id mask
                                if( options.canMatchList.Count > 0 )
                                {
                                    display = false;
                                }
                                
                                foreach( string entry in options.canMatchList )
                                {
                                    if( idString.IndexOf( entry.ToUpper() ) >= 0 )
                                    {
                                        display = true;
                                        break;
                                    }
                                }

                                // The ignore list runs after the match list, so it wins over a
                                // match.
                                foreach( string entry in options.canIgnoreList )
                                {
                                    if( idString.IndexOf( entry.ToUpper() ) >= 0 )
                                    {
                                        display = false;
                                        break;
                                    }
                                }

                                // see if we need to filter the data mask; a data match shows only
                                // a message that the ID rules above kept
                                bool idDisplay = display;
                                if( options.canDataList.Count > 0 )
                                {
                                    display = false;
                                }

                                foreach( string entry in options.canDataList )
                                {
                                    if( dataString.IndexOf( entry.ToUpper() ) >= 0 )
                                    {
                                        display = idDisplay;
                                        break;
                                    }
                                }

                                if( display == true )
                                {
                                    scrollListBox = true;
                                    listBoxCAN.Items.Add( s );
                                }
                            }

                            // Trimming counts as a change, so the view still scrolls even when no
                            // new row was added.
                            while( listBoxCAN.Items.Count > MAX_CAN_LIST_ITEMS )
                            {
                                scrollListBox = true;
                                listBoxCAN.Items.RemoveAt( 0 );
                            }

                            // Scroll listbox to bottom
                            if( scroll == true )
                            {
                                // Selecting the last row scrolls it into view; this happens only
                                // when rows changed and auto-scroll is on.
                                if( scrollListBox == true )
                                {
                                    listBoxCAN.SelectedIndex = listBoxCAN.Items.Count - 1;
                                }
                            }

                            listBoxCAN.EndUpdate();
                        }

                        // Emptying after the drain makes each string appear once; this runs inside
                        // the lock, so nothing added in between is lost unseen.
                        Program.theServer.canStringList.Clear();
                    }
                }
                finally
                {
                    Monitor.Exit( theList );     // exit critical section
                }
            }

            catch { }
        }

        /// <summary>
        /// Resends the address and body captured when Send was pressed.
        /// </summary>
        private void sendTimer_Tick(object sender, EventArgs e)
        {
            Program.theServer.WriteCanMessage(msgAddress, msgBody);
        }
    }
}
