/*
 * Switches three tab buttons between CAN, GPS and options screens stacked in one panel, and
 * toggles recording of the visible stream to a file. The constructor builds all three screens
 * once, then calls UpdateScreen, which keeps exactly one screen visible and highlights its tab.
 * UpdateScreen and the file button both read currentScreen. The file button opens or closes the
 * StreamWriter fields on Program.theServer, and the socket threads check those fields before
 * writing each message. The cancel button pushes the whole form behind other windows instead of
 * closing it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace eProComm
{
    public partial class MainControl : UserControl
    {
        
        /// <summary>
        /// These are public so other controls can reach them through
        /// Program.theMainForm.mainControl, as GPSControl does for the options filter lists.
        /// </summary>
        public CANControl canControl;
        public GPSControl gpsControl;
        public OptionsControl optionsControl;

        /// <summary>
        /// Index of the visible screen: 0 is CAN, 1 is GPS, 2 is options. It starts at -1 so the
        /// equality check does not skip the constructor's first UpdateScreen(0).
        /// </summary>
        private int currentScreen = -1;

        [DllImport("coredll.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        /// <summary>
        /// HWND_BOTTOM puts the window at the bottom of the z-order, and the SWP flags leave its
        /// position, size and activation unchanged.
        /// </summary>
        private static readonly IntPtr HWND_BOTTOM = new IntPtr(1);
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOACTIVATE = 0x0010;

        public MainControl()
        {
            InitializeComponent();

            // All three screens fill the same panel and overlap, so only the Visible flags set in
            // UpdateScreen decide which one shows.
            canControl = new CANControl();
            canControl.Dock = DockStyle.Fill;
            panelContainer.Controls.Add(canControl);

            gpsControl = new GPSControl();
            gpsControl.Dock = DockStyle.Fill;
            panelContainer.Controls.Add(gpsControl);

            optionsControl = new OptionsControl();
            optionsControl.Dock = DockStyle.Fill;
            panelContainer.Controls.Add(optionsControl);

            UpdateScreen(0);
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            // The application keeps running and is only pushed behind other windows; nothing is
            // closed or disposed.
            IntPtr handle = Program.theMainForm.Handle;

            SetWindowPos(handle, HWND_BOTTOM, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
        }

        private void UpdateScreen(int newScreen)
        {
            // Repeated clicks on the active tab stop here, so colours and visibility are rewritten
            // only on a real change.
            if (currentScreen == newScreen) return;
            currentScreen = newScreen;

            SuspendLayout();

            // Every tab first gets the unselected grey-blue look and every screen is hidden, then
            // the switch restores one; for example, UpdateScreen(1) leaves only btnGPS white on
            // black and only gpsControl visible.
            btnCAN.ForeColor = Color.Black;
            btnCAN.BackColor = Color.FromArgb(144, 144, 170);
            btnGPS.ForeColor = Color.Black;
            btnGPS.BackColor = Color.FromArgb(144, 144, 170);
            btnOptions.ForeColor = Color.Black;
            btnOptions.BackColor = Color.FromArgb(144, 144, 170);

            canControl.Visible = false;
            gpsControl.Visible = false;
            optionsControl.Visible = false;

            switch (currentScreen)
            {
                case 0:
                    btnCAN.ForeColor = Color.White;
                    btnCAN.BackColor = Color.Black;
                    canControl.Visible = true;
                    break;

                case 1:
                    btnGPS.ForeColor = Color.White;
                    btnGPS.BackColor = Color.Black;
                    gpsControl.Visible = true;
                    break;

                case 2:
                    btnOptions.ForeColor = Color.White;
                    btnOptions.BackColor = Color.Black;
                    optionsControl.Visible = true;
                    break;
            }

            ResumeLayout();
        }

        private void btnCAN_Click(object sender, EventArgs e)
        {
            UpdateScreen(0);
        }

        private void btnGPS_Click(object sender, EventArgs e)
        {
            UpdateScreen(1);
        }

        private void btnOptions_Click(object sender, EventArgs e)
        {
            UpdateScreen(2);
        }

        private void btnFileMtn_Click(object sender, EventArgs e)
        {
            // The button acts on the stream of the visible screen; on the options screen (2) it
            // does nothing.
            switch (currentScreen)
            {
                case 0:
                    // A null writer means nothing is being recorded, so each press toggles. The
                    // new StreamWriter replaces any existing file, and the CAN listener thread
                    // writes every received line to it while the field is non-null.
                    if (Program.theServer.canWriter == null)
                    {
                        try
                        {
                            Program.theServer.canWriter = new System.IO.StreamWriter("Hard Disk\\IntellislopeOutput\\CANoutput.txt");
                            MessageBox.Show("CAN output is being recorded in CANoutput.txt",
                                            "Recording CAN Output");
                        }
                        catch (System.IO.DirectoryNotFoundException)
                        {
                            // Only a missing folder is treated as an absent drive; other IO errors
                            // are not caught here.
                            MessageBox.Show("Please insert a USB flash drive to record output.",
                                            "Insert USB Flash Drive");
                        }
                    }
                    else
                    {
                        // Closing flushes the buffered lines to the file, and setting the field to
                        // null stops the listener from writing further lines; the list's lock keeps
                        // the listener from writing meanwhile.
                        lock (Program.theServer.canStringList)
                        {
                            Program.theServer.canWriter.Close();
                            Program.theServer.canWriter = null;
                        }
                        MessageBox.Show("Recording to CANoutput.txt has stopped",
                                        "Stopped Recording CAN Output");
                    }
                    break;

                case 1:
                    if (Program.theServer.gpsWriter == null)
                    {
                        try
                        {
                            Program.theServer.gpsWriter = new System.IO.StreamWriter("Hard Disk\\IntellislopeOutput\\GPSoutput.txt");
                            MessageBox.Show("GPS output is being recorded in GPSoutput.txt",
                                            "Recording GPS Output");
                        }
                        catch (System.IO.DirectoryNotFoundException)
                        {
                            MessageBox.Show("Please insert a USB flash drive to record output.",
                                            "Insert USB Flash Drive");
                        }
                    }
                    else
                    {
                        lock (Program.theServer.gpsStringList)
                        {
                            Program.theServer.gpsWriter.Close();
                            Program.theServer.gpsWriter = null;
                        }
                        MessageBox.Show("Recording to GPSoutput.txt has stopped",
                                        "Stopped Recording GPS Output");
                    }
                    break;
            }
        }
    }
}
