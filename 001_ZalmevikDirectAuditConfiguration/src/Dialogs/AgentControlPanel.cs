using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Zalmevik.Cfw;
using Zalmevik.DirectAudit.Common.Logic;
using Zalmevik.DirectAudit.Configuration.Wizards.ConfigureAgent;

namespace Zalmevik.DirectAudit.Configuration.Dialogs
{
    /// <summary>
    /// The agent control panel: the agent's state and settings, and buttons that start the
    /// configuration wizard and the unconfiguration.
    /// </summary>
    public class AgentControlPanel : Form
    {
        private readonly Label m_settings = new Label();

        public AgentControlPanel()
        {
            Text = "Audit Agent Control Panel";
            ClientSize = new Size(480, 260);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            m_settings.Location = new Point(12, 12);
            m_settings.Size = new Size(456, 190);
            Controls.Add(m_settings);
            Button configure = new Button { Text = "Configure...", Location = new Point(12, 220), Width = 100 };
            // Settings are read again after the wizard closes, whether it finished or was
            // cancelled.
            configure.Click += (sender, e) =>
            {
                using (Wizard wizard = new Wizard())
                {
                    wizard.ShowWizard(true);
                }
                ShowSettings();
            };
            Controls.Add(configure);
            Button unconfigure = new Button { Text = "Unconfigure", Location = new Point(120, 220), Width = 100 };
            // Unconfiguring runs a second instance of this program with the "unconfigure"
            // argument.
            unconfigure.Click += (sender, e) =>
            {
                // The program itself unconfigures, as its "unconfigure" start does.
                using (Process process = Process.Start(Application.ExecutablePath, "unconfigure"))
                {
                    // WaitForExit blocks this dialog's UI thread until that process ends, so the
                    // settings read next already show its changes.
                    process.WaitForExit();
                }
                ShowSettings();
            };
            Controls.Add(unconfigure);
            Button close = new Button { Text = "Close", Location = new Point(388, 220), Width = 80 };
            close.Click += (sender, e) => Close();
            Controls.Add(close);
            // Fills the label once at open; both buttons refresh it again after they act.
            ShowSettings();
        }

        /// <summary>
        /// Guid.Empty is shown as "not configured", and a null secured installation or spool folder
        /// gets a placeholder text.
        /// </summary>
        private void ShowSettings()
        {
            Guid installationId = AgentSettings.InstallationId;
            m_settings.Text = SafeFormat.Format(
                "Agent state: {0}\nInstallation: {1}\nInstallation id: {2}\nSecured installation: {3}\nAudit store: {4}\nCollector: {5}\nSpool folder: {6}",
                AgentSettings.CurrentState.EnumToString(),
                AgentSettings.CurrentInstallation,
                installationId == Guid.Empty ? "not configured" : installationId.ToString(),
                AgentSettings.SecuredInstallation ?? "none",
                AgentSettings.CurrentAuditStore,
                AgentSettings.CurrentCollector,
                AgentSettings.SpoolDir ?? "not set");
        }
    }
}
