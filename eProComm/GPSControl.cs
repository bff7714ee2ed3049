/*
 * Moves GPS text lines, which the GPS listener thread queues in Program.theServer.gpsStringList,
 * into a list box on a 250 ms timer. Each tick holds the queue's lock while it filters lines
 * through the options screen's match and ignore lists, appends them, trims the list box, may
 * select the newest line, and then empties the queue. The buttons only flip flags or clear the
 * list box, and the next tick acts on those flags.
 */
using System;
using System.Windows.Forms;

namespace eProComm
{
    public partial class GPSControl : UserControl
    {
        /// <summary>
        /// While paused, ticks still empty the queue, so lines that arrive during a pause are
        /// dropped rather than shown later.
        /// </summary>
        private bool paused;
        private const int MAX_GPS_BUFFER_ITEMS = 1000;
        private const int MAX_GPS_LIST_ITEMS = 1000;
        private bool scroll = true;

        public GPSControl()
        {
            InitializeComponent();
        }

        private void btnPlayPause_MouseUp(object sender, MouseEventArgs e)
        {
            paused = !paused;

            if (paused)
                btnPlayPause.Text = "Play";
            else
                btnPlayPause.Text = "Pause";
        }

        private void btnScroll_MouseUp(object sender, MouseEventArgs e)
        {
            scroll = !scroll;

            if (scroll)
                btnScroll.Text = "Scroll ON";
            else
                btnScroll.Text = "Scroll OFF";
        }

        private void btnClear_MouseUp(object sender, MouseEventArgs e)
        {
            listBoxGPS.Items.Clear();
        }

        private void updateTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                lock (Program.theServer.gpsStringList)
                {
                    // While hidden, the queue is kept rather than cleared, but it is trimmed to
                    // its newest 1000 lines; for example, 1250 queued lines lose the oldest 250.
                    // Switching to this screen then shows that recent backlog.
                    if (!Visible)
                    {
                        if (Program.theServer.gpsStringList.Count > MAX_GPS_BUFFER_ITEMS)
                        {
                            Program.theServer.gpsStringList.RemoveRange(0, Program.theServer.gpsStringList.Count - MAX_GPS_BUFFER_ITEMS);
                        }
                        return;
                    }

                    if (!paused && (Program.theServer.gpsStringList.Count > 0))
                    {
                        listBoxGPS.BeginUpdate();
                        bool scrollToCurrentItem = false;
                        OptionsControl optControl = Program.theMainForm.mainControl.optionsControl;


                        foreach (String s in Program.theServer.gpsStringList)
                        {
                            bool show = true;
                            // When the match list is non-empty, a line is hidden unless it
                            // contains at least one match term. The ignore list is checked
                            // afterwards and always wins. Terms are upper-cased because the
                            // listener upper-cases every line. Example: with match "GGA" and
                            // ignore "$GP", the line "$GPGGA,..." contains both, so it is hidden.
                            if (optControl.gpsMatchList.Count > 0)
                            {
                                show = false;
                            }
                            foreach (String match in optControl.gpsMatchList)
                            {
                                if (s.IndexOf(match.ToUpper()) >= 0)
                                {
                                    show = true;
                                    break;
                                }
                            }
                            foreach (String ignore in optControl.gpsIgnoreList)
                            {
                                if (s.IndexOf(ignore.ToUpper()) >= 0)
                                {
                                    show = false;
                                    break;
                                }
                            }
                            if (show)
                            {
                                scrollToCurrentItem = true;
                                listBoxGPS.Items.Add(s);
                            }
                        }
                        // The oldest lines are removed first. A removal also counts as a change,
                        // so the view keeps following the newest line.
                        while (listBoxGPS.Items.Count > MAX_GPS_LIST_ITEMS)
                        {
                            scrollToCurrentItem = true;
                            listBoxGPS.Items.RemoveAt(0);
                        }
                        if (scroll)
                        {
                            // Selecting the last index scrolls it into view. It is skipped when
                            // the tick added or removed nothing, so a selection the user made is
                            // kept.
                            if (scrollToCurrentItem)
                            {
                                listBoxGPS.SelectedIndex = listBoxGPS.Items.Count - 1;
                            }
                        }
                        listBoxGPS.EndUpdate();
                    }

                    // Reached on every visible tick, paused or not. An exception earlier in the
                    // tick skips this line, so the queue is left for the next tick.
                    Program.theServer.gpsStringList.Clear();
                }
            }
            catch
            {
            }
        }
    }
}
