namespace BradaVel
{
    partial class EvmeriaUpdateEvents
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(EvmeriaUpdateEvents));
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.pictureBox2 = new System.Windows.Forms.PictureBox();
            this.WellBeingSidePanel = new System.Windows.Forms.Panel();
            this.AutomatedInstallPanel = new System.Windows.Forms.Panel();
            this.InstallProgressLabel = new System.Windows.Forms.Label();
            this.label11 = new System.Windows.Forms.Label();
            this.AutomatedInstallEventsWorker = new System.ComponentModel.BackgroundWorker();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
            this.WellBeingSidePanel.SuspendLayout();
            this.AutomatedInstallPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            this.pictureBox1.BackColor = System.Drawing.Color.Transparent;
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(-5, 91);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(198, 113);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pictureBox1.TabIndex = 1;
            this.pictureBox1.TabStop = false;
            // 
            // pictureBox2
            // 
            this.pictureBox2.BackColor = System.Drawing.Color.Transparent;
            this.pictureBox2.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox2.Image")));
            this.pictureBox2.Location = new System.Drawing.Point(33, 4);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new System.Drawing.Size(120, 86);
            this.pictureBox2.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBox2.TabIndex = 3;
            this.pictureBox2.TabStop = false;
            // 
            // WellBeingSidePanel
            // 
            this.WellBeingSidePanel.BackColor = System.Drawing.Color.White;
            this.WellBeingSidePanel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.WellBeingSidePanel.Controls.Add(this.pictureBox1);
            this.WellBeingSidePanel.Controls.Add(this.pictureBox2);
            this.WellBeingSidePanel.Location = new System.Drawing.Point(13, 15);
            this.WellBeingSidePanel.Name = "WellBeingSidePanel";
            this.WellBeingSidePanel.Size = new System.Drawing.Size(186, 215);
            this.WellBeingSidePanel.TabIndex = 4;
            // 
            // AutomatedInstallPanel
            // 
            this.AutomatedInstallPanel.BackColor = System.Drawing.Color.White;
            this.AutomatedInstallPanel.Controls.Add(this.InstallProgressLabel);
            this.AutomatedInstallPanel.Controls.Add(this.label11);
            this.AutomatedInstallPanel.Location = new System.Drawing.Point(211, 15);
            this.AutomatedInstallPanel.Name = "AutomatedInstallPanel";
            this.AutomatedInstallPanel.Size = new System.Drawing.Size(425, 215);
            this.AutomatedInstallPanel.TabIndex = 10;
            // 
            // InstallProgressLabel
            // 
            this.InstallProgressLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.InstallProgressLabel.BackColor = System.Drawing.Color.Transparent;
            this.InstallProgressLabel.Font = new System.Drawing.Font("Roboto", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.InstallProgressLabel.ForeColor = System.Drawing.Color.MidnightBlue;
            this.InstallProgressLabel.Location = new System.Drawing.Point(45, 61);
            this.InstallProgressLabel.Name = "InstallProgressLabel";
            this.InstallProgressLabel.Size = new System.Drawing.Size(334, 137);
            this.InstallProgressLabel.TabIndex = 1;
            this.InstallProgressLabel.Text = "Please wait...";
            this.InstallProgressLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // label11
            // 
            this.label11.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.label11.BackColor = System.Drawing.Color.Transparent;
            this.label11.Font = new System.Drawing.Font("Roboto", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label11.ForeColor = System.Drawing.Color.MidnightBlue;
            this.label11.Location = new System.Drawing.Point(3, 2);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(419, 75);
            this.label11.TabIndex = 0;
            this.label11.Text = "Installation Progress";
            this.label11.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // AutomatedInstallEventsWorker
            // 
            this.AutomatedInstallEventsWorker.WorkerSupportsCancellation = true;
            this.AutomatedInstallEventsWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.AutomatedInstallEventsWorker_DoWork);
            // 
            // EvmeriaUpdateEvents
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.ClientSize = new System.Drawing.Size(649, 244);
            this.Controls.Add(this.WellBeingSidePanel);
            this.Controls.Add(this.AutomatedInstallPanel);
            this.DoubleBuffered = true;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "EvmeriaIMInstallerLteEvents";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Evmeria Regulator TLS 1.2 Update";
            this.Load += new System.EventHandler(this.EvmeriaUpdateEvents_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
            this.WellBeingSidePanel.ResumeLayout(false);
            this.WellBeingSidePanel.PerformLayout();
            this.AutomatedInstallPanel.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.PictureBox pictureBox2;
        private System.Windows.Forms.Panel WellBeingSidePanel;
        private System.Windows.Forms.Panel AutomatedInstallPanel;
        private System.Windows.Forms.Label InstallProgressLabel;
        private System.Windows.Forms.Label label11;
        private System.ComponentModel.BackgroundWorker AutomatedInstallEventsWorker;
    }
}
