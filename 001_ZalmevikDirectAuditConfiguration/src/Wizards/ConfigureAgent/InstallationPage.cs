using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Zalmevik.Cfw;
using Zalmevik.DirectAudit.Common.Logic;
using Zalmevik.DirectAudit.Common.Logic.Api.AD;
using Zalmevik.SolraFen.Util.UI;

namespace Zalmevik.DirectAudit.Configuration.Wizards.ConfigureAgent
{
    /// <summary>
    /// The wizard's page: the installation to join, picked from those published in the directory
    /// or typed as its id, and the spool folder.
    /// </summary>
    internal class InstallationPage : WizardPage
    {
        private readonly ComboBox m_installation = new ComboBox();
        private readonly TextBox m_spoolDir = new TextBox();
        /// <summary>
        /// Maps each published installation's display name to its id. A later installation with the
        /// same name replaces the earlier id, but both names stay in the list.
        /// </summary>
        private readonly Dictionary<string, Guid> m_published = new Dictionary<string, Guid>();

        public InstallationPage()
        {
            HeaderTitle = "Installation";
            HeaderDescription = "Choose the installation this computer joins.";
            m_mainPanel.Controls.Add(new Label { Text = "Installation (name or id):", Location = new Point(12, 12), AutoSize = true });
            m_installation.Location = new Point(12, 32);
            m_installation.Width = 360;
            m_mainPanel.Controls.Add(m_installation);
            m_mainPanel.Controls.Add(new Label { Text = "Spool folder:", Location = new Point(12, 64), AutoSize = true });
            m_spoolDir.Location = new Point(12, 84);
            m_spoolDir.Width = 360;
            m_mainPanel.Controls.Add(m_spoolDir);
            // The null check is needed because the constructor sets the text while the page is not
            // yet in a wizard. Refresh makes the wizard read IsValid again.
            m_installation.TextChanged += (sender, e) => { if (Wizard != null) Wizard.Refresh(); };

            Guid current = AgentSettings.InstallationId;
            // A missing id shows as empty text, so the page starts invalid until an installation
            // is chosen or typed.
            m_installation.Text = current == Guid.Empty ? string.Empty : current.ToString();
            m_spoolDir.Text = AgentSettings.SpoolDir ?? string.Empty;
            LoadPublishedInstallations();
        }

        /// <summary>
        /// A directory that cannot be reached only leaves the list empty and logs a warning; an id
        /// can still be typed.
        /// </summary>
        private void LoadPublishedInstallations()
        {
            try
            {
                using (Provider provider = new Provider())
                {
                    provider.Connect(SystemInfo.GetDomainName());
                    foreach (Installation installation in provider.FindInstallations())
                    {
                        m_published[installation.Name] = installation.Id;
                        m_installation.Items.Add(installation.Name);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warning("Unable to list the installations of the directory: {0}", e.Message);
            }
        }

        /// <summary>
        /// The chosen installation's id; Guid.Empty when the text names none.
        /// </summary>
        public Guid InstallationId
        {
            get
            {
                Guid id;
                // A published name is looked up before the text is parsed as an id, so a name that
                // happens to parse as a GUID resolves to its published id.
                if (m_published.TryGetValue(m_installation.Text, out id) || Guid.TryParse(m_installation.Text, out id))
                {
                    return id;
                }
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Next is allowed only while the text resolves to a non-empty id.
        /// </summary>
        public override bool IsValid
        {
            get { return InstallationId != Guid.Empty; }
        }

        public void Save()
        {
            AgentSettings.InstallationId = InstallationId;
            // An empty spool folder leaves the stored value as it is; this page cannot clear it.
            if (!string.IsNullOrEmpty(m_spoolDir.Text))
            {
                AgentSettings.SpoolDir = m_spoolDir.Text;
            }
            Log.Information("Agent configured to join installation {0}", InstallationId);
        }
    }
}
