namespace Zalmevik.DirectAuthorize.SysTray
{
    partial class OptionsDialog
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
            this.m_ok = new System.Windows.Forms.Button();
            this.m_cancel = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.m_modifiers = new System.Windows.Forms.ComboBox();
            this.m_specifier = new System.Windows.Forms.ComboBox();
            this.m_enableHotKey = new System.Windows.Forms.CheckBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.m_hotKeyPanel = new System.Windows.Forms.Panel();
            this.m_optionTabs = new System.Windows.Forms.TabControl();
            this.m_hotkeyTab = new System.Windows.Forms.TabPage();
            this.m_hotKeyPanel.SuspendLayout();
            this.m_optionTabs.SuspendLayout();
            this.m_hotkeyTab.SuspendLayout();
            this.SuspendLayout();
            // 
            // m_ok
            // 
            this.m_ok.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.m_ok.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.m_ok.Location = new System.Drawing.Point(230, 430);
            this.m_ok.Name = "m_ok";
            this.m_ok.Size = new System.Drawing.Size(75, 23);
            this.m_ok.TabIndex = 1;
            this.m_ok.Text = "OK";
            this.m_ok.UseVisualStyleBackColor = true;
            this.m_ok.Click += new System.EventHandler(this.m_ok_Click);
            // 
            // m_cancel
            // 
            this.m_cancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.m_cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.m_cancel.Location = new System.Drawing.Point(311, 430);
            this.m_cancel.Name = "m_cancel";
            this.m_cancel.Size = new System.Drawing.Size(75, 23);
            this.m_cancel.TabIndex = 2;
            this.m_cancel.Text = "Cancel";
            this.m_cancel.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.label1.Location = new System.Drawing.Point(6, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(361, 31);
            this.label1.TabIndex = 0;
            this.label1.Text = "You can switch between desktops by using a hotkey. Please specify the hotkey modifiers and desktop specifier in below.";
            // 
            // m_modifiers
            // 
            this.m_modifiers.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.m_modifiers.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.m_modifiers.FormattingEnabled = true;
            this.m_modifiers.Location = new System.Drawing.Point(84, 5);
            this.m_modifiers.Name = "m_modifiers";
            this.m_modifiers.Size = new System.Drawing.Size(264, 21);
            this.m_modifiers.TabIndex = 1;
            // 
            // m_specifier
            // 
            this.m_specifier.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.m_specifier.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.m_specifier.FormattingEnabled = true;
            this.m_specifier.Location = new System.Drawing.Point(84, 32);
            this.m_specifier.Name = "m_specifier";
            this.m_specifier.Size = new System.Drawing.Size(264, 21);
            this.m_specifier.TabIndex = 3;
            // 
            // m_enableHotKey
            // 
            this.m_enableHotKey.AutoSize = true;
            this.m_enableHotKey.Location = new System.Drawing.Point(9, 46);
            this.m_enableHotKey.Name = "m_enableHotKey";
            this.m_enableHotKey.Size = new System.Drawing.Size(94, 17);
            this.m_enableHotKey.TabIndex = 1;
            this.m_enableHotKey.Text = "&Enable hotkey";
            this.m_enableHotKey.UseVisualStyleBackColor = true;
            this.m_enableHotKey.CheckedChanged += new System.EventHandler(this.m_enableHotKey_CheckedChanged);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(-3, 8);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(52, 13);
            this.label2.TabIndex = 0;
            this.label2.Text = "&Modifiers:";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(-3, 35);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(51, 13);
            this.label3.TabIndex = 2;
            this.label3.Text = "&Specifier:";
            // 
            // m_hotKeyPanel
            // 
            this.m_hotKeyPanel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.m_hotKeyPanel.Controls.Add(this.label2);
            this.m_hotKeyPanel.Controls.Add(this.label3);
            this.m_hotKeyPanel.Controls.Add(this.m_modifiers);
            this.m_hotKeyPanel.Controls.Add(this.m_specifier);
            this.m_hotKeyPanel.Enabled = false;
            this.m_hotKeyPanel.Location = new System.Drawing.Point(9, 69);
            this.m_hotKeyPanel.Name = "m_hotKeyPanel";
            this.m_hotKeyPanel.Size = new System.Drawing.Size(351, 59);
            this.m_hotKeyPanel.TabIndex = 2;
            // 
            // m_optionTabs
            // 
            this.m_optionTabs.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.m_optionTabs.Controls.Add(this.m_hotkeyTab);
            this.m_optionTabs.Location = new System.Drawing.Point(12, 12);
            this.m_optionTabs.Name = "m_optionTabs";
            this.m_optionTabs.SelectedIndex = 0;
            this.m_optionTabs.Size = new System.Drawing.Size(374, 412);
            this.m_optionTabs.TabIndex = 0;
            // 
            // m_hotkeyTab
            // 
            this.m_hotkeyTab.Controls.Add(this.label1);
            this.m_hotkeyTab.Controls.Add(this.m_hotKeyPanel);
            this.m_hotkeyTab.Controls.Add(this.m_enableHotKey);
            this.m_hotkeyTab.Location = new System.Drawing.Point(4, 22);
            this.m_hotkeyTab.Name = "m_hotkeyTab";
            this.m_hotkeyTab.Padding = new System.Windows.Forms.Padding(3);
            this.m_hotkeyTab.Size = new System.Drawing.Size(366, 386);
            this.m_hotkeyTab.TabIndex = 0;
            this.m_hotkeyTab.Text = "Hotkey";
            this.m_hotkeyTab.UseVisualStyleBackColor = true;
            // 
            // OptionsDialog
            // 
            this.AcceptButton = this.m_ok;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.m_cancel;
            this.ClientSize = new System.Drawing.Size(398, 465);
            this.Controls.Add(this.m_optionTabs);
            this.Controls.Add(this.m_cancel);
            this.Controls.Add(this.m_ok);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "OptionsDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Options";
            this.Load += new System.EventHandler(this.OptionsDialog_Load);
            this.m_hotKeyPanel.ResumeLayout(false);
            this.m_hotKeyPanel.PerformLayout();
            this.m_optionTabs.ResumeLayout(false);
            this.m_hotkeyTab.ResumeLayout(false);
            this.m_hotkeyTab.PerformLayout();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Button m_ok;
        private System.Windows.Forms.Button m_cancel;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ComboBox m_modifiers;
        private System.Windows.Forms.ComboBox m_specifier;
        private System.Windows.Forms.CheckBox m_enableHotKey;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Panel m_hotKeyPanel;
        private System.Windows.Forms.TabControl m_optionTabs;
        private System.Windows.Forms.TabPage m_hotkeyTab;
    }
}
