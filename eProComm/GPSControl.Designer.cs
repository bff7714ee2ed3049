namespace eProComm
{
    partial class GPSControl
    {
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region 组件设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.listBoxGPS = new System.Windows.Forms.ListBox();
            this.updateTimer = new System.Windows.Forms.Timer(this.components);
            this.btnClear = new Raven.Controls.ButtonEx();
            this.btnScroll = new Raven.Controls.ButtonEx();
            this.btnPlayPause = new Raven.Controls.ButtonEx();
            this.SuspendLayout();
            // 
            // listBoxGPS
            // 
            this.listBoxGPS.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.listBoxGPS.BackColor = System.Drawing.SystemColors.Window;
            this.listBoxGPS.Font = new System.Drawing.Font("Arial", 10F, System.Drawing.FontStyle.Regular);
            this.listBoxGPS.Location = new System.Drawing.Point(0, 0);
            this.listBoxGPS.Name = "listBoxGPS";
            this.listBoxGPS.Size = new System.Drawing.Size(640, 347);
            this.listBoxGPS.TabIndex = 16;
            // 
            // updateTimer
            // 
            this.updateTimer.Enabled = true;
            this.updateTimer.Interval = 250;
            this.updateTimer.Tick += new System.EventHandler(this.updateTimer_Tick);
            // 
            // btnClear
            // 
            this.btnClear.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(128)))), ((int)(((byte)(192)))), ((int)(((byte)(255)))));
            this.btnClear.BkgndImage = null;
            this.btnClear.BorderSize = ((uint)(1u));
            this.btnClear.Font = new System.Drawing.Font("Arial", 16F, System.Drawing.FontStyle.Regular);
            this.btnClear.ForeColor = System.Drawing.Color.Black;
            this.btnClear.HighlightOnClick = true;
            this.btnClear.IconImage = null;
            this.btnClear.Location = new System.Drawing.Point(249, 347);
            this.btnClear.Name = "btnClear";
            this.btnClear.PressedImage = null;
            this.btnClear.Size = new System.Drawing.Size(122, 64);
            this.btnClear.TabIndex = 22;
            this.btnClear.Text = "Clear";
            this.btnClear.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.btnClear.MouseUp += new System.Windows.Forms.MouseEventHandler(this.btnClear_MouseUp);
            // 
            // btnScroll
            // 
            this.btnScroll.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(128)))), ((int)(((byte)(192)))), ((int)(((byte)(255)))));
            this.btnScroll.BkgndImage = null;
            this.btnScroll.BorderSize = ((uint)(1u));
            this.btnScroll.Font = new System.Drawing.Font("Arial", 16F, System.Drawing.FontStyle.Regular);
            this.btnScroll.ForeColor = System.Drawing.Color.Black;
            this.btnScroll.HighlightOnClick = true;
            this.btnScroll.IconImage = null;
            this.btnScroll.Location = new System.Drawing.Point(126, 347);
            this.btnScroll.Name = "btnScroll";
            this.btnScroll.PressedImage = null;
            this.btnScroll.Size = new System.Drawing.Size(122, 64);
            this.btnScroll.TabIndex = 21;
            this.btnScroll.Text = "Scroll ON";
            this.btnScroll.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.btnScroll.MouseUp += new System.Windows.Forms.MouseEventHandler(this.btnScroll_MouseUp);
            // 
            // btnPlayPause
            // 
            this.btnPlayPause.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(128)))), ((int)(((byte)(192)))), ((int)(((byte)(255)))));
            this.btnPlayPause.BkgndImage = null;
            this.btnPlayPause.BorderSize = ((uint)(1u));
            this.btnPlayPause.Font = new System.Drawing.Font("Arial", 16F, System.Drawing.FontStyle.Regular);
            this.btnPlayPause.ForeColor = System.Drawing.Color.Black;
            this.btnPlayPause.HighlightOnClick = true;
            this.btnPlayPause.IconImage = null;
            this.btnPlayPause.Location = new System.Drawing.Point(3, 347);
            this.btnPlayPause.Name = "btnPlayPause";
            this.btnPlayPause.PressedImage = null;
            this.btnPlayPause.Size = new System.Drawing.Size(122, 64);
            this.btnPlayPause.TabIndex = 20;
            this.btnPlayPause.Text = "Pause";
            this.btnPlayPause.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.btnPlayPause.MouseUp += new System.Windows.Forms.MouseEventHandler(this.btnPlayPause_MouseUp);
            // 
            // GPSControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.Color.Black;
            this.Controls.Add(this.btnClear);
            this.Controls.Add(this.btnScroll);
            this.Controls.Add(this.btnPlayPause);
            this.Controls.Add(this.listBoxGPS);
            this.Name = "GPSControl";
            this.Size = new System.Drawing.Size(640, 416);
            this.ResumeLayout(false);

        }

        #endregion

        public System.Windows.Forms.ListBox listBoxGPS;
        private Raven.Controls.ButtonEx btnClear;
        private Raven.Controls.ButtonEx btnScroll;
        private Raven.Controls.ButtonEx btnPlayPause;
        private System.Windows.Forms.Timer updateTimer;
    }
}
