using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Zalmevik.SolraFen.Util.UI
{
    /// <summary>
    /// A Yes/No warning with a "Do not show this message again" check box. The choice to suppress
    /// it is kept per user in the registry, under the name the caller gives.
    /// </summary>
    public class WarningWithCheckBox : Form
    {
        private PictureBox m_pictureIcon;
        private Label m_message;
        private CheckBox m_dontShowAgain;
        private Button m_yesButton;
        private Button m_noButton;

        public WarningWithCheckBox(string message)
        {
            m_pictureIcon = new PictureBox();
            m_message = new Label();
            m_dontShowAgain = new CheckBox();
            m_yesButton = new Button();
            m_noButton = new Button();
            SuspendLayout();

            m_pictureIcon.Location = new Point(12, 12);
            m_pictureIcon.Size = new Size(32, 32);
            m_message.Location = new Point(56, 12);
            m_message.Size = new Size(380, 120);
            m_message.Text = message;
            m_dontShowAgain.Location = new Point(56, 140);
            m_dontShowAgain.Size = new Size(380, 20);
            m_dontShowAgain.Text = "Do not show this message again";
            m_yesButton.Text = "&Yes";
            m_yesButton.DialogResult = DialogResult.Yes;
            m_yesButton.Location = new Point(280, 170);
            m_noButton.Text = "&No";
            m_noButton.DialogResult = DialogResult.No;
            m_noButton.Location = new Point(362, 170);

            Controls.AddRange(new Control[] { m_pictureIcon, m_message, m_dontShowAgain, m_yesButton, m_noButton });
            AcceptButton = m_yesButton;
            CancelButton = m_noButton;
            ClientSize = new Size(450, 205);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = Branding.Resources.CompanyName;
            ResumeLayout(false);
        }

        public PictureBox PictureIcon
        {
            get { return m_pictureIcon; }
        }

        /// <summary>
        /// Shows the dialog unless the user suppressed it under suppressKey before. Returns true
        /// when it was shown; DialogResult then holds the answer. Checking the box stores the
        /// suppression.
        /// </summary>
        public bool ShowIfRequired(string suppressKey)
        {
            using (RegistryKey key = Registry.GetCurrentUserRegistryKey(false))
            {
                if (key != null && Convert.ToInt32(key.GetValue(suppressKey, 0)) != 0)
                {
                    return false;
                }
            }

            ShowDialog();
            if (m_dontShowAgain.Checked)
            {
                using (RegistryKey key = Registry.GetCurrentUserRegistryKey(true))
                {
                    if (key != null)
                    {
                        key.SetValue(suppressKey, 1, RegistryValueKind.DWord);
                    }
                }
            }
            return true;
        }
    }
}
