namespace Zalmevik.DirectAudit
{
    partial class Notification
    {
        private System.ComponentModel.IContainer components = null;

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
            this.TextgroupBox = new System.Windows.Forms.GroupBox();
            this.Message = new System.Windows.Forms.TextBox();
            this.OK = new System.Windows.Forms.Button();
            this.BannerImage = new System.Windows.Forms.PictureBox();
            this.TextgroupBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.BannerImage)).BeginInit();
            this.SuspendLayout();
            // 
            // TextgroupBox
            // 
            this.TextgroupBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.TextgroupBox.Controls.Add(this.Message);
            this.TextgroupBox.Location = new System.Drawing.Point(4, 64);
            this.TextgroupBox.Name = "TextgroupBox";
            this.TextgroupBox.Size = new System.Drawing.Size(468, 182);
            this.TextgroupBox.TabIndex = 0;
            this.TextgroupBox.TabStop = false;
            // 
            // Message
            // 
            this.Message.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.Message.BackColor = System.Drawing.SystemColors.Window;
            this.Message.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Message.ForeColor = System.Drawing.SystemColors.WindowFrame;
            this.Message.ImeMode = System.Windows.Forms.ImeMode.Disable;
            this.Message.Location = new System.Drawing.Point(6, 12);
            this.Message.Multiline = true;
            this.Message.Name = "Message";
            this.Message.ReadOnly = true;
            this.Message.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.Message.Size = new System.Drawing.Size(456, 163);
            this.Message.TabIndex = 1;
            this.Message.Text = "Test Message";
            // 
            // OK
            // 
            this.OK.Location = new System.Drawing.Point(387, 256);
            this.OK.Name = "OK";
            this.OK.Size = new System.Drawing.Size(83, 26);
            this.OK.TabIndex = 0;
            this.OK.Text = "OK";
            this.OK.UseVisualStyleBackColor = true;
            this.OK.Click += new System.EventHandler(this.OK_Click);
            // 
            // BannerImage
            // 
            this.BannerImage.Enabled = false;
            this.BannerImage.Location = new System.Drawing.Point(4, 5);
            this.BannerImage.Name = "BannerImage";
            this.BannerImage.Size = new System.Drawing.Size(468, 60);
            this.BannerImage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.BannerImage.TabIndex = 2;
            this.BannerImage.TabStop = false;
            // 
            // Notification
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(476, 291);
            this.ControlBox = false;
            this.Controls.Add(this.BannerImage);
            this.Controls.Add(this.OK);
            this.Controls.Add(this.TextgroupBox);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "Notification";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Audit Notification";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.Notification_Load);
            this.TextgroupBox.ResumeLayout(false);
            this.TextgroupBox.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.BannerImage)).EndInit();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.GroupBox TextgroupBox;
        private System.Windows.Forms.Button OK;
        private System.Windows.Forms.PictureBox BannerImage;
        private System.Windows.Forms.TextBox Message;
    }
}
