namespace eProComm
{
    partial class MainControl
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainControl));
            this.panelContainer = new System.Windows.Forms.Panel();
            this.btnFile = new Raven.Controls.ButtonEx();
            this.btnCancel = new Raven.Controls.ButtonEx();
            this.btnOptions = new Raven.Controls.ButtonEx();
            this.btnGPS = new Raven.Controls.ButtonEx();
            this.btnCAN = new Raven.Controls.ButtonEx();
            this.panelContainer.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelContainer
            // 
            this.panelContainer.BackColor = System.Drawing.Color.Black;
            this.panelContainer.Controls.Add(this.btnFile);
            this.panelContainer.Location = new System.Drawing.Point(0, 64);
            this.panelContainer.Name = "panelContainer";
            this.panelContainer.Size = new System.Drawing.Size(640, 416);
            // 
            // btnFile
            // 
            this.btnFile.BackColor = System.Drawing.Color.Black;
            this.btnFile.BorderSize = ((uint)(0u));
            this.btnFile.Font = new System.Drawing.Font("Arial", 16F, System.Drawing.FontStyle.Regular);
            this.btnFile.ForeColor = System.Drawing.Color.Black;
            this.btnFile.HighlightOnClick = false;
            this.btnFile.IconImage = ((System.Drawing.Image)(resources.GetObject("btnFile.IconImage")));
            this.btnFile.Location = new System.Drawing.Point(498, 344);
            this.btnFile.Name = "btnFile";
            this.btnFile.PressedImage = null;
            this.btnFile.Size = new System.Drawing.Size(64, 64);
            this.btnFile.TabIndex = 18;
            this.btnFile.Click += new System.EventHandler(this.btnFileMtn_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.BackColor = System.Drawing.Color.Black;
            this.btnCancel.BorderSize = ((uint)(0u));
            this.btnCancel.Font = new System.Drawing.Font("Arial", 16F, System.Drawing.FontStyle.Regular);
            this.btnCancel.ForeColor = System.Drawing.Color.Black;
            this.btnCancel.HighlightOnClick = false;
            this.btnCancel.IconImage = ((System.Drawing.Image)(resources.GetObject("btnCancel.IconImage")));
            this.btnCancel.Location = new System.Drawing.Point(568, 408);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.PressedImage = null;
            this.btnCancel.Size = new System.Drawing.Size(64, 64);
            this.btnCancel.TabIndex = 17;
            this.btnCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // btnOptions
            // 
            this.btnOptions.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(144)))), ((int)(((byte)(144)))), ((int)(((byte)(170)))));
            this.btnOptions.BorderSize = ((uint)(0u));
            this.btnOptions.Font = new System.Drawing.Font("Arial", 16F, System.Drawing.FontStyle.Regular);
            this.btnOptions.ForeColor = System.Drawing.Color.Black;
            this.btnOptions.HighlightOnClick = false;
            this.btnOptions.IconImage = ((System.Drawing.Image)(resources.GetObject("btnOptions.IconImage")));
            this.btnOptions.Location = new System.Drawing.Point(430, 0);
            this.btnOptions.Name = "btnOptions";
            this.btnOptions.PressedImage = null;
            this.btnOptions.Size = new System.Drawing.Size(210, 64);
            this.btnOptions.TabIndex = 16;
            this.btnOptions.Text = "Options";
            this.btnOptions.Click += new System.EventHandler(this.btnOptions_Click);
            // 
            // btnGPS
            // 
            this.btnGPS.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(144)))), ((int)(((byte)(144)))), ((int)(((byte)(170)))));
            this.btnGPS.BorderSize = ((uint)(0u));
            this.btnGPS.Font = new System.Drawing.Font("Arial", 16F, System.Drawing.FontStyle.Regular);
            this.btnGPS.ForeColor = System.Drawing.Color.Black;
            this.btnGPS.HighlightOnClick = false;
            this.btnGPS.IconImage = ((System.Drawing.Image)(resources.GetObject("btnGPS.IconImage")));
            this.btnGPS.Location = new System.Drawing.Point(210, 0);
            this.btnGPS.Name = "btnGPS";
            this.btnGPS.PressedImage = null;
            this.btnGPS.Size = new System.Drawing.Size(220, 64);
            this.btnGPS.TabIndex = 14;
            this.btnGPS.Text = "GPS Console";
            this.btnGPS.Click += new System.EventHandler(this.btnGPS_Click);
            // 
            // btnCAN
            // 
            this.btnCAN.BackColor = System.Drawing.Color.Black;
            this.btnCAN.BorderSize = ((uint)(0u));
            this.btnCAN.Font = new System.Drawing.Font("Arial", 16F, System.Drawing.FontStyle.Regular);
            this.btnCAN.ForeColor = System.Drawing.Color.White;
            this.btnCAN.HighlightOnClick = false;
            this.btnCAN.IconImage = ((System.Drawing.Image)(resources.GetObject("btnCAN.IconImage")));
            this.btnCAN.Location = new System.Drawing.Point(0, 0);
            this.btnCAN.Name = "btnCAN";
            this.btnCAN.PressedImage = null;
            this.btnCAN.Size = new System.Drawing.Size(210, 64);
            this.btnCAN.TabIndex = 15;
            this.btnCAN.Text = "CAN Console";
            this.btnCAN.Click += new System.EventHandler(this.btnCAN_Click);
            // 
            // MainControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.Color.Black;
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOptions);
            this.Controls.Add(this.panelContainer);
            this.Controls.Add(this.btnGPS);
            this.Controls.Add(this.btnCAN);
            this.Name = "MainControl";
            this.Size = new System.Drawing.Size(640, 480);
            this.panelContainer.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private Raven.Controls.ButtonEx btnCancel;
        private Raven.Controls.ButtonEx btnOptions;
        private System.Windows.Forms.Panel panelContainer;
        private Raven.Controls.ButtonEx btnGPS;
        private Raven.Controls.ButtonEx btnCAN;
        private Raven.Controls.ButtonEx btnFile;
    }
}
