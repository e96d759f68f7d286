using System;
using System.Drawing;
using System.Windows.Forms;
using Ironring.Management.MMC;

namespace Zalmevik.SolraFen.Util.UI
{
    /// <summary>
    /// A Windows Forms property sheet: one tab per property page, with OK and Cancel.
    /// </summary>
    public class PropertySheet : Form
    {
        private TabControl m_tabs;
        private Button m_okButton;
        private Button m_cancelButton;

        public PropertySheet()
        {
            m_tabs = new TabControl();
            m_okButton = new Button();
            m_cancelButton = new Button();
            Panel buttons = new Panel();
            SuspendLayout();

            m_tabs.Dock = DockStyle.Fill;
            m_okButton.Text = "OK";
            m_okButton.DialogResult = DialogResult.OK;
            m_okButton.Location = new Point(232, 8);
            m_cancelButton.Text = "Cancel";
            m_cancelButton.DialogResult = DialogResult.Cancel;
            m_cancelButton.Location = new Point(316, 8);
            buttons.Dock = DockStyle.Bottom;
            buttons.Height = 40;
            buttons.Controls.Add(m_okButton);
            buttons.Controls.Add(m_cancelButton);

            Controls.Add(m_tabs);
            Controls.Add(buttons);
            AcceptButton = m_okButton;
            CancelButton = m_cancelButton;
            ClientSize = new Size(400, 420);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ResumeLayout(false);
        }

        /// <summary>
        /// Adds the page as a new tab, titled with the page's text.
        /// </summary>
        public void AddPage(PropertyPage page)
        {
            TabPage tab = new TabPage(page.Text);
            page.Dock = DockStyle.Fill;
            tab.Controls.Add(page);
            m_tabs.TabPages.Add(tab);
        }
    }
}
