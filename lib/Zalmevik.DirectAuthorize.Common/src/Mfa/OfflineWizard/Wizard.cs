using System;
using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Zalmevik.Cfw;
using Zalmevik.SolraFen.Util.UI;

namespace Zalmevik.DirectAuthorize.Mfa.OfflineWizard
{
    /// <summary>
    /// The offline multi-factor authentication wizard that the offline notice opens, in the wizard
    /// frame of Zalmevik.SolraFen.Util.UI: it sets up the offline passcode of the user who runs it.
    /// It makes a new random shared token and shows it as an authenticator app takes it (a base-32
    /// secret of a time-based code); on Finish the agent saves it for the user once the passcode
    /// typed from the app matches. A wrong passcode, or the agent's error, is shown and the wizard
    /// stays open.
    /// </summary>
    public class Wizard : Zalmevik.SolraFen.Util.UI.Wizard
    {
        private readonly byte[] m_sharedToken = new byte[20];
        private readonly TextBox m_passcode = new TextBox { Location = new Point(80, 6), Width = 100, MaxLength = 6 };

        public Wizard()
            : base("Offline Passcode")
        {
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(m_sharedToken);
            var secret = ToBase32(m_sharedToken);
            var page = new WizardSummaryPage();
            page.HeaderTitle = "Offline multi-factor authentication";
            page.HeaderDescription =
                "Roles that require multi-factor authentication ask for this passcode when the authentication service cannot be reached.";
            page.Summary = "Add this key to your authenticator app (time-based, 6 digits):\n\n    " + secret +
                "\n\nor open this link with the app:\n\n    otpauth://totp/" + Uri.EscapeDataString(Environment.UserName) + "?secret=" + secret +
                "\n\nThen type the passcode that the app shows and click Finish.";
            var passcodePanel = new Panel { Dock = DockStyle.Bottom, Height = 32 };
            passcodePanel.Controls.Add(new Label { Text = "Passcode:", Location = new Point(8, 9), AutoSize = true });
            passcodePanel.Controls.Add(m_passcode);
            page.Controls.Add(passcodePanel);
            FirstWizardPage = page;
            Finish += SaveSharedToken;
        }

        private void SaveSharedToken(object sender, WizardEventArgs e)
        {
            string message = "The passcode is not correct. Type the passcode that your authenticator app shows now.";
            try
            {
                if (Agent.Client.Client.SetOfflinePasscode(Convert.ToBase64String(m_sharedToken), m_passcode.Text.Trim()))
                    return;
            }
            catch (ZalmevikException ex)
            {
                message = ex.Message;
            }
            MessageBox.Show(this, message, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            e.Cancel = true;
        }

        /// <summary>
        /// Base 32 of RFC 4648 of a whole number of 5-byte groups (no padding).
        /// </summary>
        private static string ToBase32(byte[] data)
        {
            const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
            var text = new StringBuilder();
            int buffer = 0, bits = 0;
            foreach (var b in data)
            {
                buffer = (buffer << 8) | b;
                for (bits += 8; bits >= 5; bits -= 5)
                    text.Append(Alphabet[(buffer >> (bits - 5)) & 31]);
            }
            return text.ToString();
        }
    }
}
