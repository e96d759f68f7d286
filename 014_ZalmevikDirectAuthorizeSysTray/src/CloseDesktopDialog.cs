/*
 * A WinForms dialog asks what to do when programs keep the desktop from closing: Retry, Force
 * Close or Cancel. Retry and a confirmed Force Close both end the dialog with DialogResult.OK, so
 * callers must read IsForceClose to tell them apart.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
namespace Zalmevik.DirectAuthorize.SysTray
{
    public class CloseDesktopDialog : Form
    {
        private Label label1;
        private Button m_cancel;
        private Button m_force;
        private Button m_retry;
        private Label label2;
        private PictureBox pictureBox1;
        /// <summary>
        /// Becomes true only after the user confirms a force close, and goes back to false if they
        /// decline.
        /// </summary>
        private bool isForceClose;
        private IContainer components = null;
        public CloseDesktopDialog()
        {
            this.InitializeComponent();
        }
        public bool IsForceClose
        {
            get
            {
                return this.isForceClose;
            }
            private set
            {
                this.isForceClose = value;
            }
        }
        private void m_force_Click(object sender, EventArgs e)
        {
            if (global::Zalmevik.Cfw.Windows.MessageBox.ShowWarningQuestion(global::Zalmevik.DirectAuthorize.SysTray.Properties.Resources.ConfirmForceCloseDesktop) == DialogResult.Yes)
            {
                this.IsForceClose = true;
                base.DialogResult = DialogResult.OK;
            }
            else
            {
                this.IsForceClose = false;
                // DialogResult.None keeps the modal dialog open, so declining the confirmation
                // returns the user to the three choices.
                base.DialogResult = DialogResult.None;
            }
        }
        private void m_retry_Click(object sender, EventArgs e)
        {
            base.DialogResult = DialogResult.OK;
        }
        private void CloseDesktopDialog_Load(object sender, EventArgs e)
        {
            base.TopMost = false;
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Enter triggers Retry as the AcceptButton, and Esc returns DialogResult.Cancel through
        /// the CancelButton.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager componentResourceManager = new ComponentResourceManager(typeof(CloseDesktopDialog));
            this.label1 = new Label();
            this.m_cancel = new Button();
            this.m_force = new Button();
            this.m_retry = new Button();
            this.label2 = new Label();
            this.pictureBox1 = new PictureBox();
            ((ISupportInitialize)this.pictureBox1).BeginInit();
            base.SuspendLayout();
            this.label1.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
            this.label1.Location = new Point(12, 61);
            this.label1.Name = "label1";
            this.label1.Size = new Size(446, 72);
            this.label1.TabIndex = 1;
            this.label1.Text = componentResourceManager.GetString("label1.Text");
            this.m_cancel.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
            this.m_cancel.DialogResult = DialogResult.Cancel;
            this.m_cancel.Location = new Point(383, 140);
            this.m_cancel.Name = "m_cancel";
            this.m_cancel.Size = new Size(75, 23);
            this.m_cancel.TabIndex = 4;
            this.m_cancel.Text = "Cancel";
            this.m_cancel.UseVisualStyleBackColor = true;
            this.m_force.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
            this.m_force.Location = new Point(302, 140);
            this.m_force.Name = "m_force";
            this.m_force.Size = new Size(75, 23);
            this.m_force.TabIndex = 3;
            this.m_force.Text = "Force Close";
            this.m_force.UseVisualStyleBackColor = true;
            this.m_force.Click += new EventHandler(this.m_force_Click);
            this.m_retry.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
            this.m_retry.Location = new Point(221, 140);
            this.m_retry.Name = "m_retry";
            this.m_retry.Size = new Size(75, 23);
            this.m_retry.TabIndex = 2;
            this.m_retry.Text = "Retry";
            this.m_retry.UseVisualStyleBackColor = true;
            this.m_retry.Click += new EventHandler(this.m_retry_Click);
            this.label2.Anchor = (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right);
            this.label2.Location = new Point(75, 20);
            this.label2.Name = "label2";
            this.label2.Size = new Size(383, 29);
            this.label2.TabIndex = 0;
            this.label2.Text = "One or more programs are waiting for response from you and preventing the desktop from closing.";
            this.pictureBox1.Image = (Image)componentResourceManager.GetObject("pictureBox1.Image");
            this.pictureBox1.Location = new Point(24, 15);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new Size(36, 34);
            this.pictureBox1.TabIndex = 5;
            this.pictureBox1.TabStop = false;
            base.AcceptButton = this.m_retry;
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.CancelButton = this.m_cancel;
            base.ClientSize = new Size(470, 175);
            base.Controls.Add(this.pictureBox1);
            base.Controls.Add(this.label2);
            base.Controls.Add(this.m_retry);
            base.Controls.Add(this.m_force);
            base.Controls.Add(this.m_cancel);
            base.Controls.Add(this.label1);
            base.FormBorderStyle = FormBorderStyle.FixedDialog;
            base.Icon = (Icon)componentResourceManager.GetObject("$this.Icon");
            base.MaximizeBox = false;
            base.MinimizeBox = false;
            base.Name = "CloseDesktopDialog";
            base.ShowIcon = false;
            base.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Close Desktop";
            base.TopMost = true;
            base.Load += new EventHandler(this.CloseDesktopDialog_Load);
            ((ISupportInitialize)this.pictureBox1).EndInit();
            base.ResumeLayout(false);
        }
    }
}
