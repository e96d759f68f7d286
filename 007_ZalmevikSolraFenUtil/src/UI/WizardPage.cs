using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Zalmevik.SolraFen.Util.UI
{
    /// <summary>
    /// One page of a Wizard: a header (title, description, icon) above a main panel that a
    /// derived page fills. Pages are linked through NextPage and PreviousPage; the Wizard calls
    /// OnNext, OnBack and OnPageActive as the user moves.
    /// </summary>
    public class WizardPage : UserControl
    {
        protected Panel m_headerPanel;
        protected Label m_headerTitle;
        protected Label m_headerDescription;
        protected PictureBox m_headerIcon;
        protected Panel m_mainPanel;
        /// <summary>
        /// Margins around the main panel, left of it and below the header.
        /// </summary>
        protected Panel panel2;
        protected Panel panel3;
        protected HelpProvider m_helpProvider;

        /// <summary>
        /// The next page in the wizard; null on the last page.
        /// </summary>
        [Browsable(false)]
        public WizardPage NextPage;

        /// <summary>
        /// The previous page in the wizard; null on the first page.
        /// </summary>
        [Browsable(false)]
        public WizardPage PreviousPage;

        /// <summary>
        /// The wizard that shows this page; set when the page is shown.
        /// </summary>
        [Browsable(false)]
        public Wizard Wizard;

        public WizardPage()
        {
            m_helpProvider = new HelpProvider();
            m_headerPanel = new Panel();
            m_headerTitle = new Label();
            m_headerDescription = new Label();
            m_headerIcon = new PictureBox();
            m_mainPanel = new Panel();
            panel2 = new Panel();
            panel3 = new Panel();
            SuspendLayout();

            m_headerTitle.Font = new Font(Font, FontStyle.Bold);
            m_headerTitle.Location = new Point(12, 8);
            m_headerTitle.Size = new Size(380, 16);
            m_headerDescription.Location = new Point(24, 28);
            m_headerDescription.Size = new Size(368, 28);
            m_headerIcon.Location = new Point(400, 6);
            m_headerIcon.Size = new Size(48, 48);
            m_headerPanel.BackColor = Color.White;
            m_headerPanel.Dock = DockStyle.Top;
            m_headerPanel.Height = 60;
            m_headerPanel.Controls.Add(m_headerTitle);
            m_headerPanel.Controls.Add(m_headerDescription);
            m_headerPanel.Controls.Add(m_headerIcon);

            panel3.Dock = DockStyle.Top;
            panel3.Height = 8;
            panel2.Dock = DockStyle.Left;
            panel2.Width = 8;
            m_mainPanel.Dock = DockStyle.Fill;

            Controls.Add(m_mainPanel);
            Controls.Add(panel2);
            Controls.Add(panel3);
            Controls.Add(m_headerPanel);
            Size = new Size(460, 300);
            ResumeLayout(false);
        }

        /// <summary>
        /// The title shown in the page header.
        /// </summary>
        public string HeaderTitle
        {
            get { return m_headerTitle.Text; }
            set { m_headerTitle.Text = value; }
        }

        /// <summary>
        /// The description shown under the title.
        /// </summary>
        public string HeaderDescription
        {
            get { return m_headerDescription.Text; }
            set { m_headerDescription.Text = value; }
        }

        /// <summary>
        /// Whether the page holds valid input; the Wizard enables Next only when it does.
        /// </summary>
        [Browsable(false)]
        public virtual bool IsValid
        {
            get { return true; }
        }

        /// <summary>
        /// Raised before the wizard leaves this page forward; set Cancel to stay.
        /// </summary>
        public event Wizard.WizardEventHandler Next;

        /// <summary>
        /// Raised before the wizard leaves this page backward; set Cancel to stay.
        /// </summary>
        public event Wizard.WizardEventHandler Back;

        /// <summary>
        /// Raised when the page becomes the current page.
        /// </summary>
        public event Wizard.WizardEventHandler PageActive;

        public virtual void OnNext(object sender, Wizard.WizardEventArgs e)
        {
            if (Next != null)
            {
                Next(sender, e);
            }
        }

        public virtual void OnBack(object sender, Wizard.WizardEventArgs e)
        {
            if (Back != null)
            {
                Back(sender, e);
            }
        }

        public virtual void OnPageActive(object sender, Wizard.WizardEventArgs e)
        {
            if (PageActive != null)
            {
                PageActive(sender, e);
            }
        }
    }
}
