namespace USBBootloaderHost
{
    partial class VersionControl
    {
        #region Codice generato da Progettazione componenti

        private void InitializeComponent()
        {
            this.info = new System.Windows.Forms.Label();
            this.firmware = new System.Windows.Forms.Label();
            this.microUsb = new System.Windows.Forms.Label();
            this.rs232 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // info
            // 
            this.info.ForeColor = System.Drawing.Color.Gray;
            this.info.Location = new System.Drawing.Point(20, 5);
            this.info.Name = "info";
            this.info.Size = new System.Drawing.Size(420, 180);
            // 
            // firmware
            // 
            this.firmware.ForeColor = System.Drawing.Color.Gray;
            this.firmware.Location = new System.Drawing.Point(450, 5);
            this.firmware.Name = "firmware";
            this.firmware.Size = new System.Drawing.Size(220, 40);
            // 
            // microUsb
            // 
            this.microUsb.Location = new System.Drawing.Point(450, 60);
            this.microUsb.Name = "microUsb";
            this.microUsb.Size = new System.Drawing.Size(100, 25);
            this.microUsb.Text = "micro USB";
            this.microUsb.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // rs232
            // 
            this.rs232.Location = new System.Drawing.Point(560, 60);
            this.rs232.Name = "rs232";
            this.rs232.Size = new System.Drawing.Size(100, 25);
            this.rs232.Text = "RS 232";
            this.rs232.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // VersionControl
            // 
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.info);
            this.Controls.Add(this.firmware);
            this.Controls.Add(this.microUsb);
            this.Controls.Add(this.rs232);
            this.Name = "VersionControl";
            this.Size = new System.Drawing.Size(683, 191);
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.Label info;
        private System.Windows.Forms.Label firmware;
        public System.Windows.Forms.Label microUsb;
        public System.Windows.Forms.Label rs232;
    }
}
