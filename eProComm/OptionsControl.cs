/*
 * A Windows Forms panel with two columns of seven rows, CAN on the left and GPS on the right,
 * where each row pairs a value text box with a mode button. Tapping a mode button cycles its text
 * through a fixed set of states. Focusing a text box moves focus to the section header and opens a
 * modal keypad bound to that box. The Clear buttons reset one whole section. Every one of these
 * handlers ends by calling SaveOptions, which rebuilds the five public lists from scratch, so the
 * button text is the only record of each row's mode.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Raven.Controls;

namespace eProComm
{
    public class OptionsControl : UserControl
    {
        private IContainer components;
        private ButtonEx btnCANClear;
        private ButtonEx btnGPSClear;
        public TextBox txtCAN1;
        public TextBox txtCAN2;
        public TextBox txtCAN3;
        public TextBox txtCAN4;
        public ButtonEx btnCAN1;
        public ButtonEx btnCAN2;
        public ButtonEx btnCAN3;
        public ButtonEx btnCAN4;
        public ButtonEx btnCAN7;
        public ButtonEx btnCAN6;
        public ButtonEx btnCAN5;
        public TextBox txtCAN7;
        public TextBox txtCAN6;
        public TextBox txtCAN5;
        public ButtonEx btnGPS7;
        public ButtonEx btnGPS6;
        public ButtonEx btnGPS5;
        public TextBox txtGPS7;
        public TextBox txtGPS6;
        public TextBox txtGPS5;
        public ButtonEx btnGPS4;
        public ButtonEx btnGPS3;
        public ButtonEx btnGPS2;
        public ButtonEx btnGPS1;
        public TextBox txtGPS4;
        public TextBox txtGPS3;
        public TextBox txtGPS2;
        public TextBox txtGPS1;
        public ButtonEx labelGPS;
        public ButtonEx labelCAN;

        /// <summary>
        /// Each list holds only what the last SaveOptions call found. Entries are in row order 1 to
        /// 7, and an "Off" row adds nothing. A row whose mode is set but whose box is blank adds an
        /// empty string.
        /// </summary>
        public List<string> canMatchList = new List<string>();
        public List<string> canIgnoreList = new List<string>();
        /// <summary>
        /// Holds the values of CAN rows whose button reads "Data", the fourth state in the CAN
        /// cycle.
        /// </summary>
        public List<string> canDataList = new List<string>();
        public List<string> gpsMatchList = new List<string>();
        public List<string> gpsIgnoreList = new List<string>();

        public OptionsControl()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Every box gets the same font and size. InitializeComponent passes a maxLength of 16 for
        /// CAN boxes and 150 for GPS boxes. The handler is attached with +=, so calling this twice
        /// on one box would open the keypad twice per focus.
        /// </summary>
        private void SetupTextBox(TextBox textBox, string name, int x, int y, int maxLength, int tabIndex, EventHandler gotFocus)
        {
            textBox.Font = new Font("Arial", 20F, FontStyle.Regular);
            textBox.Location = new Point(x, y);
            textBox.MaxLength = maxLength;
            textBox.Name = name;
            textBox.Size = new Size(133, 37);
            textBox.TabIndex = tabIndex;
            textBox.GotFocus += gotFocus;
        }

        /// <summary>
        /// The text passed in becomes the button's starting mode, so it must be one of the states
        /// the MouseUp handlers compare against. Any other text is never advanced by them. The
        /// action is wired to MouseUp rather than Click.
        /// </summary>
        private void SetupButton(ButtonEx button, string name, int x, int y, int width, int tabIndex, string text, MouseEventHandler mouseUp)
        {
            button.BackColor = Color.FromArgb(128, 192, 255);
            button.BkgndImage = null;
            button.BorderColor = Color.Black;
            button.BorderSize = 1u;
            button.Font = new Font("Arial", 16F, FontStyle.Regular);
            button.ForeColor = Color.Black;
            button.HighlightOnClick = true;
            button.IconImage = null;
            button.Location = new Point(x, y);
            button.Name = name;
            button.PressedImage = null;
            button.Size = new Size(width, 39);
            button.TabIndex = tabIndex;
            button.Text = text;
            button.TextAlign = HorizontalAlignment.Center;
            button.MouseUp += mouseUp;
        }

        /// <summary>
        /// The headers are ButtonEx controls with no handler and no click highlight. Besides
        /// titling a column, each serves as the place the GotFocus handlers send focus.
        /// </summary>
        private void SetupLabel(ButtonEx label, string name, int x, int tabIndex, string text)
        {
            label.BackColor = Color.Black;
            label.BkgndImage = null;
            label.BorderColor = Color.Black;
            label.BorderSize = 0u;
            label.Font = new Font("Arial", 16F, FontStyle.Regular);
            label.ForeColor = Color.White;
            label.HighlightOnClick = false;
            label.IconImage = null;
            label.Location = new Point(x, 19);
            label.Name = name;
            label.PressedImage = null;
            label.Size = new Size(244, 24);
            label.TabIndex = tabIndex;
            label.Text = text;
            label.TextAlign = HorizontalAlignment.Left;
        }

        /// <summary>
        /// Rows sit 45 pixels apart from y = 46, so row 4 lands at 46 + 3 × 45 = 181 and the Clear
        /// buttons at 361. CAN boxes use x = 25 with buttons at 164, and GPS boxes use 292 with
        /// buttons at 431.
        /// </summary>
        private void InitializeComponent()
        {
            this.txtCAN1 = new TextBox();
            this.txtCAN2 = new TextBox();
            this.txtCAN3 = new TextBox();
            this.txtCAN4 = new TextBox();
            this.txtCAN7 = new TextBox();
            this.txtCAN6 = new TextBox();
            this.txtCAN5 = new TextBox();
            this.txtGPS7 = new TextBox();
            this.txtGPS6 = new TextBox();
            this.txtGPS5 = new TextBox();
            this.txtGPS4 = new TextBox();
            this.txtGPS3 = new TextBox();
            this.txtGPS2 = new TextBox();
            this.txtGPS1 = new TextBox();
            this.labelCAN = new ButtonEx();
            this.labelGPS = new ButtonEx();
            this.btnGPS7 = new ButtonEx();
            this.btnGPS6 = new ButtonEx();
            this.btnGPS5 = new ButtonEx();
            this.btnGPS4 = new ButtonEx();
            this.btnGPS3 = new ButtonEx();
            this.btnGPS2 = new ButtonEx();
            this.btnGPS1 = new ButtonEx();
            this.btnGPSClear = new ButtonEx();
            this.btnCAN7 = new ButtonEx();
            this.btnCAN6 = new ButtonEx();
            this.btnCAN5 = new ButtonEx();
            this.btnCAN4 = new ButtonEx();
            this.btnCAN3 = new ButtonEx();
            this.btnCAN2 = new ButtonEx();
            this.btnCAN1 = new ButtonEx();
            this.btnCANClear = new ButtonEx();
            this.SuspendLayout();

            EventHandler canFocus = new EventHandler(this.txtCAN_GotFocus);
            EventHandler gpsFocus = new EventHandler(this.txtGPS_GotFocus);
            MouseEventHandler canUp = new MouseEventHandler(this.btnCAN_MouseUp);
            MouseEventHandler gpsUp = new MouseEventHandler(this.btnGPS_MouseUp);

            SetupTextBox(this.txtCAN1, "txtCAN1", 25, 46, 16, 79, canFocus);
            SetupTextBox(this.txtCAN2, "txtCAN2", 25, 91, 16, 78, canFocus);
            SetupTextBox(this.txtCAN3, "txtCAN3", 25, 136, 16, 77, canFocus);
            SetupTextBox(this.txtCAN4, "txtCAN4", 25, 181, 16, 76, canFocus);
            SetupTextBox(this.txtCAN7, "txtCAN7", 25, 316, 16, 73, canFocus);
            SetupTextBox(this.txtCAN6, "txtCAN6", 25, 271, 16, 74, canFocus);
            SetupTextBox(this.txtCAN5, "txtCAN5", 25, 226, 16, 75, canFocus);
            SetupTextBox(this.txtGPS7, "txtGPS7", 292, 316, 150, 3, gpsFocus);
            SetupTextBox(this.txtGPS6, "txtGPS6", 292, 271, 150, 4, gpsFocus);
            SetupTextBox(this.txtGPS5, "txtGPS5", 292, 226, 150, 5, gpsFocus);
            SetupTextBox(this.txtGPS4, "txtGPS4", 292, 181, 150, 68, gpsFocus);
            SetupTextBox(this.txtGPS3, "txtGPS3", 292, 136, 150, 69, gpsFocus);
            SetupTextBox(this.txtGPS2, "txtGPS2", 292, 91, 150, 70, gpsFocus);
            SetupTextBox(this.txtGPS1, "txtGPS1", 292, 46, 150, 71, gpsFocus);

            SetupLabel(this.labelCAN, "labelCAN", 25, 82, "CAN Filters");
            SetupLabel(this.labelGPS, "labelGPS", 292, 81, "GPS Filters");

            SetupButton(this.btnGPS7, "btnGPS7", 431, 316, 105, 0, "Off", gpsUp);
            SetupButton(this.btnGPS6, "btnGPS6", 431, 271, 105, 1, "Off", gpsUp);
            SetupButton(this.btnGPS5, "btnGPS5", 431, 226, 105, 2, "Off", gpsUp);
            SetupButton(this.btnGPS4, "btnGPS4", 431, 181, 105, 67, "Off", gpsUp);
            SetupButton(this.btnGPS3, "btnGPS3", 431, 136, 105, 66, "Off", gpsUp);
            SetupButton(this.btnGPS2, "btnGPS2", 431, 91, 105, 65, "Off", gpsUp);
            SetupButton(this.btnGPS1, "btnGPS1", 431, 46, 105, 64, "Off", gpsUp);
            SetupButton(this.btnGPSClear, "btnGPSClear", 292, 361, 244, 63, "Clear", new MouseEventHandler(this.btnGPSClear_MouseUp));
            SetupButton(this.btnCAN7, "btnCAN7", 164, 316, 105, 57, "Off", canUp);
            SetupButton(this.btnCAN6, "btnCAN6", 164, 271, 105, 56, "Off", canUp);
            SetupButton(this.btnCAN5, "btnCAN5", 164, 226, 105, 55, "Off", canUp);
            SetupButton(this.btnCAN4, "btnCAN4", 164, 181, 105, 31, "Off", canUp);
            SetupButton(this.btnCAN3, "btnCAN3", 164, 136, 105, 30, "Off", canUp);
            SetupButton(this.btnCAN2, "btnCAN2", 164, 91, 105, 29, "Off", canUp);
            SetupButton(this.btnCAN1, "btnCAN1", 164, 46, 105, 28, "Off", canUp);
            SetupButton(this.btnCANClear, "btnCANClear", 25, 361, 244, 27, "Clear", new MouseEventHandler(this.btnCANClear_MouseUp));

            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.BackColor = Color.Black;
            this.Controls.Add(this.labelCAN);
            this.Controls.Add(this.labelGPS);
            this.Controls.Add(this.btnGPS7);
            this.Controls.Add(this.btnGPS6);
            this.Controls.Add(this.btnGPS5);
            this.Controls.Add(this.txtGPS7);
            this.Controls.Add(this.txtGPS6);
            this.Controls.Add(this.txtGPS5);
            this.Controls.Add(this.btnGPS4);
            this.Controls.Add(this.btnGPS3);
            this.Controls.Add(this.btnGPS2);
            this.Controls.Add(this.btnGPS1);
            this.Controls.Add(this.btnGPSClear);
            this.Controls.Add(this.txtGPS4);
            this.Controls.Add(this.txtGPS3);
            this.Controls.Add(this.txtGPS2);
            this.Controls.Add(this.txtGPS1);
            this.Controls.Add(this.btnCAN7);
            this.Controls.Add(this.btnCAN6);
            this.Controls.Add(this.btnCAN5);
            this.Controls.Add(this.txtCAN7);
            this.Controls.Add(this.txtCAN6);
            this.Controls.Add(this.txtCAN5);
            this.Controls.Add(this.btnCAN4);
            this.Controls.Add(this.btnCAN3);
            this.Controls.Add(this.btnCAN2);
            this.Controls.Add(this.btnCAN1);
            this.Controls.Add(this.btnCANClear);
            this.Controls.Add(this.txtCAN4);
            this.Controls.Add(this.txtCAN3);
            this.Controls.Add(this.txtCAN2);
            this.Controls.Add(this.txtCAN1);
            this.Name = "OptionsControl";
            this.Size = new Size(640, 416);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// The lists are cleared first, so every call replaces rather than appends. Each row is
        /// then tested against exact button texts. For example, btnCAN2 reading "ID Ignore" with
        /// txtCAN2 holding "1A" leaves canIgnoreList as ["1A"] and the other CAN lists without that
        /// row.
        /// </summary>
        private void SaveOptions()
        {
            canMatchList.Clear();
            canIgnoreList.Clear();
            canDataList.Clear();
            gpsIgnoreList.Clear();
            gpsMatchList.Clear();

            if (btnCAN1.Text == "ID Match")
                canMatchList.Add(txtCAN1.Text);
            if (btnCAN2.Text == "ID Match")
                canMatchList.Add(txtCAN2.Text);
            if (btnCAN3.Text == "ID Match")
                canMatchList.Add(txtCAN3.Text);
            if (btnCAN4.Text == "ID Match")
                canMatchList.Add(txtCAN4.Text);
            if (btnCAN5.Text == "ID Match")
                canMatchList.Add(txtCAN5.Text);
            if (btnCAN6.Text == "ID Match")
                canMatchList.Add(txtCAN6.Text);
            if (btnCAN7.Text == "ID Match")
                canMatchList.Add(txtCAN7.Text);

            // A row reaches at most one list, because its button text can equal only one of the
            // compared strings.
            if (btnCAN1.Text == "ID Ignore")
                canIgnoreList.Add(txtCAN1.Text);
            if (btnCAN2.Text == "ID Ignore")
                canIgnoreList.Add(txtCAN2.Text);
            if (btnCAN3.Text == "ID Ignore")
                canIgnoreList.Add(txtCAN3.Text);
            if (btnCAN4.Text == "ID Ignore")
                canIgnoreList.Add(txtCAN4.Text);
            if (btnCAN5.Text == "ID Ignore")
                canIgnoreList.Add(txtCAN5.Text);
            if (btnCAN6.Text == "ID Ignore")
                canIgnoreList.Add(txtCAN6.Text);
            if (btnCAN7.Text == "ID Ignore")
                canIgnoreList.Add(txtCAN7.Text);

            if (btnCAN1.Text == "Data")
                canDataList.Add(txtCAN1.Text);
            if (btnCAN2.Text == "Data")
                canDataList.Add(txtCAN2.Text);
            if (btnCAN3.Text == "Data")
                canDataList.Add(txtCAN3.Text);
            if (btnCAN4.Text == "Data")
                canDataList.Add(txtCAN4.Text);
            if (btnCAN5.Text == "Data")
                canDataList.Add(txtCAN5.Text);
            if (btnCAN6.Text == "Data")
                canDataList.Add(txtCAN6.Text);
            if (btnCAN7.Text == "Data")
                canDataList.Add(txtCAN7.Text);
        
            // GPS buttons use "Match" and "Ignore", not the "ID " forms, so these tests never pick
            // up a CAN button's text.
            if (btnGPS1.Text == "Match")
                gpsMatchList.Add(txtGPS1.Text);
            if (btnGPS2.Text == "Match")
                gpsMatchList.Add(txtGPS2.Text);
            if (btnGPS3.Text == "Match")
                gpsMatchList.Add(txtGPS3.Text);
            if (btnGPS4.Text == "Match")
                gpsMatchList.Add(txtGPS4.Text);
            if (btnGPS5.Text == "Match")
                gpsMatchList.Add(txtGPS5.Text);
            if (btnGPS6.Text == "Match")
                gpsMatchList.Add(txtGPS6.Text);
            if (btnGPS7.Text == "Match")
                gpsMatchList.Add(txtGPS7.Text);

            if (btnGPS1.Text == "Ignore")
                gpsIgnoreList.Add(txtGPS1.Text);
            if (btnGPS2.Text == "Ignore")
                gpsIgnoreList.Add(txtGPS2.Text);
            if (btnGPS3.Text == "Ignore")
                gpsIgnoreList.Add(txtGPS3.Text);
            if (btnGPS4.Text == "Ignore")
                gpsIgnoreList.Add(txtGPS4.Text);
            if (btnGPS5.Text == "Ignore")
                gpsIgnoreList.Add(txtGPS5.Text);
            if (btnGPS6.Text == "Ignore")
                gpsIgnoreList.Add(txtGPS6.Text);
            if (btnGPS7.Text == "Ignore")
                gpsIgnoreList.Add(txtGPS7.Text);
        }

        /// <summary>
        /// Focus is moved to labelCAN before the dialog opens, so the box no longer holds focus.
        /// The next tap on the same box therefore raises GotFocus again. ShowDialog blocks, so
        /// SaveOptions reads the text only after the keypad closes. The cast assumes the handler is
        /// attached only to TextBoxes, as InitializeComponent does.
        /// </summary>
        private void txtCAN_GotFocus(object sender, EventArgs e)
        {
            labelCAN.Focus();
            HexPad hexPad = new HexPad(((TextBox)sender));
            hexPad.ShowDialog();
            hexPad.Dispose();

            SaveOptions();
        }

        /// <summary>
        /// This mirrors the CAN handler, but uses labelGPS as the focus target and opens an
        /// AlphaPad instead of a HexPad.
        /// </summary>
        private void txtGPS_GotFocus(object sender, EventArgs e)
        {
            labelGPS.Focus();
            AlphaPad alphaPad = new AlphaPad(((TextBox)sender));
            alphaPad.ShowDialog();
            alphaPad.Dispose();

            SaveOptions();
        }

        /// <summary>
        /// The cycle runs Off → ID Match → ID Ignore → Data → Off, so four taps return a row to
        /// where it started. Text outside these four stays unchanged, but the lists are still
        /// rebuilt.
        /// </summary>
        private void btnCAN_MouseUp(object sender, MouseEventArgs e)
        {
            if (!(sender is ButtonEx)) return;
            ButtonEx thisButton = (ButtonEx)sender;

            if (thisButton.Text == "Off")
                thisButton.Text = "ID Match";
            else if (thisButton.Text == "ID Match")
                thisButton.Text = "ID Ignore";
            else if (thisButton.Text == "ID Ignore")
                thisButton.Text = "Data";
            else if (thisButton.Text == "Data")
                thisButton.Text = "Off";

            SaveOptions();
        }

        /// <summary>
        /// GPS rows have a three-state cycle, Off → Match → Ignore → Off, with no Data state.
        /// </summary>
        private void btnGPS_MouseUp(object sender, MouseEventArgs e)
        {
            if (!(sender is ButtonEx)) return;
            ButtonEx thisButton = (ButtonEx)sender;

            if (thisButton.Text == "Off")
                thisButton.Text = "Match";
            else if (thisButton.Text == "Match")
                thisButton.Text = "Ignore";
            else if (thisButton.Text == "Ignore")
                thisButton.Text = "Off";

            SaveOptions();
        }
        /// <summary>
        /// Blanking every CAN box and setting every CAN button to "Off" leaves SaveOptions with no
        /// CAN row to add, so all three CAN lists end up empty. The GPS lists are rebuilt from GPS
        /// rows that were not touched.
        /// </summary>
        private void btnCANClear_MouseUp(object sender, MouseEventArgs e)
        {
            txtCAN1.Text = "";
            txtCAN2.Text = "";
            txtCAN3.Text = "";
            txtCAN4.Text = "";
            txtCAN5.Text = "";
            txtCAN6.Text = "";
            txtCAN7.Text = "";
            btnCAN1.Text = "Off";
            btnCAN2.Text = "Off";
            btnCAN3.Text = "Off";
            btnCAN4.Text = "Off";
            btnCAN5.Text = "Off";
            btnCAN6.Text = "Off";
            btnCAN7.Text = "Off";
            SaveOptions();
        }

        /// <summary>
        /// This is the GPS counterpart. After it runs, gpsMatchList and gpsIgnoreList are empty,
        /// and the CAN lists are rebuilt unchanged.
        /// </summary>
        private void btnGPSClear_MouseUp(object sender, MouseEventArgs e)
        {
            txtGPS1.Text = "";
            txtGPS2.Text = "";
            txtGPS3.Text = "";
            txtGPS4.Text = "";
            txtGPS5.Text = "";
            txtGPS6.Text = "";
            txtGPS7.Text = "";
            btnGPS1.Text = "Off";
            btnGPS2.Text = "Off";
            btnGPS3.Text = "Off";
            btnGPS4.Text = "Off";
            btnGPS5.Text = "Off";
            btnGPS6.Text = "Off";
            btnGPS7.Text = "Off";
            SaveOptions();
        }
    }
}
