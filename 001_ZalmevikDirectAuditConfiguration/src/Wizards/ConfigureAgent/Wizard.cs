using System;
using Zalmevik.SolraFen.Util.UI;

namespace Zalmevik.DirectAudit.Configuration.Wizards.ConfigureAgent
{
    /// <summary>
    /// The agent configuration wizard: its one page chooses the installation to join and the
    /// spool folder; Finish writes them to the agent settings and closes the wizard.
    /// </summary>
    public class Wizard : Zalmevik.SolraFen.Util.UI.Wizard
    {
        private readonly InstallationPage m_installationPage = new InstallationPage();

        public Wizard() : base("Configure the audit agent")
        {
            FirstWizardPage = m_installationPage;
            Finish += OnFinish;
            Cancel += (sender, e) => Close();
        }

        private void OnFinish(object sender, WizardEventArgs e)
        {
            m_installationPage.Save();
            Close();
        }
    }
}
